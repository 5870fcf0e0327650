using System.IO;
using System.Text.Json;

namespace BF2ModLauncher.Services;

/// <summary>A download mirror; Speed is the KB/s its manifest came at in the last server check.</summary>
public class MirrorServer
{
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string ManifestUrl => BaseUrl.TrimEnd('/') + "/manifest.json";
    public bool IsAvailable { get; set; }
    public int Speed { get; set; }

    public string GetSpeedText() => IsAvailable ? new DownloadProgress { SpeedKBps = Speed }.GetSpeedText() : "—";
}

/// <summary>
/// Where the mod lives and where it comes from: the mirrors are read from launcher_servers.json
/// beside the program; a missing or unreadable file gives the default mirror.
/// </summary>
public class AppConfig
{
    public string ModPath { get; }
    public List<MirrorServer> Servers { get; }
    public int SelectedServerIndex { get; set; }

    public AppConfig(string basePath)
    {
        // The game is started with +modPath mods/bf2rw, relative to its own folder.
        ModPath = Path.Combine(basePath, "mods", "bf2rw");
        try
        {
            Servers = JsonSerializer.Deserialize<List<MirrorServer>>(
                File.ReadAllText(Path.Combine(basePath, "launcher_servers.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception) { }
        if (Servers is null || Servers.Count == 0)
            Servers = [new MirrorServer { Name = "RW3 Main", BaseUrl = "https://downloads.modhost.example/mirror/" }];
    }
}
