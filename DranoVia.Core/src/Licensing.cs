using System.Diagnostics.CodeAnalysis;
using System.Text;
using Org.BouncyCastle.Security;

namespace DranoVia.Core;

/// <summary>
/// Supporter keys: an email and the issuer's ECDSA P-256 signature over its normalized form,
/// checked offline against the public key below.
/// </summary>
public static class Licensing
{
    /// <summary>The issuer's public key (SubjectPublicKeyInfo, base64); 'tv license-check' inlines the same one.</summary>
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElEWpOef4rVs+kIrHKsex4xNkKvZ4yKTytd2UtIF06ecrdKLAnD3+GD/DqtaN1WKqqL0qjoKpKg8F2dgMDPL4Zg==";

    private static string LicensePath => Path.Combine(DranoViaConfig.AppDataDir, "license.key");

    /// <summary>The form of an email that is signed: trimmed and lower-case.</summary>
    public static string Normalize(string email) => email.Trim().ToLowerInvariant();

    /// <summary>One line a supporter can paste: the email, a colon, and the signature in base64.</summary>
    public static string MakeKey(string email, byte[] signature) => $"{email.Trim()}:{Convert.ToBase64String(signature)}";

    /// <summary>Splits a pasted key into its email and signature; false for anything that isn't one.</summary>
    public static bool TryParseKey(string key, [NotNullWhen(true)] out string? email, [NotNullWhen(true)] out byte[]? signature)
    {
        email = null;
        signature = null;
        var line = key.Trim();
        // Base64 has no colon, so the last one separates the two halves.
        var colon = line.LastIndexOf(':');
        if (colon <= 0 || !line[..colon].Contains('@')) return false;
        try
        {
            signature = Convert.FromBase64String(line[(colon + 1)..]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (signature.Length == 0) return false;
        email = line[..colon];
        return true;
    }

    /// <summary>
    /// True when the signature (IEEE P1363, as ECDsa.SignData writes it) is the key's over the
    /// normalized email; false, never a throw, for a wrong signature, email or key.
    /// </summary>
    public static bool Verify(string email, byte[] signature, string publicKeyBase64)
    {
        try
        {
            // BouncyCastle rather than the framework's ECDsa, which Mono does not implement.
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyBase64)));
            var data = Encoding.UTF8.GetBytes(Normalize(email));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IOException
                                   or InvalidCastException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Checks a pasted key and, when it is genuine, saves it in the app-data folder.</summary>
    public static bool TryActivate(string key, [NotNullWhen(false)] out string? error)
    {
        if (!TryParseKey(key, out var email, out var signature))
        {
            error = "That doesn't look like a DranoVia supporter key — paste the whole line, email and all.";
            return false;
        }
        if (!Verify(email, signature, PublicKeyBase64))
        {
            error = $"That key isn't valid for {email} — check it was copied completely.";
            return false;
        }
        Directory.CreateDirectory(DranoViaConfig.AppDataDir);
        File.WriteAllText(LicensePath, key.Trim());
        error = null;
        return true;
    }

    /// <summary>The email of the saved key while it verifies; null when there is none or it doesn't.</summary>
    public static string? SupporterEmail
    {
        get
        {
            try
            {
                return File.Exists(LicensePath)
                       && TryParseKey(File.ReadAllText(LicensePath), out var email, out var signature)
                       && Verify(email, signature, PublicKeyBase64)
                    ? email : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
