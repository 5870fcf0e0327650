/*
 * Checks a configured update folder for a newer launcher version and, when asked, replaces the
 * running executable with a downloaded copy. CheckForUpdate reads a version text file and compares
 * it with Application.ProductVersion. DownloadAndInstall streams the new executable to the temp
 * folder while reporting progress. CreateUpdateScript then writes and starts a batch file, and the
 * launcher exits so the script can overwrite it. Both public methods catch their own errors and
 * report outcomes through the log callback, so callers learn of failure only from the log and the
 * returned values.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;

namespace BF2ModLauncher.Services;

public class LauncherUpdateService
{
    private readonly HttpClient _httpClient;
    private readonly Action<string, bool> _log;
    private readonly UpdateService _updateService;
    private static readonly string UpdateFolder = UserSettings.Load().LauncherUpdateUrl?.TrimEnd('/') ?? "";
    private static readonly string VersionUrl = UpdateFolder + "/versionrw3.txt";
    private static readonly string DownloadUrl = UpdateFolder + "/rw3.exe";

    public LauncherUpdateService(HttpClient httpClient, UpdateService updateService, Action<string, bool> logAction)
    {
        _httpClient = httpClient;
        _updateService = updateService;
        _log = logAction;
    }

    /// <summary>
    /// hasUpdate is true only when the remote version is newer. newVersion is empty when the remote
    /// file could not be read or was rejected, and on an exception or cancellation both version
    /// strings come back empty.
    /// </summary>
    public async Task<(bool hasUpdate, string currentVersion, string newVersion)> CheckForUpdate(
        CancellationToken ct = default)
    {
        try
        {
            _log("🔍 Checking for launcher updates...", false);

            string currentVersion = Application.ProductVersion;

            if (!_updateService.IsValidUrl(VersionUrl))
            {
                _log("❌ Invalid launcher version URL", false);
                return (false, currentVersion, "");
            }

            using var response = await _httpClient.GetAsync(VersionUrl, ct);

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    _log("ℹ Launcher version file not found on server", false);
                else
                    _log($"⚠ Server returned {(int)response.StatusCode}", false);

                return (false, currentVersion, "");
            }

            // Trimmed so surrounding whitespace or a trailing newline in the file does not reach
            // the comparison.
            string remoteVersion = (await response.Content.ReadAsStringAsync(ct)).Trim();

            // Anything longer than 50 characters is not treated as a version, which keeps an
            // unexpected large body from being compared or logged.
            if (string.IsNullOrEmpty(remoteVersion) || remoteVersion.Length > 50)
            {
                _log("❌ Invalid version format", false);
                return (false, currentVersion, "");
            }

            _log("📊 Current: " + currentVersion + ", Remote: " + remoteVersion, false);

            if (VersionComparison.IsNewer(remoteVersion, currentVersion))
            {
                _log("🆕 Launcher update available!", false);
                return (true, currentVersion, remoteVersion);
            }

            _log("✅ Launcher is up to date", false);
            return (false, currentVersion, remoteVersion);
        }
        catch (OperationCanceledException)
        {
            _log("Update check cancelled.", false);
        }
        catch (Exception ex)
        {
            _log("❌ Error checking launcher updates: " + ex.Message, false);
        }

        return (false, "", "");
    }

    public async Task DownloadAndInstall(string newVersion, IProgress<DownloadProgress> progress,
        CancellationToken ct = default)
    {
        try
        {
            _log("📥 Downloading launcher update...", false);

            // Only ASCII letters, digits, '.', '-' and '_' survive, so the version cannot add path
            // separators to the temp file name; for example "2.1.0 beta/x" becomes "2.1.0betax"
            // and the file is rw3_update_2.1.0betax.exe.
            string safeVersion = new string((newVersion ?? "")
                .Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_').ToArray());
            string tempPath = Path.Combine(Path.GetTempPath(), "rw3_update_" + safeVersion + ".exe");

            if (!_updateService.IsValidUrl(DownloadUrl))
            {
                _log("❌ Invalid download URL", false);
                return;
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in chunks instead of being buffered in memory first.
            using var downloadResponse = await _httpClient.GetAsync(
                DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            downloadResponse.EnsureSuccessStatusCode();

            // A missing Content-Length becomes 0, which skips the size limit below and suppresses
            // progress reports, but the download still runs.
            long totalSize = downloadResponse.Content.Headers.ContentLength ?? 0L;

            // Rejects bodies announced as larger than 2 GiB before anything is written.
            if (totalSize > 2147483648L)
            {
                _log("❌ Update file too large", false);
                return;
            }

            var stopwatch = Stopwatch.StartNew();

            using (var fileStream = File.Create(tempPath))
            using (var downloadStream = await downloadResponse.Content.ReadAsStreamAsync(ct))
            {
                byte[] buffer = new byte[65536];
                long downloaded = 0L;

                for (int read; (read = await downloadStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0;)
                {
                    await fileStream.WriteAsync(buffer, 0, read, ct);
                    downloaded += read;

                    if (totalSize > 0L)
                    {
                        // Example: 32768 of 131072 bytes gives 25; the Math.Min below caps it at
                        // 100 if the server sends more than it announced.
                        int percent = (int)((float)downloaded / totalSize * 100f);
                        double elapsedSec = stopwatch.Elapsed.TotalSeconds;
                        // Average speed since the start; for example, 2048 KB after 2 seconds
                        // gives 1024 KB/s. The elapsed check avoids dividing by zero on the first
                        // chunk.
                        int speedKBps = elapsedSec > 0 ? (int)(downloaded / 1024.0 / elapsedSec) : 0;
                        progress.Report(new DownloadProgress
                        {
                            Percent = Math.Min(100, percent),
                            SpeedKBps = speedKBps,
                            DownloadedBytes = downloaded,
                            TotalBytes = totalSize,
                            FileName = "rw3.exe"
                        });
                    }
                }
            }

            var fileInfo = new FileInfo(tempPath);

            // Files under 1 KiB are deleted and treated as a failed download, so no script is
            // created and the launcher keeps running.
            if (fileInfo.Length == 0L || fileInfo.Length < 1024L)
            {
                _log("❌ Downloaded file is corrupted", false);
                File.Delete(tempPath);
                return;
            }

            _log($"✅ Update verified: {fileInfo.Length / 1024.0 / 1024.0:F1} MB", false);
            // The script must be written and started before Application.Exit, because it waits a
            // fixed 3 seconds for this process to end before copying over the executable.
            await CreateUpdateScript(tempPath);
            Application.Exit();
        }
        catch (OperationCanceledException)
        {
            _log("Update download cancelled.", false);
        }
        catch (Exception ex)
        {
            _log("❌ Error downloading update: " + ex.Message, false);
        }
    }

    private async Task CreateUpdateScript(string tempPath)
    {
        // A fixed name in the temp folder, so each run overwrites the previous script.
        string batchPath = Path.Combine(Path.GetTempPath(), "update_launcher.bat");
        string currentExePath = Application.ExecutablePath;

        // cmd reads a batch file in the console code page, so the file has no byte-order mark and
        // switches to UTF-8 before the first line that can hold a non-ASCII path.
        string script = $"@echo off\r\n" +
                        $"chcp 65001 > nul\r\n" +
                        $"echo ========================================\r\n" +
                        $"echo    RW3 Launcher - Update\r\n" +
                        $"echo ========================================\r\n" +
                        $"echo.\r\n" +
                        $"echo Waiting for process to exit...\r\n" +
                        $"timeout /t 3 /nobreak > nul\r\n" +
                        $"echo Copying new file...\r\n" +
                        $"copy /Y \"{tempPath}\" \"{currentExePath}\"\r\n" +
                        $"if %ERRORLEVEL% NEQ 0 (\r\n" +
                        $"    echo Copy failed!\r\n" +
                        $"    pause\r\n" +
                        $"    exit /b 1\r\n" +
                        $")\r\n" +
                        $"echo Cleaning up...\r\n" +
                        $"del \"{tempPath}\"\r\n" +
                        $"del \"%~f0\"\r\n" +
                        $"echo.\r\n" +
                        $"echo ========================================\r\n" +
                        $"echo    Update complete!\r\n" +
                        $"echo ========================================\r\n" +
                        $"echo.\r\n" +
                        $"echo Starting updated launcher...\r\n" +
                        $"start \"\" \"{currentExePath}\"\r\n";

        await File.WriteAllTextAsync(batchPath, script, new System.Text.UTF8Encoding(false));

        // UseShellExecute runs the .bat through Windows with a visible console, so a failed copy
        // pauses where the user can see it. On success the script deletes the temp executable and
        // itself, then restarts the launcher from its original path.
        Process.Start(new ProcessStartInfo
        {
            FileName = batchPath,
            UseShellExecute = true,
            CreateNoWindow = false
        });
    }
}
