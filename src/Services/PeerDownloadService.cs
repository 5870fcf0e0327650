/*
 * Fetches and seeds mod files over BitTorrent as an alternative source to plain HTTP, keyed by
 * each file's MD5. A catalog maps each MD5 to torrent metadata. GetManagerAsync downloads and
 * checks that metadata and registers a single-file torrent under the cache folder.
 * TryDownloadAsync runs that torrent to completion and copies the verified file to the
 * destination, returning false so the caller can use another source. SetEnabledAsync and
 * ShareLocalFileAsync seed files already on disk, and can point a torrent at a copy elsewhere
 * through seedSources. One single-slot semaphore serializes all of these with the one-second timer
 * tick, which pauses active torrents while a BF2 process runs.
 */
using MonoTorrent.Client;
using MonoTorrent;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
#nullable enable
namespace BF2ModLauncher.Services;
internal sealed class PeerDownloadService
{
    public static PeerDownloadService Instance { get; } = new();
    private readonly EngineSettings? settings;
    /// <summary>
    /// Held for every engine or manager change. TickAsync only tries it and skips the tick when it
    /// is busy, so ticks never queue behind a long download or hash check.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Used only for torrent metadata. The 20-second timeout and the 2 MiB buffer cap bound what a
    /// catalog URL can make this fetch do.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 2 * 1024 * 1024 };
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RW3Launcher", "p2p");
    private ClientEngine? engine;
    /// <summary>
    /// Keyed by the lowercased MD5. Entries are added in GetManagerAsync and are only removed, all
    /// at once, in ShutdownAsync.
    /// </summary>
    private readonly Dictionary<string, TorrentManager> managers = new();
    /// <summary>
    /// Maps a torrent's own payload path to another local file holding the same bytes. This same
    /// dictionary instance is handed to the piece writer, so the writer sees entries added or
    /// removed later without the engine being rebuilt.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> seedSources = new(StringComparer.OrdinalIgnoreCase);
    private volatile bool enabled;
    private System.Threading.Timer? timer;
    /// <summary>
    /// Cancelled on disable or shutdown to abort in-flight hash checks, metadata fetches and
    /// delays. SetEnabledAsync swaps in a fresh source when re-enabling, because a cancelled source
    /// cannot be reset.
    /// </summary>
    private CancellationTokenSource activity = new();
    private CancellationToken ActivityToken => activity.Token;
    private volatile string state = "disabled";
    /// <summary>
    /// Replaced as a whole object rather than changed in place, so a reader of Snapshot gets one
    /// consistent set of values.
    /// </summary>
    private object snapshot = new { enabled = false, state = "disabled" };
    public object Snapshot => snapshot;
    public string StatusText => $"{state} | ↓ {(engine?.TotalDownloadRate ?? 0) / 1024} KB/s | ↑ {(engine?.TotalUploadRate ?? 0) / 1024} KB/s | peers: {engine?.Torrents.Sum(m => m.Peers.Seeds + m.Peers.Leechs) ?? 0} | torrents: {engine?.Torrents.Count ?? 0}";
    internal Dictionary<string, PeerFileConfig> Catalog { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    internal string ModRoot { get; set; } = "";
    /// <summary>
    /// A null argument keeps the field default, and when engineSettings is null EnsureEngine builds
    /// its own settings.
    /// </summary>
    internal PeerDownloadService(string? cacheRoot = null, HttpClient? metadataClient = null, EngineSettings? engineSettings = null) { if (cacheRoot != null) root = cacheRoot; if (metadataClient != null) http = metadataClient; settings = engineSettings; }
    /// <summary>
    /// Callers hold the gate, so the managers dictionary cannot change during this loop.
    /// </summary>
    private async Task StopManagersAsync()
    {
        foreach (var m in managers.Values)
            if (m.State != TorrentState.Stopped) await m.StopAsync(TimeSpan.Zero);
    }
    public async Task ShutdownAsync()
    {
        // The flag and token change before the gate is awaited, so a download loop or hash check
        // that holds the gate sees them and exits, which lets this call acquire it.
        enabled = false; activity.Cancel(); timer?.Dispose();
        await gate.WaitAsync();
        try
        {
            // Clearing engine makes the next EnsureEngine build a new engine and timer.
            if (engine != null) { await StopManagersAsync(); engine.Dispose(); engine = null; }
            managers.Clear(); seedSources.Clear(); state = "disabled"; UpdateSnapshot();
        }
        finally { gate.Release(); }
    }
    public async Task SetEnabledAsync(bool value)
    {
        // Set before taking the gate so work already holding it notices the change. The value is
        // read again after the wait, because a later call may have flipped it.
        enabled = value;
        if (!value) activity.Cancel();
        await gate.WaitAsync();
        try
        {
            if (!value)
            {
                if (engine != null) await StopManagersAsync();
                state = "disabled"; UpdateSnapshot(); return;
            }
            // A disable that arrived while this call waited on the gate wins, so nothing is
            // started.
            if (!enabled) return;
            activity.Dispose(); activity = new(); EnsureEngine(); state = "checking";
            // An entry is considered only if its cache marker or its game copy exists, and it is
            // seeded only after its bytes hash to the MD5 key.
            foreach (var item in Catalog ?? new())
            {
                if (!enabled) break;
                if (!ValidHash(item.Key, 32) || item.Value == null) continue;
                var marker = Path.Combine(root, item.Key.ToLowerInvariant(), "complete");
                string? local = null;
                // A path that ModPaths rejects skips the entry. When either setting is empty,
                // local stays null, and File.Exists and MatchesAsync then treat it as a missing
                // file.
                try { if (!string.IsNullOrEmpty(item.Value.GameRelativePath) && !string.IsNullOrEmpty(ModRoot)) local = ModPaths.LocalPath(ModRoot, item.Value.GameRelativePath); } catch { continue; }
                if (!File.Exists(marker) && !File.Exists(local)) continue;
                try
                {
                    var manager = await GetManagerAsync(item.Key, item.Value);
                    if (manager == null) continue;
                    // First tries the file the torrent currently reads from, then the game copy.
                    // Example: the cache is empty but the game file matches, so the torrent is
                    // stopped and redirected to the game file.
                    if (!await MatchesAsync(PayloadPath(manager), manager.Torrent.Size, item.Key, ActivityToken))
                    {
                        if (!await MatchesAsync(local!, manager.Torrent.Size, item.Key, ActivityToken))
                        {
                            // A redirect to a copy that no longer matches is dropped and the torrent
                            // rechecked from its own file, or the tick would restart it as complete.
                            if (seedSources.TryRemove(manager.Files[0].FullPath, out _)) { await manager.StopAsync(TimeSpan.Zero); await CheckHashAsync(manager); }
                            continue;
                        }
                        // Stopped before the mapping changes; the rehash below then rebuilds its
                        // piece state from the new file.
                        await manager.StopAsync(TimeSpan.Zero);
                        seedSources[manager.Files[0].FullPath] = local!;
                    }
                    if (!enabled) break;
                    // The marker lets a later enable consider this entry even if the game copy is
                    // gone.
                    await File.WriteAllTextAsync(marker, "verified");
                    await CheckHashAsync(manager);
                    // Only a torrent whose rehash found every piece is started, so this scan seeds
                    // and never downloads. The 50 ms delay spaces out entries and also observes
                    // cancellation.
                    if (enabled && !GameRunning() && manager.Complete) await manager.StartAsync();
                    await Task.Delay(50, ActivityToken);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { }
            }
            UpdateSnapshot();
        }
        catch (Exception) { state = enabled ? "fallback" : "disabled"; }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A full piece check that can be abandoned. On cancellation the manager is stopped, the check
    /// is awaited with its error ignored, and the cancellation is rethrown to the caller.
    /// </summary>
    private async Task CheckHashAsync(TorrentManager manager)
    {
        var task = manager.HashCheckAsync(false);
        try { await task.WaitAsync(ActivityToken); }
        catch (OperationCanceledException) { await manager.StopAsync(TimeSpan.Zero); try { await task; } catch (Exception) { } throw; }
    }
    private void EnsureEngine()
    {
        // Runs once per engine. After ShutdownAsync clears engine, the next call rebuilds both the
        // engine and the timer.
        if (engine != null) return;
        Directory.CreateDirectory(root);
        // Defaults: 128 KiB/s up, 2 MiB/s down, 20 connections, and no DHT or local peer
        // discovery.
        var engineSettings = settings ?? new EngineSettingsBuilder
        {
            CacheDirectory = Path.Combine(root, "engine"), AllowPortForwarding = true,
            MaximumUploadRate = 128 * 1024, MaximumDownloadRate = 2 * 1024 * 1024,
            DhtEndPoint = null, AllowLocalPeerDiscovery = false, MaximumConnections = 20,
            WebSeedDelay = TimeSpan.FromSeconds(10), WebSeedSpeedTrigger = 1024 * 1024
        }.ToSettings();
        // Every piece writer the engine creates is wrapped together with the shared seedSources
        // map.
        engine = new(engineSettings, MonoTorrent.Factories.Default.WithPieceWriterCreator(max => new ReadOnlySeedWriter(MonoTorrent.Factories.Default.CreatePieceWriter(max), seedSources)));
        // Fires every second. The async lambda runs as a fire-and-forget callback, so TickAsync
        // catches all of its own exceptions.
        timer = new System.Threading.Timer(async _ => await TickAsync(), null, 1000, 1000);
    }
    private async Task TickAsync()
    {
        // Zero-timeout wait: when another operation holds the gate, the tick only refreshes the
        // snapshot.
        if (!await gate.WaitAsync(0)) { UpdateSnapshot(); return; }
        try
        {
            if (enabled && engine != null)
            {
                bool playing = GameRunning();
                foreach (var m in managers.Values)
                {
                    // While BF2 runs, active torrents are paused. After it exits, paused ones
                    // resume, but a stopped torrent restarts only if it is complete, so the tick
                    // never restarts a stopped incomplete torrent.
                    if (playing && m.State is not (TorrentState.Stopped or TorrentState.Paused)) await m.PauseAsync();
                    else if (!playing && (m.State == TorrentState.Paused || (m.State == TorrentState.Stopped && m.Complete))) await m.StartAsync();
                }
                // Priority: paused while playing, otherwise downloading, then seeding, then idle.
                state = playing ? "paused" : managers.Values.Any(m => m.State == TorrentState.Downloading) ? "downloading" : managers.Values.Any(m => m.State == TorrentState.Seeding) ? "seeding" : "idle";
            }
            UpdateSnapshot();
        }
        catch (Exception) { }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Only the count matters, so each Process handle is disposed straight away.
    /// </summary>
    private static bool GameRunning() { var p = Process.GetProcessesByName("BF2"); var result = p.Length > 0; foreach (var item in p) item.Dispose(); return result; }
    private void UpdateSnapshot()
    {
        try
        {
            // Any exception while summing over the torrents leaves the previous snapshot in place.
            snapshot = new { enabled, state, download = engine?.TotalDownloadRate ?? 0, upload = engine?.TotalUploadRate ?? 0, peers = engine?.Torrents.Sum(m => m.Peers.Seeds + m.Peers.Leechs) ?? 0, torrents = engine?.Torrents.Count ?? 0, p2p = engine?.Torrents.Sum(m => m.Monitor.DataBytesReceived) ?? 0, up = engine?.Torrents.Sum(m => m.Monitor.DataBytesSent) ?? 0 };
        }
        catch { }
    }
    /// <summary>
    /// Exact length plus hex digits in either case: 32 for an MD5 and 64 for a SHA-256.
    /// </summary>
    internal static bool ValidHash(string? value, int length) => value != null && value.Length == length && value.All(Uri.IsHexDigit);
    internal static async Task<bool> MatchesAsync(string path, long size, string md5, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The size check comes first, so a file of the wrong length is rejected without being
        // read. ToHexString returns upper case, hence the case-insensitive compare.
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(await MD5.HashDataAsync(stream, ct)).Equals(md5, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A redirect target wins over the torrent's own payload in the cache folder.
    /// </summary>
    private string PayloadPath(TorrentManager m) => seedSources.TryGetValue(m.Files[0].FullPath, out var source) ? source : m.Files[0].FullPath;
    private async Task<TorrentManager?> GetManagerAsync(string md5, PeerFileConfig? config)
    {
        md5 = md5.ToLowerInvariant();
        // One manager per MD5, so metadata is fetched and validated at most once until shutdown.
        if (managers.TryGetValue(md5, out var existing)) return existing;
        // Returns null rather than throwing when the entry lacks a 64-digit hex SHA-256 or an
        // absolute https URL.
        if (config == null || !ValidHash(config.TorrentSha256, 64) || !Uri.TryCreate(config.TorrentUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
        var directory = Path.Combine(root, md5);
        Directory.CreateDirectory(directory);
        var metadataPath = Path.Combine(directory, "metadata.torrent");
        // Cached metadata is preferred over the network, but both sources pass the same SHA-256
        // check. On a mismatch the cached file is deleted, so the next call downloads it again.
        byte[] bytes = File.Exists(metadataPath) ? await File.ReadAllBytesAsync(metadataPath, ActivityToken) : await http.GetByteArrayAsync(uri, ActivityToken);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(config.TorrentSha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(metadataPath); throw new InvalidDataException("Torrent metadata checksum mismatch"); }
        var torrent = await Torrent.LoadAsync(bytes);
        // The payload must be one file with a bare name that cannot leave the folder or overwrite
        // the marker or metadata files stored beside it.
        if (torrent.Files.Count != 1 || torrent.Files[0].Path.IndexOfAny(['/', '\\', ':']) >= 0 || torrent.Files[0].Path.StartsWith(".") || torrent.Name.IndexOfAny(['/', '\\', ':']) >= 0 || torrent.Files[0].Path is "complete" or "metadata.torrent") throw new InvalidDataException("Only single-file torrents with plain filenames are supported");
        await File.WriteAllBytesAsync(metadataPath, bytes, ActivityToken);
        // Each torrent downloads into root/<md5>, with at most 4 connections and no DHT or peer
        // exchange.
        var m = await engine!.AddAsync(torrent, directory, new TorrentSettingsBuilder { MaximumConnections = 4, AllowDht = false, AllowPeerExchange = false }.ToSettings());
        managers.Add(md5, m); return m;
    }
    public async Task ShareLocalFileAsync(string path, string md5)
    {
        // Returns without action when disabled, when the MD5 is malformed, while BF2 runs, or when
        // the catalog has no entry.
        if (!enabled || !ValidHash(md5, 32) || GameRunning()) return;
        var cfgs = Catalog;
        if (cfgs == null || !cfgs.TryGetValue(md5.ToLowerInvariant(), out var cfg)) return;
        await gate.WaitAsync();
        try
        {
            // Checked again under the gate, because a disable may have arrived during the wait.
            if (!enabled) return;
            EnsureEngine();
            var m = await GetManagerAsync(md5, cfg);
            // The file must match the torrent's size and MD5. The torrent is then stopped,
            // redirected and rehashed, and it is marked and started only if the rehash finds every
            // piece.
            if (m == null || !await MatchesAsync(path, m.Torrent.Size, md5)) return;
            await m.StopAsync(TimeSpan.Zero);
            seedSources[m.Files[0].FullPath] = path;
            await CheckHashAsync(m);
            if (enabled && m.Complete)
            {
                await File.WriteAllTextAsync(Path.Combine(root, md5.ToLowerInvariant(), "complete"), "verified");
                await m.StartAsync();
            }
        }
        catch (Exception) { }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Returns true only once a verified file sits at destination. False tells the caller to use
    /// another source, and cancellation through ct is rethrown.
    /// </summary>
    public async Task<bool> TryDownloadAsync(string destination, long size, string md5, Action<string>? log, CancellationToken ct = default, Func<bool>? isPaused = null)
    {
        if (!enabled || !ValidHash(md5, 32) || GameRunning()) return false;
        var cfgs = Catalog;
        if (cfgs == null || !cfgs.TryGetValue(md5.ToLowerInvariant(), out var cfg)) return false;
        await gate.WaitAsync(ct);
        TorrentManager? manager = null; bool success = false;
        try
        {
            if (!enabled) return false;
            EnsureEngine();
            manager = await GetManagerAsync(md5, cfg);
            if (manager == null || manager.Torrent.Size != size) return false;
            // Free space is only checked when the payload is not already present and valid.
            if (!await MatchesAsync(PayloadPath(manager), size, md5))
            {
                var cacheDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
                var destinationDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination))!);
                // On the same drive, room is needed for both the cache copy and the destination
                // copy, so a 1 GiB file needs 2 GiB free. On another drive 1 GiB in the cache is
                // enough. An overflow in checked lands in the general catch and returns false.
                var needed = string.Equals(cacheDrive.Name, destinationDrive.Name, StringComparison.OrdinalIgnoreCase) ? checked(size * 2L) : size;
                if (cacheDrive.AvailableFreeSpace < needed) { log?.Invoke("P2P: insufficient cache space; using HTTP."); return false; }
            }
            state = "downloading"; log?.Invoke("P2P: searching for peers and checking cached pieces...");
            await manager.StartAsync();
            // Starting at -1 makes the first pass record the current progress, even 0, and reset
            // the stall clock.
            var lastProgressAt = DateTime.UtcNow; double progress = -1;
            while (!manager.Complete)
            {
                ct.ThrowIfCancellationRequested();
                // A caller pause pauses the torrent and polls every 200 ms. A disable or a BF2
                // start during the pause abandons P2P, and resuming resets the stall clock so
                // paused time is not counted.
                if (isPaused?.Invoke() == true) { await manager.PauseAsync(); while (isPaused.Invoke() && enabled && !GameRunning()) await Task.Delay(200, ct); if (!enabled || GameRunning()) return false; await manager.StartAsync(); lastProgressAt = DateTime.UtcNow; }
                if (!enabled || GameRunning() || manager.State == TorrentState.Error) return false;
                if (manager.Progress > progress) { progress = manager.Progress; lastProgressAt = DateTime.UtcNow; }
                // Thirty seconds without any rise in progress counts as a stall and hands the file
                // back to the caller.
                if (DateTime.UtcNow - lastProgressAt > TimeSpan.FromSeconds(30)) return false;
                UpdateSnapshot(); await Task.Delay(500, ct);
            }
            ct.ThrowIfCancellationRequested();
            // Hashed again after completion, then copied to a uniquely named .part file beside the
            // destination and hashed once more before it replaces or moves into place. The finally
            // removes a leftover .part file after any failure.
            if (!await MatchesAsync(PayloadPath(manager), size, md5)) throw new InvalidDataException("P2P file checksum mismatch");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            var temp = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            try { File.Copy(PayloadPath(manager), temp); if (!await MatchesAsync(temp, size, md5)) throw new InvalidDataException("P2P copy checksum mismatch"); if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // The marker lets a later enable reseed this file.
            await File.WriteAllTextAsync(Path.Combine(root, md5.ToLowerInvariant(), "complete"), "verified");
            // On success the manager keeps running, so the file goes on seeding.
            state = "seeding"; success = true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log?.Invoke("P2P unavailable: " + ex.Message); }
        finally
        {
            // Cancellation not caused by ct, such as the activity token or an HttpClient timeout,
            // ends as false; cancellation through ct is rethrown; anything else is logged. A
            // failed attempt stops its manager so it does not keep downloading, and the gate is
            // released on every path.
            try
            {
                if (!success)
                {
                    if (manager != null) try { await manager.StopAsync(TimeSpan.Zero); } catch (Exception) { }
                    state = enabled ? "fallback" : "disabled";
                }
                UpdateSnapshot();
            }
            finally { gate.Release(); }
        }
        return success;
    }
}
