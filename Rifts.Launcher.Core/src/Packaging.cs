using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Rifts.Launcher.Core;

/// <summary>
/// Prepares a client build as something a player can download: every file is
/// hashed, stored once under its hash, and described by a manifest. Because
/// files are addressed by hash, re-publishing after a small change stores
/// only what changed, and an interrupted run can simply be run again.
/// </summary>
public static class Packaging
{
    /// <summary>
    /// Exits with 0 on success and 2 on wrong usage.
    /// </summary>
    public static int Run(string[] args)
    {
        // --new-key writes a fresh private key PEM where you choose and prints its
        // public half; --public-key prints the public half of an existing key.
        if (args.Length == 2 && args[0] == "--new-key")
        {
            Console.WriteLine(SignedManifest.NewKey(args[1]));
            return 0;
        }
        if (args.Length == 2 && args[0] == "--public-key")
        {
            Console.WriteLine(SignedManifest.PublicKeyOf(args[1]));
            return 0;
        }

        var positional = new List<string>();
        string? notesPath = null;
        string? launcherPath = null;
        string? signingKey = null;
        int protocol = 0;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The guard makes a flag given last, with no value, fall to default. It then
                // counts as a positional argument and the usage message is printed.
                case "--notes" when i + 1 < args.Length:
                    notesPath = args[++i];
                    break;
                case "--launcher" when i + 1 < args.Length:
                    launcherPath = args[++i];
                    break;
                case "--sign" when i + 1 < args.Length:
                    signingKey = args[++i];
                    break;
                case "--protocol" when i + 1 < args.Length:
                    // A non-numeric value throws here and is not caught.
                    protocol = int.Parse(args[++i], CultureInfo.InvariantCulture);
                    break;
                default:
                    positional.Add(args[i]);
                    break;
            }
        }
        if (positional.Count != 4)
        {
            Console.Error.WriteLine("Usage: Rifts.Launcher.Pack <build folder> <out folder> <version> <server> [--protocol N] [--notes notes.md] [--launcher RiftsLauncher.exe] [--sign key.pem] | --new-key key.pem | --public-key key.pem");
            return 2;
        }

        LauncherManifest manifest = Make(positional[0], positional[1], positional[2], positional[3], protocol, notesPath, launcherPath, out int copied, signingKey);
        // Integer division rounds down, so 5,242,879 bytes prints as 4 MB.
        Console.WriteLine($"Packaged {manifest.Version}: {manifest.Files.Count} files, {copied} new, {manifest.Files.Sum(f => f.Size) / (1024L * 1024L)} MB in all, {(signingKey is null ? "NOT signed" : "signed")}.");
        return 0;
    }

    public static LauncherManifest Make(string build, string output, string version, string server, int protocol, string? notesPath, string? launcherPath, out int copied, string? signingKeyPath = null)
    {
        if (!File.Exists(Path.Combine(build, "EchoesOfTheRift.exe")))
        {
            // Pointing at a folder where no build has been made must not produce
            // a well-formed manifest for an empty game.
            throw new FileNotFoundException($"{build} has no EchoesOfTheRift.exe; is it a client build?");
        }

        string files = Path.Combine(output, "files");
        Directory.CreateDirectory(files);

        var manifest = new LauncherManifest
        {
            Version = version,
            Protocol = protocol,
            Server = server,
            Files = LauncherManifest.Scan(build),
            Notes = notesPath is null ? [] : ParseNotes(File.ReadAllText(notesPath)),
        };

        copied = 0;
        // Only counts files new to the store. Two paths with identical content are stored once and
        // counted once.
        foreach (ManifestFile file in manifest.Files)
        {
            if (Store(Path.Combine(build, file.Path), files, file.Sha256))
            {
                copied++;
            }
        }

        if (launcherPath is not null)
        {
            string sha = LauncherManifest.HashFile(launcherPath);
            // Not added to copied, so the printed count covers game files only.
            Store(launcherPath, files, sha);
            // A ProductVersion of "1.2.0+abc" becomes "1.2.0". Without one, "0.0.0" is used.
            string bareVersion = FileVersionInfo.GetVersionInfo(launcherPath).ProductVersion?.Split('+')[0] ?? "0.0.0";
            manifest.Launcher = new LauncherBinary { Version = bareVersion, Size = new FileInfo(launcherPath).Length, Sha256 = sha };

            // Also kept under a fixed name beside the manifest.
            File.Copy(launcherPath, Path.Combine(output, "RiftsLauncher.exe"), overwrite: true);
        }

        // The manifest is written in full before it takes the published name, so readers do not
        // find a partly written manifest.json.
        string tmp = Path.Combine(output, "manifest.json.tmp");
        File.WriteAllText(tmp, SignedManifest.Create(manifest, signingKeyPath is null ? null : File.ReadAllText(signingKeyPath)));
        File.Move(tmp, Path.Combine(output, "manifest.json"), overwrite: true);
        return manifest;
    }

    /// <summary>
    /// Release notes are written as "## 1.1 (2026-09-03)" headings with "-" or "*"
    /// bullets; anything else is skipped rather than published half-parsed.
    /// </summary>
    public static List<PatchNote> ParseNotes(string markdown)
    {
        var notes = new List<PatchNote>();
        PatchNote? current = null;
        // Trim below also strips the '\r' left by CRLF line endings.
        foreach (string line in markdown.Split('\n'))
        {
            string text = line.Trim();
            if (text.StartsWith("## ", StringComparison.Ordinal))
            {
                string heading = text[3..].Trim();
                string date = string.Empty;
                int paren = heading.IndexOf('(');
                // paren > 0 requires text before the bracket. "1.1 (beta)" gives Version "1.1" and
                // Date "beta", while "(beta)" alone stays as the version.
                if (paren > 0 && heading.EndsWith(')'))
                {
                    date = heading[(paren + 1)..^1].Trim();
                    heading = heading[..paren].Trim();
                }
                current = new PatchNote { Version = heading, Date = date };
                notes.Add(current);
                continue;
            }
            // Bullets before the first heading have nowhere to go and are dropped.
            if (current is not null && (text.StartsWith("- ", StringComparison.Ordinal) || text.StartsWith("* ", StringComparison.Ordinal)))
            {
                current.Items.Add(text[2..].Trim());
            }
        }
        return notes;
    }

    private static bool Store(string source, string folder, string sha)
    {
        string target = Path.Combine(folder, sha);
        // The name is the content hash, so an existing file already holds these bytes.
        if (File.Exists(target))
        {
            return false;
        }
        // Copying under .tmp first means a run stopped mid-copy never leaves partial content under
        // the hash name. The next run overwrites the leftover.
        File.Copy(source, target + ".tmp", overwrite: true);
        File.Move(target + ".tmp", target);
        return true;
    }
}
