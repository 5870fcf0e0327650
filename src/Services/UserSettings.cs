using System.IO;
using System.Text.Json;

namespace BF2ModLauncher.Services;

/// <summary>
/// The user's choices, kept in launcher_settings.json in the program folder. A missing or
/// unreadable file gives the defaults.
/// </summary>
internal sealed class UserSettings
{
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "launcher_settings.json");

    public string Language { get; set; } = "ru";
    public bool DarkMode { get; set; } = true;
    public int SelectedServerIndex { get; set; }
    public bool P2pEnabled { get; set; }
    public string P2pCatalogUrl { get; set; } = "";
    public string CustomArgs { get; set; } = "";
    /// <summary>Null until the user answers; only false turns the anti-cheat check off.</summary>
    public bool? AntiCheatConsent { get; set; }
    /// <summary>Blank keeps web panel reporting off.</summary>
    public string WebPanelUrl { get; set; } = "";
    /// <summary>The folder that holds the launcher's version file and its new exe.</summary>
    public string LauncherUpdateUrl { get; set; } = "http://203.0.113.20/melriria/launcher/";
    /// <summary>Launches since the sharing reminder was last shown; see SharingReminderPolicy.</summary>
    public int LaunchesSinceReminder { get; set; }
    /// <summary>How often the sharing reminder has been shown in all.</summary>
    public int RemindersShown { get; set; }

    public static UserSettings Load()
    {
        try { return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings(); }
        catch (Exception) { return new UserSettings(); }
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
