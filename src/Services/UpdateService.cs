using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using BF2ModLauncher.Models;

namespace BF2ModLauncher.Services;

/// <summary>
/// Checks the installed mod against the selected mirror's manifest and brings it up to date:
/// each file comes over P2P when a peer source has it, else over HTTP, and is verified before it
/// replaces the old one.
/// </summary>
public class UpdateService
{
    private readonly HttpClient _httpClient;
    private readonly AppConfig _config;
    private readonly Action<string, bool> _log;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public UpdateService(HttpClient httpClient, AppConfig config, Action<string, bool> log)
    {
        _httpClient = httpClient;
        _config = config;
        _log = log;
    }

    private MirrorServer SelectedServer => _config.Servers[_config.SelectedServerIndex];
    private string LocalManifestPath => Path.Combine(_config.ModPath, "launcher_manifest.json");

    public bool IsValidUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>The selected mirror's manifest, or null (with the reason logged) when it can't be had.</summary>
    public async Task<Manifest?> GetRemoteManifest(CancellationToken ct = default)
    {
        string url = SelectedServer.ManifestUrl;
        if (!IsValidUrl(url)) { _log("❌ Invalid manifest URL: " + url, true); return null; }
        try
        {
            using var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                _log($"❌ {SelectedServer.Name}: manifest returned {(int)response.StatusCode}", true);
                return null;
            }
            return Parse(await response.Content.ReadAsStringAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log($"❌ {SelectedServer.Name}: manifest unavailable: {ex.Message}", true);
            return null;
        }
    }

    /// <summary>The manifest of what is installed, or null when there is none or it can't be read.</summary>
    public async Task<Manifest?> LoadLocalManifest()
    {
        if (!File.Exists(LocalManifestPath)) return null;
        try { return Parse(await File.ReadAllTextAsync(LocalManifestPath)); }
        catch (Exception ex)
        {
            _log("⚠ Local manifest unreadable: " + ex.Message, true);
            return null;
        }
    }

    /// <summary>
    /// Remote files that the local manifest lacks or lists with another size or MD5, and those
    /// missing from disk or of another length there.
    /// </summary>
    public List<string> GetFilesToUpdate(Manifest local, Manifest remote) =>
        remote.Files.Where(file =>
                !local.Files.TryGetValue(file.Key, out ModFileInfo? have)
                || have.Size != file.Value.Size
                || !string.Equals(have.Md5, file.Value.Md5, StringComparison.OrdinalIgnoreCase)
                || !HasLength(file.Key, file.Value.Size))
            .Select(file => file.Key).ToList();

    private bool HasLength(string key, long size)
    {
        // An unsafe key is offered too, so that the download reports it instead of hiding it.
        try { return new FileInfo(ModPaths.LocalPath(_config.ModPath, key)) is { Exists: true } info && info.Length == size; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Downloads <paramref name="files"/> one by one; a failed file is logged and the rest go on.
    /// Each verified file is recorded in the local manifest at once, which takes the remote
    /// version when every file succeeded.
    /// </summary>
    public async Task<(bool ok, int done, int total)> DownloadFiles(List<string> files, Manifest remote,
        IProgress<DownloadProgress> progress, Func<bool> isPaused, CancellationToken ct = default)
    {
        Manifest local = await LoadLocalManifest() ?? new Manifest { Version = "0.0" };
        int done = 0;
        for (int i = 0; i < files.Count; i++)
        {
            string key = files[i];
            try
            {
                ModFileInfo info = remote.Files[key];
                string destination = ModPaths.LocalPath(_config.ModPath, key);
                if (!await PeerDownloadService.Instance.TryDownloadAsync(destination, info.Size, info.Md5,
                        message => _log(message, true), ct, isPaused))
                    await DownloadOverHttp(key, destination, info, i + 1, files.Count, progress, isPaused, ct);
                local.Files[key] = info;
                await SaveLocalManifest(local);
                done++;
                _log($"✅ {key}", true);
                await PeerDownloadService.Instance.ShareLocalFileAsync(destination, info.Md5);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { _log($"❌ {key}: {ex.Message}", true); }
        }
        bool ok = done == files.Count;
        if (ok)
        {
            local.Version = remote.Version;
            await SaveLocalManifest(local);
        }
        return (ok, done, files.Count);
    }

    private async Task DownloadOverHttp(string key, string destination, ModFileInfo info, int index, int count,
        IProgress<DownloadProgress> progress, Func<bool> isPaused, CancellationToken ct)
    {
        string url = SelectedServer.BaseUrl.TrimEnd('/') + "/" + key.Replace('\\', '/');
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The download goes to a temporary file, so the destination never holds an unverified file.
        string temp = destination + ".part";
        try
        {
            using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync(ct);
                using var output = File.Create(temp);
                var stopwatch = Stopwatch.StartNew();
                byte[] buffer = new byte[65536];
                long received = 0;
                for (int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0;)
                {
                    while (isPaused()) await Task.Delay(200, ct);
                    await output.WriteAsync(buffer, 0, read, ct);
                    received += read;
                    double seconds = stopwatch.Elapsed.TotalSeconds;
                    progress.Report(new DownloadProgress
                    {
                        Percent = info.Size > 0 ? (int)Math.Min(100, received * 100 / info.Size) : 100,
                        SpeedKBps = seconds > 0 ? (int)(received / 1024.0 / seconds) : 0,
                        DownloadedBytes = received,
                        TotalBytes = info.Size,
                        FileName = Path.GetFileName(destination),
                        FileIndex = index,
                        TotalFiles = count
                    });
                }
            }
            if (!await PeerDownloadService.MatchesAsync(temp, info.Size, info.Md5, ct))
                throw new InvalidDataException("Size or MD5 does not match the manifest");
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temp, destination);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private async Task SaveLocalManifest(Manifest manifest)
    {
        Directory.CreateDirectory(_config.ModPath);
        await File.WriteAllTextAsync(LocalManifestPath, JsonSerializer.Serialize(manifest, JsonOptions));
    }

    private static Manifest Parse(string json)
    {
        Manifest manifest = JsonSerializer.Deserialize<Manifest>(json, JsonOptions)
            ?? throw new JsonException("Empty manifest");
        // The serializer makes its own dictionary, so the case-insensitive keys are restored here.
        manifest.Files = (manifest.Files ?? []).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        return manifest;
    }
}
