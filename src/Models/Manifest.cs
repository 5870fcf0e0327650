namespace BF2ModLauncher.Models;

/// <summary>Size and MD5 of one mod file, as listed in a manifest.</summary>
public class ModFileInfo
{
    public long Size { get; set; }
    public string Md5 { get; set; } = "";
}

/// <summary>
/// A mod release: its version and every file keyed by its path relative to the mod folder
/// (either slash). Keys are compared case-insensitively.
/// </summary>
public class Manifest
{
    public string Version { get; set; } = "";
    public Dictionary<string, ModFileInfo> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A manifest without a version shows "?" instead of an empty text.</summary>
    public string GetVersion() => string.IsNullOrWhiteSpace(Version) ? "?" : Version;
}
