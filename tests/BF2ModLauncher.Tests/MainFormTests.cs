using System.Reflection;
using BF2ModLauncher.UI;

namespace BF2ModLauncher.Tests;

public class MainFormTests
{
    [Fact]
    public void ClosingTheWindowHidesItToTheTray()
    {
        using var form = new MainForm(previewOnly: true);
        var loads = 0;
        form.Load += (_, _) => loads++;
        form.Show();
        var window = form.Handle;
        form.Close();
        // A close that went on to shut down would finish within this time.
        Settle();
        Assert.False(form.IsDisposed);
        Assert.False(form.Visible);
        // A recreated window is mapped again, and its Load would rerun the launcher's start.
        Assert.Equal(window, form.Handle);
        var tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        tray.ContextMenuStrip.Items[0].PerformClick();
        Settle();
        Assert.True(form.Visible);
        Assert.Equal(1, loads);
    }

    private static void Settle()
    {
        for (var until = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < until;) Application.DoEvents();
    }
}
