/*
 * Checks the host's two certificate requests against a real CurrentUser store: listing, which must
 * give back one leaf with its chain, and hash signing, whose signature is checked with the leaf's
 * public key and whose refusals are matched by error code. SignerStore builds the store once
 * through Host.Import, making each certificate in memory with a fresh RSA key. xUnit hands that
 * one instance to every CertTests test. Sign builds each signHash request by string concatenation
 * and sends it through Host.Ask.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

// A CurrentUser store as a DSC token leaves it: one signing leaf from a CA, beside certificates
// that the listing must leave out. It is made once for the tests below, which only read it.
public sealed class SignerStore : IDisposable {
    /// <summary>
    /// Its HOME folder holds the CA and My stores that every import below writes into and every
    /// request reads.
    /// </summary>
    internal readonly Host Host = new Host();
    internal readonly X509Certificate2 Ca;
    /// <summary>
    /// The one certificate the listing is expected to return; tests also take its thumbprint and
    /// public key from it.
    /// </summary>
    internal readonly X509Certificate2 Leaf;

    public SignerStore() {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using (RSA caKey = FullLengthKey()) {
            CertificateRequest request = new CertificateRequest("CN=SolviVan Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints mark this a CA with no path length limit, and the key usage lets
            // it sign certificates and CRLs.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            Ca = request.CreateSelfSigned(now.AddDays(-60), now.AddYears(2));
        }
        // The CA goes into the CA store without its key, so the chain the host gives back for the
        // leaf can reach it, as the listing test checks.
        Host.Import("CA", Ca, false);

        // Issued by the CA with a digital-signature key usage, valid from a day ago for a year,
        // and imported next with its private key.
        Leaf = Make("CN=Asha Rao", X509KeyUsageFlags.DigitalSignature, null, now.AddDays(-1), now.AddYears(1), true);
        Host.Import("My", Leaf, true);
        // Each of these fails exactly one of the listing's rules.
        Host.Import("My", Make("CN=Public Half", X509KeyUsageFlags.DigitalSignature, null, now.AddDays(-1), now.AddYears(1), true), false);
        // Self-signed rather than issued by the CA.
        Host.Import("My", Make("CN=Own Issuer", X509KeyUsageFlags.DigitalSignature, null, now.AddDays(-1), now.AddYears(1), false), true);
        // Adds an extended key usage extension, the only change from the signing leaf.
        Host.Import("My", Make("CN=Web Server", X509KeyUsageFlags.DigitalSignature, "1.3.6.1.5.5.7.3.1", now.AddDays(-1), now.AddYears(1), true), true);
        // Key encipherment takes the place of digital signature.
        Host.Import("My", Make("CN=Key Exchange", X509KeyUsageFlags.KeyEncipherment, null, now.AddDays(-1), now.AddYears(1), true), true);
        // Its validity ended a day ago, and its usage is non-repudiation rather than digital
        // signature.
        Host.Import("My", Make("CN=Lapsed", X509KeyUsageFlags.NonRepudiation, null, now.AddDays(-30), now.AddDays(-1), true), true);
    }

    // Mono 6.8 loses a stored RSA key when one of its private parts is shorter than full length,
    // so keys are made again until each part has a non-zero first byte.
    static RSA FullLengthKey() {
        while (true) {
            RSA key = RSA.Create(2048);
            RSAParameters parts = key.ExportParameters(true);
            if (parts.D[0] != 0 && parts.DP[0] != 0 && parts.DQ[0] != 0 && parts.InverseQ[0] != 0) {
                return key;
            }
            // A rejected key is disposed before the next try; the loop has no bound and ends only
            // when a key passes.
            key.Dispose();
        }
    }

    /// <summary>
    /// Builds an RSA certificate with a critical key usage extension and, when eku is given, one
    /// non-critical extended key usage; fromCa chooses between issuing by Ca and self-signing with
    /// the new key.
    /// </summary>
    X509Certificate2 Make(string subject, X509KeyUsageFlags usage, string eku, DateTimeOffset notBefore, DateTimeOffset notAfter, bool fromCa) {
        using (RSA key = FullLengthKey()) {
            CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
            if (eku != null) {
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
            }
            if (!fromCa) {
                return request.CreateSelfSigned(notBefore, notAfter);
            }
            // The serial is a fresh 16 bytes from a new GUID. Create signs with Ca's key but
            // returns a certificate without the new private key, so CopyWithPrivateKey attaches it
            // and the key-less certificate is disposed.
            using (X509Certificate2 issued = request.Create(Ca, notBefore, notAfter, Guid.NewGuid().ToByteArray())) {
                return issued.CopyWithPrivateKey(key);
            }
        }
    }

    /// <summary>
    /// Deletes the temporary HOME and with it every store built here.
    /// </summary>
    public void Dispose() {
        Host.Dispose();
    }
}

/// <summary>
/// IClassFixture makes xUnit create one SignerStore for this class, pass it to each test's
/// constructor, and dispose it after the last test.
/// </summary>
public sealed class CertTests : IClassFixture<SignerStore> {
    /// <summary>
    /// A 32-byte SHA-256 value of three bytes; tests sign it whole and use a 31-byte slice of it as
    /// a wrong-length digest.
    /// </summary>
    static readonly byte[] Digest = SHA256.HashData(new byte[] { 1, 2, 3 });
    readonly SignerStore store;

    public CertTests(SignerStore store) {
        this.store = store;
    }

    [Fact]
    public void ListCertsShowsOnlyTheSigningLeafWithItsChain() {
        JsonElement answer = store.Host.Ask("{\"op\":\"listCerts\"}");
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetRawText());
        // Assert.Single fails unless the five other certificates in My are all left out.
        JsonElement cert = Assert.Single(answer.GetProperty("certs").EnumerateArray());
        // The host reports the thumbprint in upper case.
        Assert.Equal(store.Leaf.Thumbprint.ToUpperInvariant(), cert.GetProperty("thumbprint").GetString());
        Assert.Equal("Asha Rao", cert.GetProperty("commonName").GetString());
        Assert.Equal("SolviVan Test CA", cert.GetProperty("issuer").GetString());
        Assert.Equal(Convert.ToBase64String(store.Leaf.RawData), cert.GetProperty("certB64").GetString());
        // The CA's DER bytes must appear among the chain entries; the assertion does not limit
        // what else the chain holds.
        Assert.Contains(Convert.ToBase64String(store.Ca.RawData), cert.GetProperty("chainB64").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void ListCertsOnAnEmptyStoreAnswersNoCerts() {
        // A new Host has its own empty HOME, so no certificate is in its stores.
        using (Host empty = new Host()) {
            Assert.Equal("NO_CERTS", empty.Ask("{\"op\":\"listCerts\"}").GetProperty("code").GetString());
        }
    }

    [Fact]
    public void SignHashGivesAPkcs1SignatureOfTheDigest() {
        JsonElement answer = Sign(store.Leaf.Thumbprint, Convert.ToBase64String(Digest), "SHA256");
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetRawText());
        byte[] signature = Convert.FromBase64String(answer.GetProperty("signature").GetString());
        // The host signs the digest as given, without hashing it again, so VerifyHash over the
        // same digest with PKCS#1 v1.5 padding must succeed.
        using (RSA key = store.Leaf.GetRSAPublicKey()) {
            Assert.True(key.VerifyHash(Digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    [Fact]
    public void SignHashFindsAThumbprintInLowerCaseWithSpaces() {
        string print = store.Leaf.Thumbprint.ToLowerInvariant();
        // The 40-character thumbprint is split into 2, 18 and 20 characters, so the host must drop
        // spaces and ignore case, and it answers with the upper-case form.
        string spaced = print.Substring(0, 2) + " " + print.Substring(2, 18) + " " + print.Substring(20);
        // No hashAlgorithm member is sent, and the 32-byte digest still signs.
        JsonElement answer = Sign(spaced, Convert.ToBase64String(Digest), null);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetRawText());
        Assert.Equal(store.Leaf.Thumbprint.ToUpperInvariant(), answer.GetProperty("thumbprint").GetString());
    }

    /// <summary>
    /// A malformed thumbprint, a short digest, invalid or empty Base64 and a SHA1 label on a
    /// 32-byte digest must give BAD_REQUEST; a well-formed thumbprint that is not in the store
    /// gives CERT_NOT_FOUND.
    /// </summary>
    [Theory]
    [InlineData("ABC", "32", "SHA256", "BAD_REQUEST")]
    [InlineData("leaf", "31", "SHA256", "BAD_REQUEST")]
    [InlineData("leaf", "not base64!", "SHA256", "BAD_REQUEST")]
    [InlineData("leaf", "", "SHA256", "BAD_REQUEST")]
    [InlineData("leaf", "32", "SHA1", "BAD_REQUEST")]
    [InlineData("0123456789ABCDEF0123456789ABCDEF01234567", "32", "SHA256", "CERT_NOT_FOUND")]
    public void SignHashRefusesWhatItCannotSign(string print, string digest, string algorithm, string code) {
        // InlineData takes only constants, so "leaf" marks the fixture's thumbprint, known only at
        // run time.
        if (print == "leaf") {
            print = store.Leaf.Thumbprint;
        }
        if (digest == "32" || digest == "31") {
            // "32" becomes the full digest in Base64 and "31" its first 31 bytes.
            digest = Convert.ToBase64String(Digest, 0, int.Parse(digest));
        }
        Assert.Equal(code, Sign(print, digest, algorithm).GetProperty("code").GetString());
    }

    /// <summary>
    /// Values go in without JSON escaping, so they must not contain quotes or backslashes; a null
    /// algorithm leaves the hashAlgorithm member out.
    /// </summary>
    JsonElement Sign(string print, string digest, string algorithm) {
        string request = "{\"op\":\"signHash\",\"thumbprint\":\"" + print + "\",\"digest\":\"" + digest + "\""
                       + (algorithm == null ? "" : ",\"hashAlgorithm\":\"" + algorithm + "\"") + "}";
        return store.Host.Ask(request);
    }
}
