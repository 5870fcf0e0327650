/*
 * Checks that user settings round-trip through launcher_settings.json beside the test binaries and
 * fall back to defaults when that file is unreadable. Also checks how the sharing reminder policy
 * counts launches and showings.
 */
using System.IO;
using BF2ModLauncher.Services;

namespace BF2ModLauncher.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoadAndFallBackToDefaults()
    {
        // This is the real settings path, so the finally block deletes the file whatever the
        // outcome.
        string file = Path.Combine(AppContext.BaseDirectory, "launcher_settings.json");
        try
        {
            var saved = new UserSettings { Language = "en", DarkMode = false, SelectedServerIndex = 1, P2pEnabled = true, CustomArgs = "+szx 800", AntiCheatConsent = false, RemindersShown = 2 };
            saved.Save();
            var loaded = UserSettings.Load();
            Assert.Equal(("en", false, 1, true, "+szx 800", (bool?)false, 2),
                (loaded.Language, loaded.DarkMode, loaded.SelectedServerIndex, loaded.P2pEnabled, loaded.CustomArgs, loaded.AntiCheatConsent, loaded.RemindersShown));

            // Broken JSON must yield the default values instead of an exception.
            File.WriteAllText(file, "{ not json");
            var defaults = UserSettings.Load();
            Assert.Equal(("ru", true, false, (bool?)null, ""), (defaults.Language, defaults.DarkMode, defaults.P2pEnabled, defaults.AntiCheatConsent, defaults.WebPanelUrl));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void SharingReminderShowsFromTheThirdLaunchAtMostThreeTimes()
    {
        var policy = new SharingReminderPolicy();
        var settings = new UserSettings();
        var shownAtLaunch = new List<int>();
        // Twelve launches on fresh settings should show the reminder at launches 3, 6 and 9 only,
        // then stop after the third showing.
        for (int launch = 1; launch <= 12; launch++)
        {
            policy.RegisterLaunch(settings);
            if (policy.ShouldShow(settings)) { shownAtLaunch.Add(launch); policy.MarkShown(settings); }
        }
        Assert.Equal([3, 6, 9], shownAtLaunch);

        settings = new UserSettings { P2pEnabled = true, LaunchesSinceReminder = 5 };
        Assert.False(policy.ShouldShow(settings));
        settings.RemindersShown = 3;
        // The reset must zero both counters, and turning sharing off afterwards must leave them at
        // zero.
        policy.ResetAfterEnable(settings);
        settings.P2pEnabled = false;
        Assert.Equal((0, 0), (settings.LaunchesSinceReminder, settings.RemindersShown));
    }
}
