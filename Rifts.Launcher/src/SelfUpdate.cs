using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Rifts.Launcher.Core;
namespace Rifts.Launcher;

/// <summary>
/// Keeps the launcher itself current. A running executable can be renamed even
/// on Windows, so the new copy is swapped in while this one is still alive, and
/// it is the new copy that continues from where this one stopped.
/// </summary>
public static class SelfUpdate
{
    /// <summary>The version of this copy.</summary>
    public static string CurrentVersion { get; } = (
        typeof(SelfUpdate).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? typeof(SelfUpdate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    static string Executable
        => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RiftsLauncher.exe");

    /// <summary>The file that got renamed away, cleared by the next start.</summary>
    static string OldExecutable
        => Path.Combine(Path.GetDirectoryName(Executable)!, "RiftsLauncher.old.exe");

    /// <summary>Only a copy running under the launcher's own file name may replace itself.</summary>
    public static bool IsNeeded(LauncherManifest manifest)
    {
        var binary = manifest.Launcher;
        // Any differing version counts, older or newer; versions are compared as text, not
        // ordered.
        return binary is not null
            && !string.IsNullOrEmpty(binary.Sha256)
            && !string.Equals(binary.Version, CurrentVersion, StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(Executable).Equals("RiftsLauncher.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Downloads, swaps, and restarts. Returns once the replacement process is
    /// running; the caller should then close its own window.
    /// </summary>
    public static async Task ApplyAsync(HttpClient http, ClientUpdater updater, LauncherBinary launcher)
    {
        var folder = Path.GetDirectoryName(Executable)!;
        var fresh = Path.Combine(folder, "RiftsLauncher.new.exe");

        // Files are fetched by their hash, so one value both names the download and verifies it.
        await using (var source = await http.GetStreamAsync(updater.FileUri(launcher.Sha256)))
        await using (var output = File.Create(fresh))
            await source.CopyToAsync(output);

        // Never swap in something that did not arrive intact.
        if (!string.Equals(LauncherManifest.HashFile(fresh), launcher.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(fresh);
            throw new InvalidDataException("The new launcher arrived damaged; try again.");
        }

        // File.Move throws when the target exists, so a leftover from an earlier swap has to go
        // first.
        if (File.Exists(OldExecutable)) File.Delete(OldExecutable);
        // Rename the running file before moving the new one into its name: the live process keeps
        // working under the old name, and the launcher's own path never holds a half-written file.
        File.Move(Executable, OldExecutable);
        File.Move(fresh, Executable);

        // Starting under the usual name lets the new copy pass the name check and clear the old
        // file.
        Process.Start(new ProcessStartInfo(Executable) { UseShellExecute = false, WorkingDirectory = folder });
    }

    /// <summary>Removes the leftover from a previous swap. Best-effort.</summary>
    public static void CleanUp()
    {
        // The swapping process may still be exiting when this one starts.
        for (var attempt = 0; attempt < 10 && File.Exists(OldExecutable); attempt++)
        {
            // At most 10 tries 200 ms apart, about two seconds, then it gives up silently.
            try { File.Delete(OldExecutable); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { Thread.Sleep(200); }
        }
    }
}
