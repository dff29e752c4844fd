using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rifts.Launcher.Core;

public readonly record struct UpdateProgress(string Stage, long DoneBytes, long TotalBytes, int DoneFiles, int TotalFiles);

/// <summary>
/// Keeps a player's copy of the game equal to what the server says it is.
/// Files are fetched by hash, so an interrupted download resumes from what
/// already checks out and a corrupted file is replaced rather than executed.
/// </summary>
public sealed class ClientUpdater
{
    public const string IndexFile = ".rifts-index.json";
    private const string DownloadFolder = ".download";

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string _installDir;
    private readonly string? _publicKey;

    public ClientUpdater(HttpClient http, Uri baseUri, string installDir, string? publicKey = null)
    {
        _http = http;
        _baseUri = baseUri;
        _installDir = Path.GetFullPath(installDir);
        _publicKey = publicKey;
    }

    public string InstallDir => _installDir;

    /// <summary>The manifest is checked against the public key, when one is given; see <see cref="SignedManifest"/>.</summary>
    public async Task<LauncherManifest> FetchManifestAsync(CancellationToken cancellationToken = default) =>
        SignedManifest.Open(await _http.GetStringAsync(new Uri(_baseUri, "manifest.json"), cancellationToken), _publicKey);

    public Uri FileUri(string sha256) => new(_baseUri, $"files/{sha256}");

    /// <summary>What would change on disk before <see cref="ApplyAsync"/> is called.</summary>
    public UpdatePlan Plan(LauncherManifest manifest)
    {
        var plan = new UpdatePlan();
        Dictionary<string, IndexEntry> index = LoadIndex();
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (ManifestFile file in manifest.Files)
        {
            string relative = SafeRelative(file.Path);
            wanted.Add(relative);
            string path = Path.Combine(_installDir, relative);

            if (!File.Exists(path))
            {
                plan.Download.Add(file);
                continue;
            }
            var info = new FileInfo(path);
            if (info.Length != file.Size)
            {
                plan.Download.Add(file);
                continue;
            }
            if (index.TryGetValue(relative, out IndexEntry? cached)
                && cached.Size == info.Length
                && cached.Ticks == info.LastWriteTimeUtc.Ticks
                && string.Equals(cached.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Size and time disagree with what was verified before: hash it for real,
            // so a file re-saved with the same content costs no download, while a
            // file silently altered is fetched again.
            if (!string.Equals(LauncherManifest.HashFile(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                plan.Download.Add(file);
            }
        }

        // Only what the previous install put in place. Player's own files —
        // save backups, anything dropped in the folder — are never in the index
        // and so never removed, which is the whole reason this is not "not in
        // the manifest means delete".
        foreach (string old in index.Keys)
        {
            if (!wanted.Contains(old))
            {
                plan.Remove.Add(old);
            }
        }
        return plan;
    }

    public async Task ApplyAsync(LauncherManifest manifest, UpdatePlan plan, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_installDir);
        string temp = Path.Combine(_installDir, DownloadFolder);
        Directory.CreateDirectory(temp);

        long total = plan.DownloadBytes;
        long done = 0;
        byte[] buffer = new byte[128 * 1024];

        for (int i = 0; i < plan.Download.Count; i++)
        {
            ManifestFile file = plan.Download[i];
            string target = Path.Combine(_installDir, SafeRelative(file.Path));
            string part = Path.Combine(temp, Path.GetFileName(file.Sha256));

            using (HttpResponseMessage response = await _http.GetAsync(FileUri(file.Sha256), HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using FileStream output = File.Create(part);
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    progress?.Report(new UpdateProgress("Downloading", done, total, i, plan.Download.Count));
                }
            }

            // Hashed while it is still in the download folder: a damaged file never
            // reaches the game folder, so a cut connection cannot leave one behind.
            if (!string.Equals(LauncherManifest.HashFile(part), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException($"{file.Path} arrived damaged; try again.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(part, target, overwrite: true);
        }

        foreach (string relative in plan.Remove)
        {
            string path = Path.Combine(_installDir, relative);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        progress?.Report(new UpdateProgress("Checking", total, total, plan.Download.Count, plan.Download.Count));
        SaveIndex(manifest);

        try
        {
            Directory.Delete(temp, recursive: true);
        }
        catch (IOException)
        {
            // Empty once the loop above has run; nothing of worth lives in it.
        }
    }

    public string InstalledVersion()
    {
        string path = Path.Combine(_installDir, IndexFile);
        if (!File.Exists(path))
        {
            return string.Empty;
        }
        try
        {
            return JsonSerializer.Deserialize<InstallIndex>(File.ReadAllText(path), LauncherManifest.Json)?.Version ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private Dictionary<string, IndexEntry> LoadIndex()
    {
        string path = Path.Combine(_installDir, IndexFile);
        if (!File.Exists(path))
        {
            return new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
        }
        try
        {
            return new Dictionary<string, IndexEntry>(
                JsonSerializer.Deserialize<InstallIndex>(File.ReadAllText(path), LauncherManifest.Json)?.Files
                ?? new Dictionary<string, IndexEntry>(),
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // A torn write (power cut mid-save) leaves nothing to trust; every file
            // is then checked by hash, which is slow but never wrong.
            return new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void SaveIndex(LauncherManifest manifest)
    {
        var index = new InstallIndex { Version = manifest.Version };
        foreach (ManifestFile file in manifest.Files)
        {
            string relative = SafeRelative(file.Path);
            var info = new FileInfo(Path.Combine(_installDir, relative));
            if (info.Exists)
            {
                index.Files[relative] = new IndexEntry { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = file.Sha256 };
            }
        }
        File.WriteAllText(Path.Combine(_installDir, IndexFile), JsonSerializer.Serialize(index, LauncherManifest.Json));
    }

    private string SafeRelative(string path)
    {
        // The manifest is not trusted with file paths: one mentioning ".." must
        // never write outside the game folder.
        string native = path.Replace('/', Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(_installDir, native));
        if (!full.StartsWith(_installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The manifest names a file outside the game folder: {path}");
        }
        return Path.GetRelativePath(_installDir, full);
    }

    private sealed class InstallIndex
    {
        public string Version { get; set; } = string.Empty;

        public Dictionary<string, IndexEntry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class IndexEntry
    {
        public long Size { get; set; }

        public long Ticks { get; set; }

        public string Sha256 { get; set; } = string.Empty;
    }
}
