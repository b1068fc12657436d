using System.Security.Cryptography;

namespace AiHotkey.Core.Licensing;

/// <summary>
/// The receiving end of the license key signature, embedded in AI Hotkey.
/// </summary>
/// <remarks>
/// This is a public key, so holding it buys an attacker nothing: it only ever verifies keys signed with its private half,
/// which never belongs in this repository or this assembly.
///
/// TO INSTALL A KEY PAIR
/// 1. Create the pair once, on a machine you keep under control - for example:
///        openssl ecparam -name prime256v1 -genkey -noout -out license-private.pem
///        openssl ec -in license-private.pem -pubout -out license-public.pem
/// 2. Keep license-private.pem in that trusted location - never in this repository.
/// 3. Paste the PUBLIC key's base64 body into SubjectPublicKeyInfo below and rebuild AI Hotkey.
/// 4. Replacing this key makes every key signed for the old one stop verifying.
/// </remarks>
public static class LicensePublicKey
{
    /// <summary>The verification key as one line of base64: an RFC 5280 SubjectPublicKeyInfo (PEM body, headers removed).</summary>
    public const string SubjectPublicKeyInfo =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpC8ndYZjjaoT7bpcUBht6i7zMRLldPHh6iWCXKsln2koXoG0O+lCIAAEBsuMKP5gGAmxq0CrKf1aW676w2Vp2g==";

    /// <summary>A verifier ready to use; callers own disposal.</summary>
    public static ECDsa Load()
    {
        // ImportSubjectPublicKeyInfo takes the curve from the key data, so Create needs no curve
        // argument.
        var ecdsa = ECDsa.Create();
        // Throws if the constant is not valid base64 or not a key that ECDsa accepts.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SubjectPublicKeyInfo), out _);
        return ecdsa;
    }
}
