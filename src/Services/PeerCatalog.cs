/*
 * Builds the set of files that may be fetched from peers, keyed by lowercase manifest MD5, from a
 * JSON catalog downloaded over HTTPS. LoadAsync checks the catalog URL and downloads it. Filter
 * then keeps only entries whose hashes, torrent URL and game path pass checks, and whose path
 * matches a manifest file with a positive size and the same MD5.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using BF2ModLauncher.Models;

namespace BF2ModLauncher.Services;

internal static class PeerCatalog
{
    internal static Dictionary<string, PeerFileConfig> Filter(string json, Manifest manifest, string modRoot)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        var result = new Dictionary<string, PeerFileConfig>(StringComparer.OrdinalIgnoreCase);
        // Both sides are normalized to forward slashes and compared case-insensitively, so a
        // catalog path "Mods\a.rfa" matches a manifest key "mods/a.rfa".
        var files = (manifest.Files ?? []).ToDictionary(
            p => p.Key.Replace('\\', '/'), p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty item in doc.RootElement.GetProperty("p2pFiles").EnumerateObject())
        {
            PeerFileConfig? cfg = JsonSerializer.Deserialize<PeerFileConfig>(
                item.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Entries failing these checks are skipped instead of failing the whole catalog; a
            // malformed document or a missing p2pFiles property still throws.
            if (cfg is null || !PeerDownloadService.ValidHash(item.Name, 32) ||
                !PeerDownloadService.ValidHash(cfg.TorrentSha256, 64) ||
                !Uri.TryCreate(cfg.TorrentUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
                continue;
            try { ModPaths.LocalPath(modRoot, cfg.GameRelativePath); }
            catch { continue; }
            if (files.TryGetValue(cfg.GameRelativePath.Replace('\\', '/'), out var file) &&
                file.Size > 0 && string.Equals(file.Md5, item.Name, StringComparison.OrdinalIgnoreCase))
                result[item.Name.ToLowerInvariant()] = cfg;
        }
        return result;
    }
    public static async Task<Dictionary<string, PeerFileConfig>> LoadAsync(
        string url, Manifest manifest, string modRoot, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Set an HTTPS P2pCatalogUrl in launcher_settings.json.");
        // The response is capped at 8 MiB and the request at 15 seconds; a new client is created
        // and disposed for each load.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 8L * 1024 * 1024
        };
        return Filter(await http.GetStringAsync(uri, ct), manifest, modRoot);
    }
}
