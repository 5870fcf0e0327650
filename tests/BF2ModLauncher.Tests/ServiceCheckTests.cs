/*
 * Exercises four services over stubbed HTTP: the launcher's version check and self-update script,
 * the game server status query, the mapping of manifest paths into the mod folder, and the filter
 * that builds the peer catalog. Tests assert only on returned values, recorded requests and
 * written files.
 */
using System.IO;
using System.Net;
using BF2ModLauncher.Models;
using BF2ModLauncher.Services;

namespace BF2ModLauncher.Tests;

public class LauncherUpdateServiceTests
{
    private static LauncherUpdateService Service(StubHandler handler)
    {
        var http = new HttpClient(handler);
        return new LauncherUpdateService(http, new UpdateService(http, new AppConfig(Path.GetTempPath()), (_, _) => { }), (_, _) => { });
    }

    /// <summary>
    /// Returns the check's three values along with the URLs the stub recorded, so a test can also
    /// assert what was fetched.
    /// </summary>
    private static async Task<(bool has, string current, string next, List<Uri> asked)> Check(HttpStatusCode status, string body)
    {
        var handler = new StubHandler(_ => StubHandler.Reply(status, body));
        var (has, current, next) = await Service(handler).CheckForUpdate();
        return (has, current, next, handler.Requests);
    }

    [Fact]
    public async Task OffersOnlyANewerVersionFromTheVersionFile()
    {
        // The trailing newline must be dropped from the offered version, and exactly one request
        // must go to the version file.
        var newer = await Check(HttpStatusCode.OK, "999.0\n");
        Assert.True(newer.has);
        Assert.Equal("999.0", newer.next);
        Assert.EndsWith("/versionrw3.txt", newer.asked.Single().AbsolutePath);

        // Serving back the running version must offer nothing, with next equal to current.
        var same = await Check(HttpStatusCode.OK, newer.current);
        Assert.False(same.has);
        Assert.Equal(same.current, same.next);

        var missing = await Check(HttpStatusCode.NotFound, "");
        Assert.Equal((false, ""), (missing.has, missing.next));
    }

    [Fact]
    public async Task WritesTheSwapScriptInTheCodePageItSets()
    {
        // Every request gets 4096 zero bytes. The test deletes the script and the versioned
        // executable from the temp folder before asserting.
        var service = Service(new StubHandler(_ => StubHandler.Reply(HttpStatusCode.OK, new byte[4096])));
        string script = Path.Combine(Path.GetTempPath(), "update_launcher.bat"), exe = Path.Combine(Path.GetTempPath(), "rw3_update_9.9.exe");
        File.Delete(script);
        await service.DownloadAndInstall("9.9", new SyncProgress<DownloadProgress>(_ => { }));
        var bytes = File.ReadAllBytes(script);
        File.Delete(script); File.Delete(exe);
        // cmd reads the lines before a chcp line in the console code page, so they must be ASCII.
        int chcp = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("\r\nchcp 65001 ", StringComparison.Ordinal);
        // The match must not be at the start, and every byte before it must be below 0x80. Code
        // page 65001 is UTF-8, so the copy line is checked in the UTF-8 decoding, where the
        // executable path may hold non-ASCII characters.
        Assert.True(chcp > 0 && bytes.Take(chcp).All(b => b < 0x80));
        Assert.Contains($"copy /Y \"{exe}\" \"{Application.ExecutablePath}\"", System.Text.Encoding.UTF8.GetString(bytes));
    }
}

public class GameServerMonitorTests
{
    private static readonly GameServerTarget Target = new("Test", "192.0.2.1", 16567);

    private static Task<GameServerStatus> Query(HttpStatusCode status, string body) =>
        new GameServerMonitor(new StubHandler(_ => StubHandler.Reply(status, body))).QueryAsync(Target, default);

    [Fact]
    public async Task ReadsTheWrappedResult()
    {
        var status = await Query(HttpStatusCode.OK, """{"result":{"numPlayers":12,"maxPlayers":64,"mapName":"Kubra Dam","gameType":"gpm_cq"}}""");
        // Counts, map and mode are read from inside the result object.
        Assert.Equal((true, 12, 64, "Kubra Dam", "gpm_cq"), (status.Available, status.Players, status.MaxPlayers, status.Map, status.Mode));
    }

    /// <summary>
    /// Each case must give an unavailable status with an em dash as the map: broken JSON, an
    /// unwrapped object with zero max players, and a 503.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "{ not json")]
    [InlineData(HttpStatusCode.OK, """{"numPlayers":3,"maxPlayers":0}""")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "")]
    public async Task ReportsFailuresAsUnavailable(HttpStatusCode code, string body)
    {
        var status = await Query(code, body);
        Assert.False(status.Available);
        Assert.Equal("—", status.Map);
    }
}

public class ModPathsTests
{
    /// <summary>
    /// Each case must be refused: steps that climb out of the root, rooted and drive-relative
    /// paths, an empty segment, a segment ending in a dot, a trailing space, and the empty string.
    /// </summary>
    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("Levels/../../escape.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:escape.txt")]
    [InlineData("Levels//info.txt")]
    [InlineData("Levels./info.txt")]
    [InlineData("info.txt ")]
    [InlineData("")]
    public void RejectsUnsafePaths(string relative) =>
        Assert.Throws<InvalidDataException>(() => ModPaths.LocalPath(Path.GetTempPath(), relative));

    [Fact]
    public void MapsEitherSlashUnderTheModFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), "rw3-mod");
        // Backslash and forward slash both split segments, giving the same path Path.Combine
        // builds from the parts.
        Assert.Equal(Path.Combine(root, "Levels", "rw_desert", "info.txt"), ModPaths.LocalPath(root, @"Levels\rw_desert/info.txt"));
    }
}

public class PeerCatalogTests
{
    [Fact]
    public void KeepsOnlyHttpsEntriesThatMatchTheManifest()
    {
        string md5 = new('a', 32), sha = new('b', 64);
        var manifest = new Manifest
        {
            Files = new()
            {
                ["Levels/a.txt"] = new ModFileInfo { Size = 5, Md5 = md5 },
                ["empty.txt"] = new ModFileInfo { Size = 0, Md5 = new string('c', 32) },
                ["other.txt"] = new ModFileInfo { Size = 5, Md5 = new string('d', 32) },
            }
        };
        string Entry(string key, string url, string hash, string path) =>
            $"\"{key}\":{{\"TorrentUrl\":\"{url}\",\"TorrentSha256\":\"{hash}\",\"GameRelativePath\":\"{path.Replace("\\", "\\\\")}\"}}";
        // Only the first entry should survive. The second lists a zero-size file, and the third
        // uses http. The fourth and fifth carry MD5s the manifest lacks, and the fifth's path also
        // escapes. The last has a 31-character key and a short hash.
        string json = "{\"p2pFiles\":{" + string.Join(",",
            Entry(md5.ToUpperInvariant(), "https://cdn.test/a.torrent", sha, @"Levels\a.txt"),
            Entry(new string('c', 32), "https://cdn.test/e.torrent", sha, "empty.txt"),
            Entry(new string('d', 32), "http://cdn.test/o.torrent", sha, "other.txt"),
            Entry(new string('e', 32), "https://cdn.test/x.torrent", sha, "other.txt"),
            Entry(new string('f', 32), "https://cdn.test/u.torrent", sha, "../other.txt"),
            Entry(new string('d', 31), "https://cdn.test/s.torrent", "short", "other.txt")) + "}}";

        var catalog = PeerCatalog.Filter(json, manifest, Path.GetTempPath());

        // The uppercase key is expected back in lowercase, and the path keeps its backslash as
        // written.
        Assert.Equal([md5], catalog.Keys);
        Assert.Equal(@"Levels\a.txt", catalog[md5].GameRelativePath);
    }
}
