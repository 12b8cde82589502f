/*
 * Runs the built program once per request through Host, each Host with its own HOME, and checks
 * the framed JSON answers and the command-line switches. Request tests feed whole frames on
 * standard input and read the reply with Host.Answer, which also checks the exit code and the
 * length prefix. The install test reads the files the program writes under HOME and the text of
 * --status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

// One request in, one answer out, as Chrome frames them; and the switches a person types.
public sealed class MessageTests {
    [Fact]
    public void VersionAnswersWithTheHostVersion() {
        using (Host host = new Host()) {
            JsonElement answer = host.Ask("{\"op\":\"version\"}");
            Assert.True(answer.GetProperty("ok").GetBoolean());
            Assert.Equal("1.0.0", answer.GetProperty("version").GetString());
        }
    }

    [Fact]
    public void RequestsThatCannotBeReadAnswerBadRequest() {
        // Each input runs as its own process on the same Host, and every one must still get a
        // framed BAD_REQUEST answer with exit code 0: an empty body, a declared length of 262145
        // bytes (one over 256 KiB) with no body, 20 bytes declared but 4 sent, two bytes that are
        // not valid UTF-8, then JSON with a missing brace, a missing colon, trailing text, an
        // unknown escape, object and array values, no op member, and an unknown op.
        List<byte[]> inputs = new List<byte[]> {
            new byte[] { 0, 0, 0, 0 },
            BitConverter.GetBytes(256 * 1024 + 1),
            new byte[] { 20, 0, 0, 0, (byte)'{', (byte)'"', (byte)'o', (byte)'p' },
            new byte[] { 2, 0, 0, 0, 0xC3, 0x28 },
            Host.Frame("{\"op\":\"version\""),
            Host.Frame("{\"op\" \"version\"}"),
            Host.Frame("{\"op\":\"version\"} x"),
            Host.Frame("{\"op\":\"vers\\ion\"}"),
            Host.Frame("{\"op\":\"version\",\"x\":{}}"),
            Host.Frame("{\"op\":\"version\",\"x\":[1]}"),
            Host.Frame("{\"digest\":\"AA==\"}"),
            Host.Frame("{\"op\":\"format\"}")
        };
        using (Host host = new Host()) {
            foreach (byte[] input in inputs) {
                JsonElement answer = host.Mono(input, Host.Origin).Answer();
                Assert.Equal("BAD_REQUEST", answer.GetProperty("code").GetString());
                Assert.False(answer.GetProperty("ok").GetBoolean());
            }
        }
    }

    [Fact]
    public void EscapesInTheRequestAreUnderstood() {
        using (Host host = new Host()) {
            JsonElement answer = host.Ask(" {\"\\u006fp\" : \"ver\\u0073ion\", \"note\":\"a\\\"b\\\\c\\/\\n\\ud83d\\ude00\", \"n\":-1.5e3, \"t\":true, \"z\":null} ");
            Assert.Equal("1.0.0", answer.GetProperty("version").GetString());
        }
    }

    [Fact]
    public void EmptyInputGetsNoAnswer() {
        using (Host host = new Host()) {
            // No bytes at all means no request, so the program exits 0 without writing even a
            // length prefix.
            host.Mono(new byte[0], Host.Origin);
            Assert.Equal(0, host.ExitCode);
            Assert.Empty(host.Output);
        }
    }

    [Fact]
    public void ParentWindowArgumentStillServesTheRequest() {
        using (Host host = new Host()) {
            // The argument takes the place of the origin, and the request is still answered.
            JsonElement answer = host.Mono(Host.Frame("{\"op\":\"version\"}"), "--parent-window=0").Answer();
            Assert.True(answer.GetProperty("ok").GetBoolean());
        }
    }

    [Fact]
    public void UnknownSwitchPrintsTheUsage() {
        using (Host host = new Host()) {
            // Standard input is closed at once; exit code 2 and the usage line on standard output
            // are expected.
            host.Mono(null, "--frobnicate");
            Assert.Equal(2, host.ExitCode);
            Assert.Contains("Usage: SolviVan.exe [--install | --uninstall | --status]", host.Text);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("--install")]
    public void InstallRegistersTheHostAndUninstallRemovesIt(string installSwitch) {
        using (Host host = new Host()) {
            // Both an empty argument list with closed input and --install must install.
            string[] installArgs = (installSwitch == "") ? new string[0] : new string[] { installSwitch };
            // The install folder lies under the test's own HOME.
            string dir = Path.Combine(host.Home, ".local", "share", "RenvaVan", "DscSigner");
            string exe = Path.Combine(dir, "SolviVan.exe");

            Assert.Equal(0, host.Mono(null, installArgs).ExitCode);
            Assert.True(File.Exists(exe));
            using (JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir, "com.renvavan.dsc_signer.json")))) {
                JsonElement root = manifest.RootElement;
                Assert.Equal("com.renvavan.dsc_signer", root.GetProperty("name").GetString());
                Assert.Equal(exe, root.GetProperty("path").GetString());
                Assert.Equal("stdio", root.GetProperty("type").GetString());
                // Compared as raw text, so the order and spelling of the two origins must match
                // exactly; the first is Host.Origin.
                Assert.Equal("[\"chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/\",\"chrome-extension://bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb/\"]",
                    root.GetProperty("allowed_origins").GetRawText());
            }
            string status = host.Mono(null, "--status").Text;
            Assert.DoesNotContain("not registered", status);
            // --status must show both Chrome and Edge registered to the install folder.
            Assert.Contains("Chrome       : " + dir, status);
            Assert.Contains("Edge         : " + dir, status);
            Assert.Contains("STATUS: installed", status);

            Assert.Equal(0, host.Mono(null, "--uninstall").ExitCode);
            Assert.False(Directory.Exists(dir));
            status = host.Mono(null, "--status").Text;
            Assert.Contains("Chrome       : not registered", status);
            Assert.Contains("STATUS: not installed", status);
            // A second uninstall with nothing installed must still exit 0.
            Assert.Equal(0, host.Mono(null, "--uninstall").ExitCode);
        }
    }
}
