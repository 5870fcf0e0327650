using System.IO;

namespace BF2ModLauncher.Services;

/// <summary>
/// Checks the installed mod files against the local manifest and reports the missing and modified
/// ones to the web panel. Runs only with the user's consent.
/// </summary>
internal sealed class AntiCheatService
{
    public async Task RunAsync(string basePath, bool consent)
    {
        if (!consent) return;
        var config = new AppConfig(basePath);
        // Only the local manifest is read, so the update service needs no HTTP client here.
        var manifest = await new UpdateService(null!, config, (_, _) => { }).LoadLocalManifest();
        var files = manifest?.Files ?? [];
        var missing = new List<string>();
        var modified = new List<string>();
        foreach (var file in files)
        {
            string path;
            try { path = ModPaths.LocalPath(config.ModPath, file.Key); }
            catch (InvalidDataException) { modified.Add(file.Key); continue; }
            if (!File.Exists(path)) missing.Add(file.Key);
            else if (!await PeerDownloadService.MatchesAsync(path, file.Value.Size, file.Value.Md5)) modified.Add(file.Key);
        }
        await WebPanelIntegration.ReportAsync(new { type = "anticheat", version = manifest?.Version, checkedFiles = files.Count, missing, modified });
    }
}
