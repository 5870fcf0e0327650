/*
 * Runs the main form once per user session: a named local mutex stops second copies, and any
 * exception escaping the message loop is shown in a dialog with its full details.
 */
using System.Runtime.Versioning;

namespace BF2ModLauncher;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // Relative paths then resolve against the executable's folder, whatever folder the
        // launcher was started from.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // The using declaration keeps the mutex held until Main returns, so a second launch keeps
        // being refused while the form runs.
        using var mutex = new Mutex(true, "Local\\RW3Launcher", out bool created);
        if (!created)
        {
            MessageBox.Show("RW3 Launcher is already running. Open it from the system tray.");
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            Application.Run(new UI.MainForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Critical error: {ex.Message}\n\nFull error details:\n{ex}",
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
