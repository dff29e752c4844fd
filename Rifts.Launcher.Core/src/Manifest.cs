using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rifts.Launcher.Core;

/// <summary>
/// What the server publishes and what a player's computer checks against.
/// The file list is what keeps everyone on the same build.
/// </summary>
public sealed class LauncherManifest
{
    public int Protocol { get; set; }

    public string Version { get; set; } = string.Empty;

    public string Server { get; set; } = string.Empty;

    public string Executable { get; set; } = "EchoesOfTheRift.exe";

    public List<ManifestFile> Files { get; set; } = [];

    public List<PatchNote> Notes { get; set; } = [];

    public LauncherBinary? Launcher { get; set; }

    /// <summary>
    /// Shared by the manifest and the envelope. Signed bytes and parsed bytes therefore use the
    /// same camel-case names, and the null Launcher property is left out entirely.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Non-ASCII text is written as it is rather than as \uXXXX escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A JSON literal null deserializes to null and ends up here. Missing properties keep their
    /// defaults instead.
    /// </summary>
    public static LauncherManifest Parse(string json) =>
        JsonSerializer.Deserialize<LauncherManifest>(json, Json)
        ?? throw new InvalidDataException("Empty manifest.");

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Hashes a client build, skipping Unity's debug data that is not to be
    /// shipped. Paths are relative with forward slashes, the same on every
    /// platform, so a manifest made on one machine reads on any.
    /// </summary>
    public static List<ManifestFile> Scan(string folder)
    {
        folder = Path.GetFullPath(folder);
        var files = new List<ManifestFile>();
        // Ordinal ordering makes the file list, and so the signed JSON, identical for the same
        // build on any machine and culture.
        foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .OrderBy(p => p, StringComparer.Ordinal))
        {
            // On Windows the relative path uses backslashes, e.g. "Data\a.bin" becomes
            // "Data/a.bin".
            string relative = Path.GetRelativePath(folder, path).Replace('\\', '/');
            // The first test drops a file with that exact suffix. The second drops everything
            // under any folder whose name ends in "_DoNotShip", e.g. "X_DoNotShip/lib.pdb".
            if (relative.EndsWith("_BurstDebugInformation_DoNotShip", StringComparison.Ordinal)
                || relative.Contains("_DoNotShip/", StringComparison.Ordinal))
            {
                continue;
            }
            files.Add(new ManifestFile
            {
                Path = relative,
                Size = new FileInfo(path).Length,
                Sha256 = HashFile(path),
            });
        }
        return files;
    }

    public static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Gives 64 lowercase hex characters. Packaging uses this same string as the stored file's
        // name.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>The launcher's own build, delivered through the same manifest and signature as the game.</summary>
public sealed class LauncherBinary
{
    public string Version { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;
}

public sealed class PatchNote
{
    public string Version { get; set; } = string.Empty;

    public string Date { get; set; } = string.Empty;

    public List<string> Items { get; set; } = [];
}

/// <summary>
/// What has to be downloaded and removed for the game folder to match a manifest.
/// </summary>
public sealed class UpdatePlan
{
    public List<ManifestFile> Download { get; } = [];

    public List<string> Remove { get; } = [];

    /// <summary>
    /// Summed as long, so builds over 2 GB do not overflow.
    /// </summary>
    public long DownloadBytes => Download.Sum(f => f.Size);

    public bool UpToDate => Download.Count == 0 && Remove.Count == 0;
}
