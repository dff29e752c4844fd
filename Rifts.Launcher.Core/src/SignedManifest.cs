using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rifts.Launcher.Core;

/// <summary>
/// The manifest is the list of files a player's computer downloads and then runs.
/// SHA-256 checks alone are no help against whoever can publish in its place,
/// because the hashes come from the same document. So the manifest itself is
/// signed, and only the public half of the key is needed to check it.
/// </summary>
public static class SignedManifest
{
    public static string Create(LauncherManifest manifest, string? privateKeyPem)
    {
        // The signature covers these exact bytes. Carrying them as base64 keeps re-serialization
        // of the envelope from changing what was signed.
        byte[] payload = Encoding.UTF8.GetBytes(manifest.ToJson());
        string signature = string.Empty;
        // With no key the envelope is still written, with an empty signature.
        if (!string.IsNullOrEmpty(privateKeyPem))
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem.AsSpan());
            // Signed with SHA-256 in the library's default signature format. Verify uses the same
            // default, so the two must change together.
            signature = Convert.ToBase64String(ecdsa.SignData(payload, HashAlgorithmName.SHA256));
        }
        return JsonSerializer.Serialize(new Envelope { Payload = Convert.ToBase64String(payload), Signature = signature }, LauncherManifest.Json);
    }

    /// <exception cref="InvalidDataException">For an unreadable or unsigned manifest.</exception>
    public static LauncherManifest Open(string json, string? publicKey)
    {
        Envelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(json, LauncherManifest.Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The update server sent an unreadable manifest.", exception);
        }
        // "{}" also lands here, because Payload then keeps its empty default.
        if (envelope is null || string.IsNullOrEmpty(envelope.Payload))
        {
            throw new InvalidDataException("The update server sent an unreadable manifest.");
        }

        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The update server sent an unreadable manifest.", exception);
        }

        // Checked against the decoded payload bytes before any of the manifest is parsed.
        if (!string.IsNullOrEmpty(publicKey) && !Verify(payload, envelope.Signature, publicKey))
        {
            // An unsigned or wrongly signed manifest could name any file, so it is
            // refused rather than reported as "up to date".
            throw new InvalidDataException("This update is not signed by the Echoes of the Rift team; nothing was installed.");
        }
        return LauncherManifest.Parse(Encoding.UTF8.GetString(payload));
    }

    public static bool Verify(byte[] payload, string? signature, string publicKey)
    {
        // Unsigned packs carry an empty signature, which is reported as not verified.
        if (string.IsNullOrEmpty(signature))
        {
            return false;
        }
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            // The key is base64 SubjectPublicKeyInfo, the form printed by NewKey and PublicKeyOf.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(payload, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Generates the key pair; run once, then keep the private half out of source
    /// control. An existing key file is never overwritten.
    /// </summary>
    public static string NewKey(string privateKeyPath)
    {
        if (File.Exists(privateKeyPath))
        {
            throw new IOException($"{privateKeyPath} exists already; a new key would lock out every installed launcher.");
        }
        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The full path of a file always has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(privateKeyPath))!);
        File.WriteAllText(privateKeyPath, ecdsa.ExportPkcs8PrivateKeyPem());
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    public static string PublicKeyOf(string privateKeyPath)
    {
        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath).AsSpan());
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Payload is the base64 of the manifest's UTF-8 JSON. Signature is base64, or empty when
    /// unsigned.
    /// </summary>
    private sealed class Envelope
    {
        public string Payload { get; set; } = string.Empty;

        public string Signature { get; set; } = string.Empty;
    }
}
