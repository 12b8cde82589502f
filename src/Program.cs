/*
 * Runs either as an installer or as a one-shot native-messaging host, and Main picks the mode from
 * the command-line arguments. In host mode ServeOneMessage reads one length-prefixed UTF-8 JSON
 * request from stdin. Dispatch routes it by its op field to a version reply, ListCerts or
 * SignHash, and the single JSON answer is framed back on stdout before the process exits.
 * ListCerts and SignHash both go through CollectSigningCerts, so a thumbprint can be signed with
 * only while the same filters that listed it still accept it. Install, Uninstall and PrintStatus
 * share one per-user folder and the Chrome and Edge registry keys. Diagnostics go to stderr
 * because stdout carries only framed messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

/*
 * SolviVan -- tiny native-messaging host for Chrome/Edge on Windows.
 *
 * Chrome launches this process itself (because the manifest's "path" is an .exe) and talks to
 * it with Chrome's native-messaging framing on the process's own stdio: one request, one answer,
 * then the process exits.
 *
 * Everything returned to Chrome is a one-line JSON object: the signing certificates found in the
 * Windows certificate stores (base64 DER) and the PKCS#1 v1.5 signature of the document digest
 * the extension hands over.
 */
static class Program {
    const string Version = "1.0.0";
    const string HostName = "com.renvavan.dsc_signer";
    const string HostDescription = "SolviVan";
    /// <summary>
    /// Each id becomes a chrome-extension origin in the manifest's allowed_origins.
    /// ExtensionIdProblem checks that every id is 32 characters from 'a' to 'p', and Install and
    /// PrintStatus report the first id that fails.
    /// </summary>
    public static readonly string[] ALLOWED_EXTENSION_IDS = new string[] {
        "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa",
        "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb"
    };

    /// <summary>
    /// Both keys live under HKEY_CURRENT_USER, and their default value holds the full path of the
    /// manifest written by Install.
    /// </summary>
    const string ChromeKey = "Software\\Google\\Chrome\\NativeMessagingHosts\\" + HostName;
    const string EdgeKey = "Software\\Microsoft\\Edge\\NativeMessagingHosts\\" + HostName;
    /// <summary>
    /// This is 262144 bytes. Any request whose length prefix is zero or above this is answered with
    /// BAD_REQUEST without reading the body.
    /// </summary>
    const int MaxMessageBytes = 256 * 1024;

    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// The exit code is 0 for success or a served request, 1 for an install, uninstall or
    /// unexpected failure, and 2 for an unknown option.
    /// </summary>
    static int Main(string[] args) {
        try {
            if (args.Length == 0) {
                // Double-clicked: run the installer.
                return Install();
            }
            // An argument that does not start with "--", such as an origin string, falls through
            // to serving a request, and so does one starting with "--parent-window". Only other
            // "--" options reach the switch.
            if (args.Length >= 1 && args[0].StartsWith("--", StringComparison.Ordinal)
                && !args[0].StartsWith("--parent-window", StringComparison.Ordinal)) {
                switch (args[0]) {
                    case "--install":   return Install();
                    case "--uninstall": return Uninstall();
                    case "--status":    PrintStatus(); return 0;
                    default:
                        Console.Out.WriteLine("SolviVan " + Version);
                        Console.Out.WriteLine("Usage: SolviVan.exe [--install | --uninstall | --status]");
                        Console.Out.WriteLine("With no arguments it installs itself for the current user.");
                        return 2;
                }
            }
            // Errors inside a request are answered as JSON and still return 0. Only an exception
            // that escapes ServeOneMessage itself, such as a failed stdout write, reaches the
            // catch below.
            return ServeOneMessage();
        } catch (Exception ex) {
            // This goes to stderr so the framed stdout channel is never polluted with text that is
            // not a message.
            Console.Error.WriteLine("SolviVan fatal: " + ex);
            return 1;
        }
    }

    // The per-use invocation: read one request off stdin, answer on stdout, and exit.
    static int ServeOneMessage() {
        Stream stdin = Console.OpenStandardInput();
        Stream stdout = Console.OpenStandardOutput();

        byte[] header = new byte[4];
        if (!ReadExactly(stdin, header, 4)) {
            return 0; // Chrome closed the pipe without sending anything: nothing to answer.
        }
        // The length prefix is read as a little-endian unsigned 32-bit value. For example, bytes
        // 10 00 00 00 give 16. The uint cast makes a prefix with its top bit set a large number
        // that fails the size check below rather than a negative one.
        uint length = (uint)(header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24));
        if (length == 0 || length > MaxMessageBytes) {
            WriteMessage(stdout, ErrorJson("BAD_REQUEST",
                "The request could not be read. Please reload the invoice page and try again."));
            return 0;
        }
        byte[] body = new byte[length];
        // The cast to int is safe here because length has already been capped at MaxMessageBytes.
        if (!ReadExactly(stdin, body, (int)length)) {
            WriteMessage(stdout, ErrorJson("BAD_REQUEST",
                "The request was cut short. Please reload the invoice page and try again."));
            return 0;
        }

        string json;
        try {
            // The second constructor argument makes the decoder throw on invalid UTF-8 instead of
            // substituting replacement characters, so malformed bytes end up as BAD_REQUEST.
            json = new UTF8Encoding(false, true).GetString(body);
        } catch (Exception) {
            WriteMessage(stdout, ErrorJson("BAD_REQUEST",
                "The request was not readable text. Please reload the invoice page and try again."));
            return 0;
        }

        string response;
        try {
            response = Dispatch(json);
        } catch (JsonFormatException) {
            response = ErrorJson("BAD_REQUEST", "The request was not understood. Please reload the invoice page and try again.");
        } catch (Exception ex) {
            response = ErrorJson("INTERNAL", "Something went wrong inside the signing helper. " + OneLine(ex.Message));
        }
        WriteMessage(stdout, response);
        return 0;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this keeps reading until count bytes
    /// have arrived. It returns false if the stream ends first, including after a partial read, and
    /// a return of 0 marks that end.
    /// </summary>
    static bool ReadExactly(Stream source, byte[] buffer, int count) {
        int got = 0;
        while (got < count) {
            int n = source.Read(buffer, got, count - got);
            if (n <= 0) {
                return false;
            }
            got += n;
        }
        return true;
    }

    static void WriteMessage(Stream target, string json) {
        // The prefix must count UTF-8 bytes, not characters. A string holding "é" is one char but
        // two bytes, so its header is 02 00 00 00.
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] header = new byte[4];
        header[0] = (byte)(body.Length & 0xFF);
        header[1] = (byte)((body.Length >> 8) & 0xFF);
        header[2] = (byte)((body.Length >> 16) & 0xFF);
        header[3] = (byte)((body.Length >> 24) & 0xFF);
        target.Write(header, 0, 4);
        target.Write(body, 0, body.Length);
        // The flush matters because the process exits right after this call, and the reader needs
        // the whole frame.
        target.Flush();
    }

    // ---- operations --------------------------------------------------------

    static string Dispatch(string json) {
        // An op that is absent or empty gets a BAD_REQUEST answer, and an op name the switch does
        // not know gets another.
        Dictionary<string, string> req = Json.ParseFlatObject(json);
        string op;
        if (!req.TryGetValue("op", out op) || string.IsNullOrEmpty(op)) {
            return ErrorJson("BAD_REQUEST", "The request did not say what to do. Please reload the invoice page and try again.");
        }
        switch (op) {
            case "version":
                return "{\"ok\":true,\"version\":" + Json.Str(Version) + ",\"platform\":\"windows\"}";
            case "listCerts":
                return ListCerts();
            case "signHash":
                return SignHash(req);
            default:
                return ErrorJson("BAD_REQUEST", "The request asked for something this helper does not do. Please update the RenvaVan extension.");
        }
    }

    static string ErrorJson(string code, string message) {
        return "{\"ok\":false,\"code\":" + Json.Str(code) + ",\"error\":" + Json.Str(message) + "}";
    }

    // ---- certificate enumeration -------------------------------------------

    static string ListCerts() {
        // An empty list is reported as the NO_CERTS error rather than as a successful empty array.
        List<X509Certificate2> certs = CollectSigningCerts();
        if (certs.Count == 0) {
            return ErrorJson("NO_CERTS", "No signing certificate found. Plug in your DSC token and try again.");
        }

        StringBuilder sb = new StringBuilder(4096);
        sb.Append("{\"ok\":true,\"certs\":[");
        for (int i = 0; i < certs.Count; i++) {
            if (i > 0) {
                sb.Append(',');
            }
            AppendCert(sb, certs[i]);
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the list from the personal ("My") store of the current user first and then of the
    /// local machine. Duplicates are dropped by thumbprint, case-insensitively, so a certificate
    /// present in both stores is returned once, as its current-user copy.
    /// </summary>
    static List<X509Certificate2> CollectSigningCerts() {
        List<X509Certificate2> result = new List<X509Certificate2>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Expiry is compared in local time, which matches the local-time NotAfter value the
        // certificate reports.
        DateTime now = DateTime.Now;

        foreach (StoreLocation location in new StoreLocation[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine }) {
            X509Store store = new X509Store(StoreName.My, location);
            try {
                store.Open(OpenFlags.ReadOnly);
            } catch (Exception ex) {
                Console.Error.WriteLine("store " + location + " unreadable: " + ex.Message);
                continue;
            }
            try {
                foreach (X509Certificate2 cert in store.Certificates) {
                    if (!cert.HasPrivateKey) {
                        continue;                       // the public half of the pair: nothing to sign with
                    }
                    if (cert.NotAfter < now) {
                        continue;                       // expired certs do not sign for anyone
                    }
                    // Compares issuer and subject names exactly, so a certificate counts as
                    // self-signed only when the two strings match character for character.
                    if (string.Equals(cert.Issuer, cert.Subject, StringComparison.Ordinal)) {
                        continue;                       // self-signed leftovers
                    }
                    if (!CanSignDocuments(cert)) {
                        continue;
                    }
                    string print = cert.Thumbprint;
                    if (string.IsNullOrEmpty(print)) {
                        continue;
                    }
                    if (seen.Add(print)) {               // the same token cert can sit in both stores
                        result.Add(cert);
                    }
                }
            } finally {
                // Closing in finally releases the store even when enumerating or filtering a
                // certificate throws.
                store.Close();
            }
        }
        return result;
    }

    // A usable signing key is one marked for digital signatures (or non-repudiation) and not
    // meant for server authentication. Certificates with no usage extensions at all are accepted.
    static bool CanSignDocuments(X509Certificate2 cert) {
        // Any serverAuth purpose rejects the certificate even if its key usage allows signing, and
        // a key-usage extension with neither DigitalSignature nor NonRepudiation rejects it too.
        // An extension that cannot be parsed comes back null and is ignored, as if it were absent.
        foreach (X509Extension extension in cert.Extensions) {
            string oid = (extension.Oid == null) ? "" : extension.Oid.Value;
            if (oid == "2.5.29.37") {
                X509EnhancedKeyUsageExtension eku = AsEku(extension);
                if (eku != null) {
                    foreach (Oid purpose in eku.EnhancedKeyUsages) {
                        if (purpose != null && purpose.Value == "1.3.6.1.5.5.7.3.1") {
                            return false;               // serverAuth
                        }
                    }
                }
            } else if (oid == "2.5.29.15") {
                X509KeyUsageExtension usage = AsKeyUsage(extension);
                if (usage != null) {
                    X509KeyUsageFlags flags = usage.KeyUsages;
                    bool signs = (flags & X509KeyUsageFlags.DigitalSignature) != 0
                              || (flags & X509KeyUsageFlags.NonRepudiation) != 0;
                    if (!signs) {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Uses the typed object when the extension already is one, and otherwise rebuilds it from its
    /// raw bytes. A parse failure returns null instead of throwing, so one malformed extension does
    /// not abort the certificate scan.
    /// </summary>
    static X509EnhancedKeyUsageExtension AsEku(X509Extension extension) {
        X509EnhancedKeyUsageExtension typed = extension as X509EnhancedKeyUsageExtension;
        if (typed != null) {
            return typed;
        }
        try {
            return new X509EnhancedKeyUsageExtension(new AsnEncodedData(extension.Oid, extension.RawData), extension.Critical);
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// This mirrors AsEku for the key-usage extension, with the same null-on-failure rule.
    /// </summary>
    static X509KeyUsageExtension AsKeyUsage(X509Extension extension) {
        X509KeyUsageExtension typed = extension as X509KeyUsageExtension;
        if (typed != null) {
            return typed;
        }
        try {
            return new X509KeyUsageExtension(new AsnEncodedData(extension.Oid, extension.RawData), extension.Critical);
        } catch (Exception) {
            return null;
        }
    }

    static void AppendCert(StringBuilder sb, X509Certificate2 cert) {
        sb.Append('{');
        // The thumbprint is upper-cased so it matches the form SignHash normalises a requested
        // thumbprint to.
        sb.Append("\"thumbprint\":").Append(Json.Str(cert.Thumbprint.ToUpperInvariant())).Append(',');
        sb.Append("\"commonName\":").Append(Json.Str(SimpleName(cert, false))).Append(',');
        sb.Append("\"subject\":").Append(Json.Str(cert.Subject)).Append(',');
        sb.Append("\"issuer\":").Append(Json.Str(SimpleName(cert, true))).Append(',');
        sb.Append("\"serialNumber\":").Append(Json.Str(cert.SerialNumber == null ? "" : cert.SerialNumber)).Append(',');
        sb.Append("\"validFrom\":").Append(Json.Str(Iso(cert.NotBefore))).Append(',');
        sb.Append("\"validTo\":").Append(Json.Str(Iso(cert.NotAfter))).Append(',');
        sb.Append("\"certB64\":").Append(Json.Str(Convert.ToBase64String(cert.RawData))).Append(',');
        sb.Append("\"chainB64\":[");
        // The chain array may be empty when no chain could be built, and the leaf itself is never
        // in it because it is already in certB64.
        List<string> chain = ChainAboveLeaf(cert);
        for (int i = 0; i < chain.Count; i++) {
            if (i > 0) {
                sb.Append(',');
            }
            sb.Append(Json.Str(chain[i]));
        }
        sb.Append("]}");
    }

    // Certificates above the leaf, as far as Windows can build the chain.
    //
    // Revocation checking is deliberately off: signing a document works offline. All verification
    // flags are set so that a chain which does not end in a trusted root is still returned.
    static List<string> ChainAboveLeaf(X509Certificate2 leaf) {
        List<string> above = new List<string>();
        X509Chain chain = new X509Chain();
        try {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            // The Build result is not checked. Whatever elements Windows assembled are still read,
            // and element 0 is the leaf itself, so the loop starts at 1.
            chain.Build(leaf);
            for (int i = 1; i < chain.ChainElements.Count; i++) {
                // The leaf is certB64; chainB64 is every certificate above it.
                above.Add(Convert.ToBase64String(chain.ChainElements[i].Certificate.RawData));
            }
        } catch (Exception ex) {
            Console.Error.WriteLine("chain build failed for " + leaf.Thumbprint + ": " + ex.Message);
            // On failure a partly filled list is discarded, so the caller gets either the whole
            // chain above the leaf or nothing.
            above.Clear();
        } finally {
            // Reset releases the chain's element data once the base64 copies have been taken.
            chain.Reset();
        }
        return above;
    }

    static string SimpleName(X509Certificate2 cert, bool forIssuer) {
        string name = null;
        try {
            // Falls back to parsing the distinguished name when GetNameInfo throws or yields an
            // empty name.
            name = cert.GetNameInfo(X509NameType.SimpleName, forIssuer);
        } catch (Exception) {
            name = null;
        }
        if (!string.IsNullOrEmpty(name)) {
            return name;
        }
        return CommonNameFromDn(forIssuer ? cert.Issuer : cert.Subject);
    }

    /// <summary>
    /// Extracts the value after the first "CN=", ending at a comma or, if quoted, at the closing
    /// quote, and a backslash takes the next character literally. For example, CN=Alpha\, Beta,
    /// O=Gamma gives "Alpha, Beta", and CN="A, B", O=C gives "A, B". A DN with no CN= is returned
    /// whole, and an empty one gives "".
    /// </summary>
    static string CommonNameFromDn(string dn) {
        if (string.IsNullOrEmpty(dn)) {
            return "";
        }
        int at = dn.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
        if (at < 0) {
            return dn;
        }
        int start = at + 3;
        bool quoted = start < dn.Length && dn[start] == '"';
        if (quoted) {
            start++;
        }
        StringBuilder sb = new StringBuilder();
        for (int i = start; i < dn.Length; i++) {
            char c = dn[i];
            if (quoted && c == '"') { break; }
            if (!quoted && c == ',') { break; }
            if (c == '\\' && i + 1 < dn.Length) {
                i++;
                sb.Append(dn[i]);
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    static string Iso(DateTime local) {
        // The local certificate time is converted to UTC and written as year-month-day, a T,
        // hours, minutes and seconds, then Z, using the invariant culture so the digits do not
        // depend on the user's locale.
        return local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    // ---- signing -----------------------------------------------------------

    static string SignHash(Dictionary<string, string> request) {
        string wantedPrint;
        if (!request.TryGetValue("thumbprint", out wantedPrint)) {
            wantedPrint = null;
        }
        // Spaces are removed and letters upper-cased before checking, so a thumbprint pasted with
        // spaces or in lower case still matches. Forty hex characters is the length of a 20-byte
        // SHA-1 thumbprint.
        wantedPrint = (wantedPrint == null) ? "" : wantedPrint.Replace(" ", "").ToUpperInvariant();
        if (wantedPrint.Length != 40 || !IsHex(wantedPrint)) {
            return ErrorJson("BAD_REQUEST", "The signature to use was not identified properly. Please choose your certificate again on the invoice page.");
        }
        string algorithm;
        // A missing or empty hashAlgorithm defaults to SHA256, and any other name is rejected. The
        // comparison ignores case, so "sha256" is accepted.
        if (!request.TryGetValue("hashAlgorithm", out algorithm) || string.IsNullOrEmpty(algorithm)) {
            algorithm = "SHA256";
        }
        if (!string.Equals(algorithm, "SHA256", StringComparison.OrdinalIgnoreCase)) {
            return ErrorJson("BAD_REQUEST", "This helper only signs with SHA256. Please update the RenvaVan extension.");
        }
        string digestB64;
        if (!request.TryGetValue("digest", out digestB64) || string.IsNullOrEmpty(digestB64)) {
            return ErrorJson("BAD_REQUEST", "The document fingerprint was missing from the request. Please try signing again.");
        }
        byte[] digest;
        try {
            digest = Convert.FromBase64String(digestB64);
        } catch (Exception) {
            return ErrorJson("BAD_REQUEST", "The document fingerprint could not be read. Please try signing again.");
        }
        // A SHA-256 digest is exactly 32 bytes, and the digest is signed as given without being
        // hashed again.
        if (digest.Length != 32) {
            return ErrorJson("BAD_REQUEST", "The document fingerprint was the wrong size. Please reload the invoice page and try signing again.");
        }

        // The certificate is looked up through the same filters as ListCerts, so one that has
        // since expired or been removed from the store gives CERT_NOT_FOUND.
        X509Certificate2 cert = FindByThumbprint(wantedPrint);
        if (cert == null) {
            return ErrorJson("CERT_NOT_FOUND", "That signature was not found on this computer. Plug in the DSC token it belongs to and try again.");
        }

        RSA rsa = null;
        bool ownsKey = false;
        try {
            // Modern RSA key first; then the legacy CryptoAPI provider.
            try {
                rsa = cert.GetRSAPrivateKey();
                ownsKey = (rsa != null);
            } catch (Exception mex) {
                Console.Error.WriteLine("GetRSAPrivateKey: " + mex.Message);
            }
            if (rsa == null) {
                try {
                    // This fallback is used only when GetRSAPrivateKey returned null or threw. A
                    // key that is not an RSACryptoServiceProvider leaves rsa null and leads to
                    // NO_PRIVATE_KEY.
                    rsa = cert.PrivateKey as RSACryptoServiceProvider;
                } catch (Exception ex) {
                    Console.Error.WriteLine("cert.PrivateKey: " + ex.Message);
                }
            }
            if (rsa == null) {
                return ErrorJson("NO_PRIVATE_KEY", "This certificate has no usable private key on this computer. Plug in the DSC token that holds it and try again.");
            }

            byte[] signature;
            try {
                // The provider does the signing, and that is where Windows pops the token's
                // own PIN dialogue from.
                signature = rsa.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            } catch (CryptographicException ex) {
                // Cancellation is tested first, so a cancelled PIN prompt gets the short message
                // even when its HRESULT is also the generic failure.
                if (LooksCancelled(ex)) {
                    return ErrorJson("PIN_CANCELLED", "Signing was cancelled. Enter your token PIN when the box appears, then try again.");
                }
                // A generic provider failure most often means the PIN box was cancelled or the
                // token refused, so say that rather than showing a bare error.
                if (IsGenericCryptoFailure(ex)) {
                    return ErrorJson("PIN_CANCELLED", "Signing did not finish — either the PIN box was cancelled, or the token refused. The invoice is unchanged. Try again, and enter your PIN when the box appears. [code 0x" + HResultOf(ex).ToString("X8") + "]");
                }
                return ErrorJson("SIGN_FAILED", "The DSC token would not sign this document. " + OneLine(ex.Message)
                    + " [code 0x" + HResultOf(ex).ToString("X8") + "]");
            } catch (Exception ex) {
                return ErrorJson("SIGN_FAILED", "The DSC token could not sign this document. " + OneLine(ex.Message));
            }
            // An empty signature is treated as a failure rather than returned as success.
            if (signature == null || signature.Length == 0) {
                return ErrorJson("SIGN_FAILED", "The DSC token returned an empty signature. Unplug the token, plug it back in and try again.");
            }
            // The thumbprint in the reply is the normalised form that was searched for, not
            // necessarily the exact text the request sent.
            return "{\"ok\":true,\"signature\":" + Json.Str(Convert.ToBase64String(signature))
                 + ",\"thumbprint\":" + Json.Str(wantedPrint) + "}";
        } finally {
            // GetRSAPrivateKey returns a key the caller owns and should release promptly
            // (so the token session ends); cert.PrivateKey is the certificate's own object
            // and must NOT be disposed.
            if (ownsKey) {
                try {
                    rsa.Dispose();
                } catch (Exception) {
                }
            }
        }
    }

    /// <summary>
    /// This re-enumerates both stores on every call and returns the first match in
    /// current-user-then-machine order, or null.
    /// </summary>
    static X509Certificate2 FindByThumbprint(string thumbprint) {
        List<X509Certificate2> certs = CollectSigningCerts();
        foreach (X509Certificate2 cert in certs) {
            if (string.Equals(cert.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) {
                return cert;
            }
        }
        return null;
    }

    // The ways a cancelled PIN dialogue shows up, anywhere in the exception chain.
    static bool LooksCancelled(Exception ex) {
        // Walks from the outer exception through each InnerException, and a match at any level
        // counts.
        for (Exception e = ex; e != null; e = e.InnerException) {
            int hr = e.HResult;
            if (hr == unchecked((int)0x8010006E)) { // SCARD_W_CANCELLED_BY_USER
                return true;
            }
            if (hr == unchecked((int)0x80090022)) { // NTE_SILENT_CONTEXT
                return true;
            }
            if (hr == unchecked((int)0x800704C7)) { // ERROR_CANCELLED
                return true;
            }
            string text = (e.Message == null) ? "" : e.Message.ToLowerInvariant();
            // The message is lower-cased first, so "Cancelled" and "CANCEL" both match.
            if (text.Contains("cancel")) {
                return true;
            }
        }
        return false;
    }

    // NTE_FAIL: the provider's generic failure, which says nothing about the cause.
    static bool IsGenericCryptoFailure(Exception ex) {
        // Only the HRESULT chosen by HResultOf is checked, which is normally the innermost
        // exception's.
        return HResultOf(ex) == unchecked((int)0x80090020);
    }

    /// <summary>
    /// Returns the innermost exception's HResult when it is non-zero, and otherwise the outermost
    /// one's. For example, an outer exception wrapping one with 0x80090020 gives 0x80090020. If the
    /// innermost HResult is 0, the loop ends and the outer value is returned, and a null exception
    /// gives 0.
    /// </summary>
    static int HResultOf(Exception ex) {
        int fallback = (ex == null) ? 0 : ex.HResult;
        for (Exception e = ex; e != null; e = e.InnerException) {
            if (e.InnerException == null && e.HResult != 0) {
                return e.HResult;
            }
        }
        return fallback;
    }

    static bool IsHex(string s) {
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            // Accepts digits and both letter cases, although SignHash has already upper-cased its
            // input.
            if ((c < '0' || c > '9') && (c < 'A' || c > 'F') && (c < 'a' || c > 'f')) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Turns line breaks into spaces, collapses runs of spaces and caps the result at 200
    /// characters plus "...", so exception text fits on one line of a JSON message or dialog. For
    /// example, "a\r\nb" becomes "a  b" and then "a b". Null or empty input gives "".
    /// </summary>
    static string OneLine(string s) {
        if (string.IsNullOrEmpty(s)) {
            return "";
        }
        string t = s.Replace("\r", " ").Replace("\n", " ").Trim();
        while (t.Contains("  ")) {
            t = t.Replace("  ", " ");
        }
        if (t.Length > 200) {
            t = t.Substring(0, 200) + "...";
        }
        return t;
    }

    // ---- install / uninstall ----------------------------------------------

    static string InstallDir() {
        // This per-user folder under local application data is where Install puts both the
        // executable and the manifest, and where Uninstall deletes from.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaVan", "DscSigner");
    }

    static string InstalledExe() {
        return Path.Combine(InstallDir(), "SolviVan.exe");
    }

    static string InstalledManifest() {
        return Path.Combine(InstallDir(), HostName + ".json");
    }

    static int Install() {
        string dir = InstallDir();
        string exe = InstalledExe();
        string manifestPath = InstalledManifest();
        try {
            Directory.CreateDirectory(dir);
            // Copy ourselves there, so the program Chrome launches always exists there and the
            // copy the user clicked is free to be deleted afterwards.
            string self = Assembly.GetExecutingAssembly().Location;
            // When the installed copy itself is run with --install, the paths are equal and the
            // copy is skipped, since a file cannot be copied onto itself. The paths are compared
            // in full and without case, as Windows paths are.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) {
                File.Copy(self, exe, true);
            }
            // UTF-8 without BOM: Chrome's JSON reader will object to a leading byte order mark.
            File.WriteAllText(manifestPath, ManifestJson(exe), new UTF8Encoding(false));
            // Both browsers point at the same manifest file.
            WriteHostKey(ChromeKey, manifestPath);
            WriteHostKey(EdgeKey, manifestPath);
            // The extension ids are checked only after everything is written, so a bad id still
            // leaves a complete installation but returns 1 with an error dialog.
            string trouble = ExtensionIdProblem();
            if (trouble != null) {
                Say("SolviVan is installed, but it will not work yet: " + trouble + ". Please send this message to RenvaVan.", true);
                return 1;
            }
            Say("SolviVan is installed. You can close this window and go back to the invoice page.", false);
            return 0;
        } catch (Exception ex) {
            Say("Could not install the SolviVan: " + OneLine(ex.Message), true);
            return 1;
        }
    }

    static string ManifestJson(string exePath) {
        StringBuilder origins = new StringBuilder();
        for (int i = 0; i < ALLOWED_EXTENSION_IDS.Length; i++) {
            if (i > 0) {
                origins.Append(',');
            }
            origins.Append(Json.Str("chrome-extension://" + ALLOWED_EXTENSION_IDS[i] + "/"));
        }
        return "{\"name\":" + Json.Str(HostName) + ",\"description\":" + Json.Str(HostDescription)
             + ",\"path\":" + Json.Str(exePath) + ",\"type\":\"stdio\",\"allowed_origins\":[" + origins + "]}";
    }

    /// <summary>
    /// Returns null when every id looks valid, and otherwise a sentence describing the first bad
    /// one. An id passes only if it is exactly 32 characters, each one from 'a' to 'p'.
    /// </summary>
    static string ExtensionIdProblem() {
        if (ALLOWED_EXTENSION_IDS == null || ALLOWED_EXTENSION_IDS.Length == 0) {
            return "no extension id is set, so Chrome will refuse to start this host";
        }
        foreach (string id in ALLOWED_EXTENSION_IDS) {
            if (string.IsNullOrEmpty(id) || id.Length != 32) {
                return "\"" + id + "\" is not a Chrome extension id, so Chrome will refuse to start this host";
            }
            for (int i = 0; i < id.Length; i++) {
                if (id[i] < 'a' || id[i] > 'p') {
                    return "\"" + id + "\" is not a Chrome extension id, so Chrome will refuse to start this host";
                }
            }
        }
        return null;
    }

    static void WriteHostKey(string subKey, string manifestPath) {
        // Per-user on purpose: no Administrator rights needed, and nothing is written to HKLM.
        RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey);
        if (key == null) {
            throw new IOException(@"Windows would not let this account write HKCU\" + subKey);
        }
        try {
            // Passing null as the name sets the key's default value, which holds the manifest
            // path.
            key.SetValue(null, manifestPath, RegistryValueKind.String);
        } finally {
            key.Close();
        }
    }

    /// <summary>
    /// Returns null both when the key is missing and when its default value is unset, so
    /// PrintStatus reports either case as not registered.
    /// </summary>
    static string ReadHostKey(string subKey) {
        RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey);
        if (key == null) {
            return null;
        }
        try {
            object value = key.GetValue(null);
            return (value == null) ? null : value.ToString();
        } finally {
            key.Close();
        }
    }

    /// <summary>
    /// Each of the three removals is tried even if an earlier one failed, and failures are
    /// collected into one message. With false as the second argument, DeleteSubKeyTree does not
    /// throw for a key that is already gone, so a second uninstall reports success.
    /// </summary>
    static int Uninstall() {
        List<string> problems = new List<string>();
        try {
            Registry.CurrentUser.DeleteSubKeyTree(ChromeKey, false);
        } catch (Exception ex) {
            problems.Add("the Chrome entry (" + OneLine(ex.Message) + ")");
        }
        try {
            Registry.CurrentUser.DeleteSubKeyTree(EdgeKey, false);
        } catch (Exception ex) {
            problems.Add("the Edge entry (" + OneLine(ex.Message) + ")");
        }
        try {
            if (Directory.Exists(InstallDir())) {
                Directory.Delete(InstallDir(), true);
            }
        } catch (Exception ex) {
            problems.Add("the folder " + InstallDir() + " (" + OneLine(ex.Message) + ")");
        }
        if (problems.Count == 0) {
            Say("SolviVan has been removed.", false);
            return 0;
        }
        // The registry keys are deleted first, so browsers stop finding the host even when only
        // the folder removal failed.
        Say("SolviVan was switched off, but this could not be deleted: " + string.Join("; ", problems.ToArray()), true);
        return 1;
    }

    static void PrintStatus() {
        Console.Out.WriteLine("SolviVan " + Version);
        string ids = (ALLOWED_EXTENSION_IDS == null || ALLOWED_EXTENSION_IDS.Length == 0) ? "(none)" : string.Join(", ", ALLOWED_EXTENSION_IDS);
        string trouble = ExtensionIdProblem();
        Console.Out.WriteLine("extensions   : " + ids);
        if (trouble != null) {
            Console.Out.WriteLine("               <-- PROBLEM: " + trouble);
        }
        Console.Out.WriteLine("program      : " + (File.Exists(InstalledExe()) ? InstalledExe() : "not installed (would go to " + InstalledExe() + ")"));
        Console.Out.WriteLine("manifest     : " + (File.Exists(InstalledManifest()) ? InstalledManifest() : "not installed"));
        string chrome = ReadHostKey(ChromeKey);
        string edge = ReadHostKey(EdgeKey);
        Console.Out.WriteLine("Chrome       : " + (chrome == null ? "not registered" : chrome));
        Console.Out.WriteLine("Edge         : " + (edge == null ? "not registered" : edge));
        // Counts as installed when the exe, the manifest and the Chrome key are all present, and
        // the Edge key is not required. A bad extension id overrides this and prints BROKEN.
        bool installed = File.Exists(InstalledExe()) && File.Exists(InstalledManifest()) && chrome != null;
        if (trouble != null) {
            Console.Out.WriteLine("STATUS: BROKEN - " + trouble);
            return;
        }
        Console.Out.WriteLine(installed ? "STATUS: installed" : "STATUS: not installed - run this program with no arguments to install it");
    }

    // The text goes to the console and, because the person running this is usually not at a
    // terminal, to a message box as well.
    static void Say(string text, bool isError) {
        Console.Out.WriteLine(text);
        try {
            // isError picks between two type values for the dialog. The call blocks until the user
            // closes it.
            MessageBoxW(IntPtr.Zero, text, HostDescription, isError ? 0x10u : 0x40u);
        } catch (Exception) {
            // No window station (e.g. a service session): the console output above still says it.
        }
    }

}

/// <summary>
/// ServeOneMessage catches this type on its own, so malformed request text is answered as
/// BAD_REQUEST rather than as an INTERNAL error.
/// </summary>
sealed class JsonFormatException : Exception {
    public JsonFormatException(string message) : base(message) {
    }
}
