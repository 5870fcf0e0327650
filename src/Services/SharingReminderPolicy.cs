namespace BF2ModLauncher.Services;

/// <summary>
/// When to remind the user to turn sharing on: while it is off, from the third launch since the
/// last showing, at most three times in all. The counts live in UserSettings; the caller saves.
/// </summary>
internal sealed class SharingReminderPolicy
{
    private const int LaunchesBetweenReminders = 3;
    private const int MaximumReminders = 3;

    public void RegisterLaunch(UserSettings settings) => settings.LaunchesSinceReminder++;

    public bool ShouldShow(UserSettings settings) =>
        !settings.P2pEnabled
        && settings.LaunchesSinceReminder >= LaunchesBetweenReminders
        && settings.RemindersShown < MaximumReminders;

    public void MarkShown(UserSettings settings)
    {
        settings.RemindersShown++;
        settings.LaunchesSinceReminder = 0;
    }

    public void ResetAfterEnable(UserSettings settings)
    {
        settings.RemindersShown = 0;
        settings.LaunchesSinceReminder = 0;
    }
}
