/*
 * Runs the mod update service against an in-memory mirror. A stub handler serves each path from a
 * dictionary and answers 404 for anything else, and every log message is kept. Tests publish files
 * with a manifest, then check which files are due, what lands in the mod folder, what is logged
 * and which local manifest is recorded.
 */
using System.IO;
using System.Net;
using System.Text;
using BF2ModLauncher.Models;
using BF2ModLauncher.Services;

namespace BF2ModLauncher.Tests;

public class UpdateServiceTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly Dictionary<string, (HttpStatusCode Status, string Body)> mirror = new();
    private readonly List<string> log = new();
    private readonly UpdateService service;
    private readonly string modPath;

    public UpdateServiceTests()
    {
        // The servers file in the temp folder gives AppConfig one mirror, whose /rw base path
        // prefixes every published file.
        folder.Write("launcher_servers.json", Encoding.UTF8.GetBytes("""[{"Name":"Test","BaseUrl":"http://mirror.test/rw"}]"""));
        var config = new AppConfig(folder.Path);
        modPath = config.ModPath;
        var http = new HttpClient(new StubHandler(request =>
            mirror.TryGetValue(request.RequestUri!.AbsolutePath, out var file) ? StubHandler.Reply(file.Status, file.Body) : StubHandler.Reply(HttpStatusCode.NotFound, "")));
        service = new UpdateService(http, config, (message, _) => log.Add(message));
    }

    public void Dispose() => folder.Dispose();

    /// <summary>Publishes the files on the mirror; the manifest lists each with the MD5 of its listed text.</summary>
    private Manifest Publish(params (string Key, string Listed, HttpStatusCode Status, string Served)[] files)
    {
        var manifest = new Manifest { Version = "3.1" };
        foreach (var file in files)
        {
            // The manifest holds the size and uppercase MD5 of Listed while the mirror serves
            // Served, so a mismatch makes a tampered file. Backslash keys are served under forward
            // slashes.
            manifest.Files[file.Key] = new ModFileInfo { Size = Encoding.UTF8.GetByteCount(file.Listed), Md5 = TestData.Md5(Encoding.UTF8.GetBytes(file.Listed)).ToUpperInvariant() };
            mirror["/rw/" + file.Key.Replace('\\', '/')] = (file.Status, file.Served);
        }
        mirror["/rw/manifest.json"] = (HttpStatusCode.OK, System.Text.Json.JsonSerializer.Serialize(manifest));
        return manifest;
    }

    private Task<(bool ok, int done, int total)> Download(List<string> files, Manifest remote) =>
        service.DownloadFiles(files, remote, new SyncProgress<DownloadProgress>(_ => { }), () => false);

    [Fact]
    public async Task InstallsVerifiesAndRecordsEveryFileThenFindsNothingMore()
    {
        Publish(("Levels\\rw_desert\\info.txt", "desert", HttpStatusCode.OK, "desert"), ("mod.desc", "rw3", HttpStatusCode.OK, "rw3"));
        var remote = await service.GetRemoteManifest();
        Assert.Null(await service.LoadLocalManifest());
        // Against an empty local manifest, both published files are due.
        var files = service.GetFilesToUpdate(new Manifest(), remote!);
        var reports = new List<DownloadProgress>();

        var result = await service.DownloadFiles(files, remote!, new SyncProgress<DownloadProgress>(reports.Add), () => false);

        Assert.Equal((true, 2, 2), result);
        Assert.Equal("desert", File.ReadAllText(Path.Combine(modPath, "Levels", "rw_desert", "info.txt")));
        // FileIndex counts from 1, so the last of two files reports index 2 at 100 percent.
        Assert.Contains(reports, p => p.FileName == "mod.desc" && p.Percent == 100 && p.FileIndex == 2 && p.TotalFiles == 2);
        var local = await service.LoadLocalManifest();
        Assert.Equal("3.1", local!.Version);
        Assert.Empty(service.GetFilesToUpdate(local, remote!));

        File.WriteAllText(Path.Combine(modPath, "mod.desc"), "edited");
        // After a hand edit the file is due again with both manifests unchanged, so the check must
        // read the file on disk, not only the recorded manifest.
        Assert.Equal(["mod.desc"], service.GetFilesToUpdate(local, remote!));
    }

    [Fact]
    public async Task FailedFilesAreLoggedAndLeftOutWhileTheRestGoOn()
    {
        var remote = Publish(
            ("good.txt", "good", HttpStatusCode.OK, "good"),
            ("tampered.txt", "original", HttpStatusCode.OK, "tampered"),
            ("gone.txt", "gone", HttpStatusCode.NotFound, ""),
            ("../escape.txt", "escape", HttpStatusCode.OK, "escape"));

        var result = await Download(service.GetFilesToUpdate(new Manifest(), remote), remote);

        // Of four files only good.txt succeeds. tampered.txt fails its MD5, gone.txt gets 404, and
        // ../escape.txt points outside the mod folder. Each failure adds one ❌ log line.
        Assert.Equal((false, 1, 4), result);
        Assert.Equal(["good.txt"], Directory.GetFiles(modPath).Select(Path.GetFileName).Where(n => n != "launcher_manifest.json"));
        Assert.False(File.Exists(Path.Combine(folder.Path, "mods", "escape.txt")));
        Assert.Equal(3, log.Count(line => line.StartsWith("❌", StringComparison.Ordinal)));
        var local = await service.LoadLocalManifest();
        // A partial run records only the files that passed and keeps version 0.0 instead of the
        // remote's 3.1.
        Assert.Equal("0.0", local!.Version);
        Assert.Equal(["good.txt"], local.Files.Keys);
    }

    [Fact]
    public async Task UnreadableManifestsGiveNull()
    {
        mirror["/rw/manifest.json"] = (HttpStatusCode.OK, "{ broken");
        Assert.Null(await service.GetRemoteManifest());
        mirror["/rw/manifest.json"] = (HttpStatusCode.InternalServerError, "");
        Assert.Null(await service.GetRemoteManifest());
        // Each failed manifest fetch must log exactly one line.
        Assert.Equal(2, log.Count);

        Directory.CreateDirectory(modPath);
        File.WriteAllText(Path.Combine(modPath, "launcher_manifest.json"), "{ broken");
        Assert.Null(await service.LoadLocalManifest());
        // A request that is already cancelled must surface as OperationCanceledException or a
        // subtype, not as a null manifest.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.GetRemoteManifest(new CancellationToken(true)));
    }
}
