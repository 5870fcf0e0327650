using BF2ModLauncher.UI;

namespace BF2ModLauncher.Tests;

public class MainFormTests
{
    [Fact]
    public void ClosingTheWindowHidesItToTheTray()
    {
        using var form = new MainForm(previewOnly: true);
        form.Show();
        form.Close();
        // A close that went on to shut down would finish within this time.
        for (var until = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < until;) Application.DoEvents();
        Assert.False(form.IsDisposed);
        Assert.False(form.Visible);
    }
}
