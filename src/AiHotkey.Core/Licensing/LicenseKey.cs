using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace AiHotkey.Core.Licensing;

/// <summary>
/// The license key format: <c>payload.signature</c>, both base64url. The payload is UTF-8 text,
/// <c>version|id|edition</c>, and for current keys (version 2) the activation window's issue and
/// end instants after that. The signature is ECDSA P-256 over the payload with SHA-256, checked
/// against <see cref="LicensePublicKey"/>; only the holder of the private half can issue a key.
/// </summary>
public static class LicenseKey
{
    /// <summary>Shown when nothing was entered.</summary>
    public const string BlankMessage = "Enter your license key.";

    /// <summary>Shown when the text is not a key at all, usually a partial copy.</summary>
    public const string GarbledMessage =
        "This doesn't look like an AI Hotkey license key. Copy the whole key from your purchase email and paste it again.";

    /// <summary>Shown when the text is shaped like a key but was not signed for this product.</summary>
    public const string SignatureMessage =
        "This license key isn't valid. Check that you copied the whole key, or email " + Product.SupportEmail + ".";

    /// <summary>
    /// The license the key grants, or null with a message the user can act on when it is blank,
    /// garbled or not signed with the matching private key.
    /// </summary>
    public static LicenseInfo? Verify(string? key, ECDsa publicKey, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(key))
        {
            error = BlankMessage;
            return null;
        }

        string[] parts = Compact(key).Split('.');
        if (parts.Length != 2 || Decode(parts[0]) is not { } payload || Decode(parts[1]) is not { } signature)
        {
            error = GarbledMessage;
            return null;
        }

        bool signed;
        try { signed = publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { signed = false; }
        if (!signed)
        {
            error = SignatureMessage;
            return null;
        }

        // A signed payload that does not parse is from no version this build knows.
        LicenseInfo? info = Parse(Encoding.UTF8.GetString(payload));
        if (info is null)
        {
            error = GarbledMessage;
        }
        return info;
    }

    /// <summary>A stable hex id of the key's payload, for the blocklist and the activation record.</summary>
    public static string PayloadHash(string key)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(Compact(key).Split('.')[0])));

    /// <summary>The stored form: the key with every space and line break taken out, as e-mail wraps it.</summary>
    public static string Compact(string key) => string.Concat(key.Where(c => !char.IsWhiteSpace(c)));

    private static byte[]? Decode(string text)
    {
        try { return text.Length == 0 ? null : Base64Url.DecodeFromChars(text); }
        catch (FormatException) { return null; }
    }

    private static LicenseInfo? Parse(string payload)
    {
        string[] fields = payload.Split('|');
        if (fields.Length < 3 || fields[1].Length == 0 || !Enum.TryParse(fields[2], out LicenseEdition edition)
            || !Enum.IsDefined(edition))
        {
            return null;
        }
        if (fields[0] == "1" && fields.Length == 3)
        {
            return new LicenseInfo(fields[1], edition, null);
        }
        if (fields[0] == "2" && fields.Length == 5 && LicenseManager.TryInstant(fields[3], out var issued) && LicenseManager.TryInstant(fields[4], out var ends))
        {
            return new LicenseInfo(fields[1], edition, new ActivationWindow(issued, ends));
        }
        return null;
    }
}
