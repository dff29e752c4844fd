using System.Text.Json;
using Rifts.Launcher.Core;

namespace Rifts.Launcher;

/// <summary>
/// launcher.json beside the launcher: where the manifest is published, where the game goes,
/// the key its signature is checked with, and what the last good check said, for offline play.
/// </summary>
public sealed class LauncherSettings
{
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "launcher.json");

    public string Manifest { get; set; } = "http://localhost:8080/manifest.json";

    public string InstallDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game");

    /// <summary>What <c>Rifts.Launcher.Pack --new-key</c> printed; none means no signature check.</summary>
    public string? PublicKey { get; set; }

    public string LastServer { get; set; } = string.Empty;

    public string LastExecutable { get; set; } = string.Empty;

    public static LauncherSettings Load() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath), LauncherManifest.Json) ?? new()
            : new();

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, LauncherManifest.Json));
}
