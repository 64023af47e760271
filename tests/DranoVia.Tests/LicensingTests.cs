/*
 * Tests the licence key round trip and its ECDSA P-256 check. MakeKey joins an email and a
 * signature into a key that TryParseKey splits back apart, and Verify checks a signature over the
 * normalized email against a public key given as base64 SubjectPublicKeyInfo. The activation test
 * runs in a Sandbox so that anything saved would land in its temp app-data folder.
 */
using System.Security.Cryptography;
using System.Text;

namespace DranoVia.Tests;

public class LicensingTests
{
    /// <summary>
    /// Signs the SHA-256 of the UTF-8 email after Licensing.Normalize, the same form Verify must
    /// rebuild for a signature to match.
    /// </summary>
    private static byte[] Sign(ECDsa key, string email) =>
        key.SignData(Encoding.UTF8.GetBytes(Licensing.Normalize(email)), HashAlgorithmName.SHA256);

    [Fact]
    public void KeysRoundTripAndGarbageIsRefused()
    {
        byte[] signature = [1, 2, 3, 250];

        Assert.True(Licensing.TryParseKey(Licensing.MakeKey("jane@example.com", signature), out var email, out var parsed));
        Assert.Equal("jane@example.com", email);
        Assert.Equal(signature, parsed);
        Assert.False(Licensing.TryParseKey("garbage", out _, out _));
        // This key has its colon but the part after it is not base64, so parsing must still fail.
        Assert.False(Licensing.TryParseKey("jane@example.com:not base64!", out _, out _));
    }

    [Fact]
    public void VerifyAcceptsOnlyTheSignersSignatureOverTheNormalizedEmail()
    {
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(issuer.ExportSubjectPublicKeyInfo());
        var signature = Sign(issuer, "Jane@Example.com");

        Assert.True(Licensing.Verify("jane@example.com", signature, publicKey));
        Assert.True(Licensing.Verify("  JANE@example.COM ", signature, publicKey));
        Assert.False(Licensing.Verify("john@example.com", signature, publicKey));
        // Flipping the low bit of byte five must break an otherwise valid signature.
        Assert.False(Licensing.Verify("jane@example.com", signature.Select((b, i) => i == 5 ? (byte)(b ^ 1) : b).ToArray(), publicKey));
        Assert.False(Licensing.Verify("jane@example.com", signature, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        Assert.False(Licensing.Verify("jane@example.com", signature, "not a key"));
    }

    [Fact]
    public void ActivationRefusesAKeyNotSignedByTheIssuerAndSavesNothing()
    {
        using var box = new Sandbox();
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.False(Licensing.TryActivate(Licensing.MakeKey("jane@example.com", Sign(foreign, "jane@example.com")), out var error));
        Assert.Contains("isn't valid", error);
        Assert.Null(Licensing.SupporterEmail);
        // Nothing may be written to the app-data folder; a folder that doesn't exist counts as
        // empty.
        Assert.Empty(Directory.Exists(DranoViaConfig.AppDataDir) ? Directory.EnumerateFiles(DranoViaConfig.AppDataDir) : []);
    }
}
