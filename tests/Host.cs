using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// The built SolviVan.exe run under mono as Chrome or a person starts it. HOME points at a fresh
// folder of this object's own, so Mono's registry, certificate store and LocalApplicationData
// folder are the test's alone.
sealed class Host : IDisposable {
    public const string Origin = "chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/";
    const string PfxPassword = "test";
    static readonly string Exe = FindExe();

    public readonly string Home = Directory.CreateTempSubdirectory("solvivan-").FullName;

    public int ExitCode;
    public byte[] Output;

    // The tests run from tests/bin/...; the program is built beside them in src/bin/Debug/net48.
    static string FindExe() {
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "SolviVan.csproj"))) {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, "src", "bin", "Debug", "net48", "SolviVan.exe");
    }

    public static byte[] Frame(string json) {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] framed = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(framed, 0);
        body.CopyTo(framed, 4);
        return framed;
    }

    public string Text {
        get { return Encoding.UTF8.GetString(Output); }
    }

    // Starts SolviVan.exe with these arguments and this standard input, and waits for its end.
    public Host Mono(byte[] input, params string[] args) {
        string[] all = new string[args.Length + 1];
        all[0] = Exe;
        args.CopyTo(all, 1);
        return Run("mono", input, all);
    }

    // Sends one request as Chrome does and gives back the framed answer's JSON.
    public JsonElement Ask(string json) {
        return Mono(Frame(json), Origin).Answer();
    }

    public JsonElement Answer() {
        Assert.Equal(0, ExitCode);
        Assert.True(Output.Length > 4, "no answer");
        Assert.Equal(Output.Length - 4, BitConverter.ToInt32(Output, 0));
        return JsonDocument.Parse(new ReadOnlyMemory<byte>(Output, 4, Output.Length - 4)).RootElement;
    }

    // Puts a certificate into one of Mono's CurrentUser stores, with its private key if asked.
    public void Import(string store, X509Certificate2 cert, bool withKey) {
        string file = Path.Combine(Home, Guid.NewGuid().ToString("N") + (withKey ? ".pfx" : ".crt"));
        if (withKey) {
            File.WriteAllBytes(file, cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, PfxPassword));
            Run("certmgr", null, "-add", "-c", "-p", PfxPassword, store, file);
        } else {
            File.WriteAllBytes(file, cert.RawData);
            Run("certmgr", null, "-add", "-c", store, file);
        }
        Assert.True(ExitCode == 0, Text);
    }

    Host Run(string program, byte[] input, params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo(program, args);
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        start.Environment.Remove("XDG_DATA_HOME");
        using (Process process = Process.Start(start)) {
            Task<string> errors = process.StandardError.ReadToEndAsync();
            MemoryStream output = new MemoryStream();
            Task copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            if (input != null) {
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
            }
            process.StandardInput.Close();
            process.WaitForExit();
            copy.Wait();
            Console.Error.Write(errors.Result);
            ExitCode = process.ExitCode;
            Output = output.ToArray();
        }
        return this;
    }

    public void Dispose() {
        Directory.Delete(Home, true);
    }
}
