/*
 * Drives the peer download service with a stubbed catalog and a local web seed. It covers
 * downloading and verifying a file, seeding an installed file without copying it, refusing bad
 * metadata, and the seed writer that sends reads to an installed file. Each test gets its own temp
 * folder and the same 40000-byte payload from seed 7, keyed in the catalog by its MD5.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using BF2ModLauncher.Services;
using MonoTorrent;
using MonoTorrent.Client;

namespace BF2ModLauncher.Tests;

public class PeerDownloadServiceTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly byte[] payload = TestData.Random(40000, 7);
    private readonly List<string> log = new();

    public void Dispose() => folder.Dispose();

    private string Cache => Path.Combine(folder.Path, "cache");
    private string Md5 => TestData.Md5(payload);

    /// <summary>A service whose catalog lists the payload with the given metadata, sharing enabled.</summary>
    private async Task<PeerDownloadService> Service(byte[] metadata, string? metadataSha256 = null)
    {
        // The stub answers every URL the service asks for with the metadata. The catalog uses a
        // case-insensitive comparer, and its GameRelativePath matches the path Download installs
        // to.
        var http = new HttpClient(new StubHandler(_ => StubHandler.Reply(HttpStatusCode.OK, metadata)));
        var service = new PeerDownloadService(Cache, http, new EngineSettingsBuilder { WebSeedDelay = TimeSpan.Zero }.ToSettings());
        service.Catalog = new(StringComparer.OrdinalIgnoreCase)
        {
            [Md5] = new PeerFileConfig { TorrentUrl = "https://catalog.test/w.torrent", TorrentSha256 = metadataSha256 ?? TestData.Sha256(metadata), GameRelativePath = "Objects/w.dat" }
        };
        await service.SetEnabledAsync(true);
        return service;
    }

    /// <summary>
    /// The target ends in Objects/w.dat under the mod folder, matching the catalog entry, and each
    /// log line goes to the shared list.
    /// </summary>
    private Task<bool> Download(PeerDownloadService service) =>
        service.TryDownloadAsync(Path.Combine(folder.Path, "mod", "Objects", "w.dat"), payload.Length, Md5, log.Add);

    [Fact]
    public async Task DownloadsFromTheWebSeedAndVerifies()
    {
        using var seed = new LocalServer(payload);
        var service = await Service(TestData.Torrent("w.dat", seed.Url + "w.dat", ("w.dat", payload)));

        Assert.True(await Download(service));

        Assert.Equal(payload, File.ReadAllBytes(Path.Combine(folder.Path, "mod", "Objects", "w.dat")));
        // With 16 KiB pieces the 40000-byte payload has (40000 + 16383) / 16384 = 3 pieces, the
        // last one 7232 bytes, so exactly one range request per piece is expected.
        Assert.Equal(3, seed.RangeRequests);
        Assert.True(File.Exists(Path.Combine(Cache, Md5, "complete")));
        await service.ShutdownAsync();
    }

    [Fact]
    public async Task SeedsAnInstalledFileInPlace()
    {
        string installed = folder.Write(Path.Combine("mod", "Objects", "w.dat"), payload);
        var service = await Service(TestData.Torrent("w.dat", "http://127.0.0.1:9/w.dat", ("w.dat", payload)));

        await service.ShareLocalFileAsync(installed, Md5);

        Assert.True(File.Exists(Path.Combine(Cache, Md5, "complete")));
        // A complete marker with no cached copy means the installed file is shared where it lies.
        Assert.False(File.Exists(Path.Combine(Cache, Md5, "w.dat")));
        // The status follows the torrents on the service's one-second tick.
        for (int i = 0; i < 50 && !service.StatusText.StartsWith("seeding"); i++) await Task.Delay(100);
        Assert.StartsWith("seeding", service.StatusText);
        await service.ShutdownAsync();
    }

    [Fact]
    public async Task RefusesBadMetadata()
    {
        byte[] single = TestData.Torrent("w.dat", "http://127.0.0.1:9/", ("w.dat", payload));
        // The first service pins a checksum other than the metadata's own, so its download must
        // fail with the mismatch line in the log.
        var pinned = await Service(single, new string('0', 64));
        Assert.False(await Download(pinned));
        Assert.Contains("P2P unavailable: Torrent metadata checksum mismatch", log);

        var multi = await Service(TestData.Torrent("w", "http://127.0.0.1:9/", ("a.dat", payload), ("b.dat", payload)));
        Assert.False(await Download(multi));
        Assert.Contains(log, line => line.Contains("Only single-file torrents"));
        await pinned.ShutdownAsync();
        await multi.ShutdownAsync();
    }

    [Fact]
    public async Task SeedWriterReadsTheSourceAndRefusesWritesToIt()
    {
        string installed = folder.Write("installed.dat", payload);
        string cached = Path.Combine(Cache, "w.dat");
        // The writer wraps the default disk writer, which opens the file on each call, and maps
        // the cache path to the installed file.
        var writer = new ReadOnlySeedWriter(Factories.Default.CreatePieceWriter(1), new ConcurrentDictionary<string, string> { [cached] = installed });
        var file = new TorrentFile("w.dat", payload.Length, cached);

        var buffer = new byte[16];
        Assert.Equal(16, await writer.ReadAsync(file, 100, buffer, 16));
        Assert.Equal(payload.Skip(100).Take(16), buffer);
        // A write to the mapped path must throw, leave the installed file unchanged and create
        // nothing at the cache path. A path outside the map goes through to the inner writer.
        await Assert.ThrowsAsync<InvalidOperationException>(() => writer.WriteAsync(file, 0, new byte[16], 16));
        Assert.Equal(payload, File.ReadAllBytes(installed));
        Assert.False(File.Exists(cached));

        await writer.WriteAsync(new TorrentFile("other.dat", 16, Path.Combine(Cache, "other.dat")), 0, buffer, 16);
        Assert.Equal(buffer, File.ReadAllBytes(Path.Combine(Cache, "other.dat")));
    }
}
