// Stand-in for MonoTorrent's client engine (see Torrent.cs): no peer connections; missing pieces
// come from the torrent's web seeds after WebSeedDelay, each checked against its SHA-1.
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MonoTorrent.PieceWriter;

namespace MonoTorrent.Client;

public enum TorrentState { Stopped, Hashing, Downloading, Seeding, Paused, Error }

public sealed class EngineSettings
{
    internal TimeSpan WebSeedDelay { get; set; }
}

/// <summary>Engine options; the stand-in acts on WebSeedDelay only, since it has no peers to limit.</summary>
public sealed class EngineSettingsBuilder
{
    public string CacheDirectory { get; set; } = "";
    public bool AllowPortForwarding { get; set; }
    public int MaximumUploadRate { get; set; }
    public int MaximumDownloadRate { get; set; }
    public IPEndPoint? DhtEndPoint { get; set; }
    public bool AllowLocalPeerDiscovery { get; set; }
    public int MaximumConnections { get; set; }
    public TimeSpan WebSeedDelay { get; set; }
    public int WebSeedSpeedTrigger { get; set; }

    public EngineSettings ToSettings() => new() { WebSeedDelay = WebSeedDelay };
}

public sealed class TorrentSettings { }

public sealed class TorrentSettingsBuilder
{
    public int MaximumConnections { get; set; }
    public bool AllowDht { get; set; }
    public bool AllowPeerExchange { get; set; }

    /// <summary>
    /// Every option set on this builder is dropped in this stub, whereas MonoTorrent carries them
    /// into the torrent's settings.
    /// </summary>
    public TorrentSettings ToSettings() => new();
}

public sealed class PeerCounts
{
    /// <summary>
    /// Always 0 in this stub because it makes no peer connections, whereas MonoTorrent counts the
    /// seeds and leechers a torrent is connected to.
    /// </summary>
    public int Seeds => 0;
    public int Leechs => 0;
}

public sealed class ConnectionMonitor
{
    public long DataBytesReceived { get; internal set; }
    /// <summary>
    /// Always 0 in this stub because nothing is ever uploaded, whereas MonoTorrent counts the bytes
    /// sent to peers.
    /// </summary>
    public long DataBytesSent => 0;
}

public sealed class ClientEngine : IDisposable
{
    private const int MaximumOpenFiles = 20;
    private readonly List<TorrentManager> torrents = new();

    public ClientEngine(EngineSettings settings, Factories factories)
    {
        Settings = settings;
        Writer = factories.CreatePieceWriter(MaximumOpenFiles);
    }

    internal EngineSettings Settings { get; }
    internal IPieceWriter Writer { get; }
    internal HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>A copy, so callers on other threads can enumerate it while torrents are added.</summary>
    public IList<TorrentManager> Torrents { get { lock (torrents) return torrents.ToArray(); } }
    public long TotalDownloadRate => Torrents.Sum(t => t.DownloadRate);
    /// <summary>
    /// Always 0 in this stub, whereas MonoTorrent sums the upload rates of its torrents.
    /// </summary>
    public long TotalUploadRate => 0;

    public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings)
    {
        // This stub refuses multi-file torrents, unlike MonoTorrent, which accepts them.
        if (torrent.Files.Count != 1) throw new NotSupportedException("The stand-in engine takes single-file torrents only");
        var manager = new TorrentManager(this, torrent, saveDirectory);
        lock (torrents) torrents.Add(manager);
        return Task.FromResult(manager);
    }

    public void Dispose()
    {
        foreach (var manager in Torrents) manager.Cancel();
        Writer.Dispose();
        Http.Dispose();
    }
}

public sealed class TorrentManager
{
    private readonly ClientEngine engine;
    private readonly bool[] verified;
    private bool hashChecked;
    private CancellationTokenSource? running;

    internal TorrentManager(ClientEngine engine, Torrent torrent, string saveDirectory)
    {
        this.engine = engine;
        Torrent = torrent;
        Files = [new TorrentFile(torrent.Files[0].Path, torrent.Files[0].Length, Path.Combine(saveDirectory, torrent.Files[0].Path))];
        verified = new bool[torrent.PieceCount];
    }

    public Torrent Torrent { get; }
    public IList<TorrentFile> Files { get; }
    public TorrentState State { get; private set; } = TorrentState.Stopped;
    public bool Complete => verified.All(v => v);
    /// <summary>Percent of the pieces that are verified.</summary>
    public double Progress => verified.Length == 0 ? 100 : 100.0 * verified.Count(v => v) / verified.Length;
    public PeerCounts Peers { get; } = new();
    public ConnectionMonitor Monitor { get; } = new();
    internal long DownloadRate { get; private set; }

    /// <summary>Reads every piece through the engine's piece writer and checks its SHA-1.</summary>
    public async Task HashCheckAsync(bool autoStart)
    {
        State = TorrentState.Hashing;
        for (int i = 0; i < verified.Length; i++)
        {
            var piece = new byte[PieceSize(i)];
            int read = await engine.Writer.ReadAsync(Files[0], Offset(i), piece, piece.Length);
            verified[i] = read == piece.Length && Matches(i, piece);
        }
        hashChecked = true;
        State = TorrentState.Stopped;
        if (autoStart) await StartAsync();
    }

    /// <summary>A complete torrent seeds; an incomplete one fetches its missing pieces in the background.</summary>
    public async Task StartAsync()
    {
        if (State is TorrentState.Downloading or TorrentState.Seeding) return;
        if (!hashChecked) await HashCheckAsync(false);
        if (Complete) { State = TorrentState.Seeding; return; }
        State = TorrentState.Downloading;
        var cancellation = running = new CancellationTokenSource();
        _ = Task.Run(() => DownloadAsync(cancellation.Token));
    }

    public Task PauseAsync()
    {
        Cancel();
        State = TorrentState.Paused;
        return Task.CompletedTask;
    }

    public Task StopAsync(TimeSpan timeout)
    {
        Cancel();
        State = TorrentState.Stopped;
        return Task.CompletedTask;
    }

    internal void Cancel()
    {
        running?.Cancel();
        running = null;
        DownloadRate = 0;
    }

    private long Offset(int piece) => (long)piece * Torrent.PieceLength;
    private int PieceSize(int piece) => (int)Math.Min(Torrent.PieceLength, Torrent.Size - Offset(piece));

    private bool Matches(int piece, byte[] data)
    {
        using var sha1 = SHA1.Create();
        return sha1.ComputeHash(data).SequenceEqual(Torrent.PieceHashes.Skip(piece * 20).Take(20));
    }

    private async Task DownloadAsync(CancellationToken token)
    {
        try
        {
            // With no peers to wait for, the delay is the only thing before the web seeds are used.
            await Task.Delay(engine.Settings.WebSeedDelay, token);
            var stopwatch = Stopwatch.StartNew();
            long received = 0;
            for (int i = 0; i < verified.Length; i++)
            {
                if (verified[i]) continue;
                byte[]? piece = null;
                foreach (string url in Torrent.WebSeeds)
                    if ((piece = await FetchAsync(url, i, token)) != null) break;
                token.ThrowIfCancellationRequested();
                if (piece == null) { State = TorrentState.Error; return; }
                await engine.Writer.WriteAsync(Files[0], Offset(i), piece, piece.Length);
                verified[i] = true;
                received += piece.Length;
                Monitor.DataBytesReceived += piece.Length;
                DownloadRate = (long)(received / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
            }
            token.ThrowIfCancellationRequested();
            DownloadRate = 0;
            State = TorrentState.Seeding;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception) { if (!token.IsCancellationRequested) State = TorrentState.Error; }
    }

    /// <summary>One piece by HTTP range request; null when the seed fails or sends wrong bytes.</summary>
    private async Task<byte[]?> FetchAsync(string url, int piece, CancellationToken token)
    {
        // A web seed URL ending in "/" names a folder that holds the file under the torrent's name.
        using var request = new HttpRequestMessage(HttpMethod.Get, url.EndsWith("/") ? url + Uri.EscapeDataString(Torrent.Name) : url);
        request.Headers.Range = new RangeHeaderValue(Offset(piece), Offset(piece) + PieceSize(piece) - 1);
        try
        {
            using var response = await engine.Http.SendAsync(request, token);
            if (!response.IsSuccessStatusCode) return null;
            byte[] data = await response.Content.ReadAsByteArrayAsync();
            return data.Length == PieceSize(piece) && Matches(piece, data) ? data : null;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !token.IsCancellationRequested))
        {
            return null;
        }
    }
}
