/*
 * Hosts the launcher window. On load it times each download server, picks the fastest, and
 * compares the mod manifest with local files to offer a download of the differences; after a delay
 * it starts a background task and may offer a launcher update. Peer sharing runs beside HTTP
 * downloads: it loads a catalog, enables or disables a shared service, and drives a tray icon and
 * a one-second status timer, with every configuration run and the shutdown serialized through one
 * semaphore. A 20-second timer polls game servers into cards. The busy flags checkingUpdates,
 * isDownloading and updatingLauncher are shared state read by the status bar, the reminder popup
 * and the close logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BF2ModLauncher.Models;
using BF2ModLauncher.Services;

namespace BF2ModLauncher.UI
{
    /// <summary>
    /// The main view (header, body, transfer strip, action bar, footer) is rebuilt whole on a
    /// language or theme change. The options, log and peer panels are built once and only
    /// re-hosted, so the fields for main-view controls point at new objects after each rebuild.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Taken from the process working directory at construction. The game executable and
        /// launcher.log are resolved against it, so starting from another folder makes LaunchGame
        /// report the executable missing.
        /// </summary>
        private readonly string basePath;
        private readonly AppConfig config;
        private readonly HttpClient httpClient;
        private readonly UpdateService updateService;
        private readonly LauncherUpdateService launcherUpdateService;
        private readonly UserSettings settings;

        private Manifest localManifest;
        /// <summary>
        /// Kept after a check and reused by ConfigurePeersAsync and by the version label when the
        /// main view is rebuilt.
        /// </summary>
        private Manifest remoteManifest;
        /// <summary>
        /// True only while CheckUpdates runs a file download. It drives the busy status, the pause
        /// button and the close confirmation, and it blocks a second check.
        /// </summary>
        private bool isDownloading;
        /// <summary>
        /// The running download reads this through a delegate, so toggling it takes effect without
        /// restarting the transfer.
        /// </summary>
        private bool isPaused;
        /// <summary>
        /// Set at the start of teardown, before Control.IsDisposed turns true. It makes LogMessage
        /// return early and lets the client and token be released only once across OnFormClosing
        /// and Dispose.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Exists only for the span of one download check. The finally in CheckUpdates disposes it
        /// and sets it to null, which is why every other use goes through a null-conditional call.
        /// </summary>
        private CancellationTokenSource downloadCts;

        private Label versionLabel;
        private Button checkButton;
        private ProgressBar progressBar;
        private Label progressInfoLabel;
        private Button pauseResumeButton;
        private RichTextBox logTextBox;
        private Button telegramButton;
        private Button discordButton;
        private Button playButton;
        private Button languageButton;
        private ComboBox serverComboBox;
        private Panel logPanel;
        private Button openLogButton;
        private Button themeToggleButton;
        /// <summary>
        /// When true the form is built for display only: no Load handler, no visible tray icon, no
        /// timers and no reminder, and the update and sharing handlers return before any network
        /// work.
        /// </summary>
        private readonly bool previewOnly;

        public MainForm() : this(false)
        {
        }

        /// <summary>
        /// Order matters here. The theme is set before any control is created because controls read
        /// ThemeColors when they are built, and the language strings load before the builders call
        /// GetResource. BuildOptionsControls runs before InitializePeerUi and
        /// UpdateServerSelectorUI because it creates the serverComboBox and peerPanelHost they use.
        /// </summary>
        internal MainForm(bool previewOnly)
        {
            this.previewOnly = previewOnly;
            basePath = Directory.GetCurrentDirectory();
            config = new AppConfig(basePath);
            settings = UserSettings.Load();
            ThemeColors.SetDark(settings.DarkMode);

            httpClient = new HttpClient();
            ConfigureHttpClient();
            // Both services share this one client and get LogMessage as their callback, which may
            // be invoked off the UI thread; LogMessage marshals itself back.
            updateService = new UpdateService(httpClient, config, LogMessage);
            launcherUpdateService = new LauncherUpdateService(httpClient, updateService, LogMessage);

            LoadLanguageResources(settings.Language);
            BuildOptionsControls();
            BuildUI();
            InitializePeerUi();
            InitializeSharingReminder();
            RefreshTacticalStatus();

            // Math.Clamp keeps a stale saved index in range: with three servers a saved 5 becomes
            // 2. The availability check on Load may then replace it with the fastest server.
            config.SelectedServerIndex = Math.Clamp(settings.SelectedServerIndex, 0, config.Servers.Count - 1);
            UpdateServerSelectorUI();

            // Network work and monitoring start on Load, after the window handle exists, which the
            // BeginInvoke in LogMessage and the Invoke in UpdateServerSelectorUI need when called
            // from other threads.
            if (!previewOnly)
                Load += async (s, e) => { StartGameMonitoring(); await InitializeAsync(); };
        }

        /// <summary>
        /// Default headers are added once because the client lives as long as the form. The
        /// 30-second timeout applies to every request sent through it, including those made by both
        /// services.
        /// </summary>
        private void ConfigureHttpClient()
        {
            httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RW3Launcher", "1.2"));
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            httpClient.DefaultRequestHeaders.Connection.Add("keep-alive");
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            // SecurityProtocol is a process-wide setting, so it affects every connection made
            // through ServicePointManager in this process, not just this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Measures the servers, refreshes the selector, then starts the launch checks without
        /// awaiting them, so errors raised inside those checks are not caught by this try.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                LogMessage("Starting initialization...");
                await CheckServersAvailability();
                UpdateServerSelectorUI();
                CheckUpdatesOnLaunch();
            }
            catch (Exception ex) { LogMessage("Error: " + ex.Message); }
        }

        /// <summary>
        /// Servers are probed one after another. A failure marks only that server unavailable with
        /// speed 0, so one bad host does not stop the rest.
        /// </summary>
        private async Task CheckServersAvailability()
        {
            LogMessage("🔍 Checking servers...");
            foreach (var server in config.Servers)
            {
                try
                {
                    if (!updateService.IsValidUrl(server.BaseUrl)) { server.IsAvailable = false; server.Speed = 0; continue; }
                    // The stopwatch covers header receipt and the full manifest body read, so
                    // Speed reflects a real transfer and not latency alone.
                    var sw = Stopwatch.StartNew();
                    using var response = await httpClient.GetAsync(server.ManifestUrl, HttpCompletionOption.ResponseHeadersRead);
                    if (response.IsSuccessStatusCode)
                    {
                        var data = await response.Content.ReadAsByteArrayAsync();
                        sw.Stop();
                        // Speed is in KB per second: a 51,200-byte manifest read in 0.5 s gives 50
                        // KB / 0.5 = 100. A zero elapsed time yields int.MaxValue instead of
                        // dividing by zero, which ranks that server first.
                        server.Speed = sw.Elapsed.TotalSeconds > 0 ? (int)((data.Length / 1024.0) / sw.Elapsed.TotalSeconds) : int.MaxValue;
                        server.IsAvailable = true;
                        LogMessage($"✅ {server.Name}: {server.GetSpeedText()}");
                    }
                    else { server.IsAvailable = false; server.Speed = 0; }
                }
                catch { server.IsAvailable = false; server.Speed = 0; }
            }
            // LINQ ordering is stable, so among servers of equal speed the one listed first wins.
            // When none is available, the earlier selection is kept.
            var fastest = config.Servers.Where(s => s.IsAvailable).OrderByDescending(s => s.Speed).FirstOrDefault();
            if (fastest != null)
            {
                config.SelectedServerIndex = config.Servers.IndexOf(fastest);
                LogMessage($"🎯 Auto: {fastest.Name} ({fastest.GetSpeedText()})");
            }
            // Setting SelectedIndex inside the refresh raises SelectedIndexChanged, and that
            // handler saves the auto-chosen index to settings.
            UpdateServerSelectorUI();
        }

        /// <summary>
        /// Callable from any thread; off the UI thread it re-enters itself through Invoke.
        /// Items.Clear raises SelectedIndexChanged with -1, which the handler ignores, and the
        /// stored index is applied only when it falls inside the new item range.
        /// </summary>
        private void UpdateServerSelectorUI()
        {
            if (serverComboBox == null) return;
            if (serverComboBox.InvokeRequired) { serverComboBox.Invoke(new Action(UpdateServerSelectorUI)); return; }
            serverComboBox.Items.Clear();
            foreach (var s in config.Servers) serverComboBox.Items.Add(s.Name + " — " + s.GetSpeedText());
            if (config.SelectedServerIndex >= 0 && config.SelectedServerIndex < serverComboBox.Items.Count)
                serverComboBox.SelectedIndex = config.SelectedServerIndex;
        }

        private bool checkingUpdates;
        private bool updatingLauncher;

        /// <summary>
        /// Both flags guard re-entry, so a second click, or the launch check while a download runs,
        /// returns at once. The finally resets every flag and releases the token whether the
        /// manifest is missing, the user declines or the download throws.
        /// </summary>
        private async Task CheckUpdates()
        {
            if (checkingUpdates || isDownloading) return;
            checkingUpdates = true;
            checkButton.Enabled = false;
            RefreshTacticalStatus();
            try
            {
                LogMessage("Checking for updates...");
                progressBar.Value = 0;
                progressInfoLabel.Text = "";

                remoteManifest = await updateService.GetRemoteManifest();
                // Returning here still runs the finally, which restores the button and the status.
                if (remoteManifest == null) return;
                // Peer sharing is reconfigured before local files are compared.
                // ConfigurePeersAsync reuses the remoteManifest just fetched instead of requesting
                // it again.
                await ConfigurePeersAsync();
                // With no local manifest, an empty one versioned 0.0 stands in, so the comparison
                // runs against no known files.
                localManifest = await updateService.LoadLocalManifest() ?? new Manifest { Files = new Dictionary<string, ModFileInfo>(), Version = "0.0" };

                var filesToUpdate = updateService.GetFilesToUpdate(localManifest, remoteManifest);
                if (filesToUpdate.Count > 0)
                {
                    // Names missing from the remote list add 0. Example: files of 3,145,728 and
                    // 2,097,152 bytes total 5,242,880 bytes, shown as 5.0 MB.
                    long totalSize = filesToUpdate.Sum(f => remoteManifest.Files.ContainsKey(f) ? remoteManifest.Files[f].Size : 0);
                    versionLabel.Text = $"⬆ v{remoteManifest.GetVersion()} available";
                    versionLabel.ForeColor = ThemeColors.AccentGreen;
                    DialogResult result = MessageBox.Show(
                        $"Found {filesToUpdate.Count} files to update.\nTotal: {totalSize / (1024.0 * 1024.0):F1} MB\n\nUpdate now?",
                        "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        downloadCts = new CancellationTokenSource();
                        isDownloading = true;
                        RefreshTacticalStatus();
                        pauseResumeButton.Enabled = true;
                        // Progress<T> captures the UI synchronization context when it is created
                        // here, so this callback runs on the UI thread and can set the controls
                        // directly.
                        var progress = new Progress<DownloadProgress>(p =>
                        {
                            progressBar.Value = p.Percent;
                            progressInfoLabel.Text = $"{p.FileName}  ·  {p.GetSpeedText()}  ·  {p.GetRemainingText()}  ·  {p.FileIndex}/{p.TotalFiles}";
                        });
                        // The pause state is passed as a delegate so the download reads its
                        // current value, and the token lets OnFormClosing cancel the transfer. The
                        // returned counts are shown in the result box, with a warning icon when ok
                        // is false.
                        var (ok, done, total) = await updateService.DownloadFiles(filesToUpdate, remoteManifest, progress, () => isPaused, downloadCts.Token);
                        MessageBox.Show($"{(ok ? "Done" : "Incomplete")}: {done}/{total} files.", "RW",
                            MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        isDownloading = false;
                        pauseResumeButton.Enabled = false;
                        progressInfoLabel.Text = "";
                        versionLabel.ForeColor = ThemeColors.TextPrimary;
                    }
                }
                else
                {
                    versionLabel.Text = $"v{remoteManifest.GetVersion()} ✓";
                    versionLabel.ForeColor = ThemeColors.TextPrimary;
                    MessageBox.Show("Latest version installed!", "✅", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException) { LogMessage("Cancelled."); }
            catch (Exception ex) { LogMessage("Error: " + ex.Message); MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { checkingUpdates = false; checkButton.Enabled = true; isDownloading = false; RefreshTacticalStatus(); if (!IsDisposed) pauseResumeButton.Enabled = false; downloadCts?.Dispose(); downloadCts = null; }
        }

        /// <summary>
        /// When started with --tray the window stays hidden, so only peer sharing is configured and
        /// no dialog appears; otherwise the full check runs. After a 10-second delay, a background
        /// task runs when AntiCheatConsent is true or unset. The launcher update prompt appears
        /// only while the window is visible.
        /// </summary>
        private async void CheckUpdatesOnLaunch()
        {
            if (StartHidden) await ConfigurePeersAsync();
            else await CheckUpdates();
            await Task.Delay(10000);
            if (settings.AntiCheatConsent != false)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await WebPanelIntegration.ConfigureAsync(settings.WebPanelUrl);
                        var antiCheat = new AntiCheatService();
                        await antiCheat.RunAsync(basePath, settings.AntiCheatConsent != false);
                    }
                    catch (Exception ex) { LogMessage($"🛡 AntiCheat error: {ex.Message}"); }
                });
            if (Visible) await CheckLauncherUpdates();
        }

        /// <summary>
        /// updatingLauncher is set around the install so the status shows busy, PLAY is disabled
        /// and the reminder stays away. The finally clears it even if the install throws.
        /// </summary>
        private async Task CheckLauncherUpdates()
        {
            var (has, curr, next) = await launcherUpdateService.CheckForUpdate();
            if (has)
            {
                DialogResult dr = MessageBox.Show(
                    $"New launcher: {curr} → {next}\n\nUpdate?",
                    "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (dr == DialogResult.Yes)
                {
                    // Created on the UI thread, so progress reports arrive there.
                    var progress = new Progress<DownloadProgress>(p => { progressBar.Value = p.Percent; progressInfoLabel.Text = $"Launcher  ·  " + p.GetSpeedText(); });
                    updatingLauncher = true;
                    RefreshTacticalStatus();
                    try { await launcherUpdateService.DownloadAndInstall(next, progress); }
                    finally { updatingLauncher = false; RefreshTacticalStatus(); }
                }
            }
        }

        /// <summary>
        /// Stops early with a message when the executable is missing from basePath. Custom
        /// arguments are appended after the fixed mod and display options. When CustomArgs is null,
        /// the trailing space left by the empty string is removed by the outer Trim, and "  +x 1 "
        /// becomes "... +restart 1 +x 1".
        /// </summary>
        private void LaunchGame()
        {
            try
            {
                string exePath = Path.Combine(basePath, "BF2.exe");
                if (!File.Exists(exePath)) { MessageBox.Show("BF2.exe not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                string args = ("+modPath mods/bf2rw +menu 1 +fullscreen 1 +restart 1 " + (settings.CustomArgs ?? "").Trim()).Trim();
                LogMessage($"🚀 BF2.exe {args}");
                // The game starts with basePath as its working directory. The launcher does not
                // wait for it to exit.
                Process.Start(new ProcessStartInfo { FileName = exePath, Arguments = args, UseShellExecute = true, WorkingDirectory = basePath });
            }
            catch (Exception ex) { LogMessage("❌ " + ex.Message); MessageBox.Show("Launch failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Only flips the flag and relabels the button; the running download picks up the change
        /// through the delegate passed in CheckUpdates.
        /// </summary>
        private void TogglePauseResume()
        {
            isPaused = !isPaused;
            pauseResumeButton.Text = isPaused ? "▶  " + GetResource("Resume") : "⏸  " + GetResource("Pause");
        }

        /// <summary>
        /// With UseShellExecute the URL goes to the system's default handler. Failures are only
        /// logged.
        /// </summary>
        private void OpenLink(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception ex) { LogMessage("❌ " + ex.Message); }
        }

        private Dictionary<string, string> languageResources = new();
        /// <summary>
        /// Every language other than "en" receives the Russian strings, while the Russian property
        /// is true only for "ru".
        /// </summary>
        private void LoadLanguageResources(string lang)
        {
            languageResources = new Dictionary<string, string>
            {
                { "CheckForUpdates", lang == "en" ? "Check for Updates" : "Проверить обновления" },
                { "Pause", lang == "en" ? "Pause" : "Пауза" }, { "Resume", lang == "en" ? "Resume" : "Продолжить" },
                { "Play", lang == "en" ? "PLAY" : "ИГРАТЬ" }, { "Server", lang == "en" ? "Server:" : "Сервер:" },
                { "HideLog", lang == "en" ? "Hide Log" : "Скрыть лог" }, { "ShowLog", lang == "en" ? "Show Log" : "Показать лог" }
            };
        }
        /// <summary>
        /// A missing key falls back to the key itself, so GetResource("Foo") returns "Foo" instead
        /// of throwing.
        /// </summary>
        private string GetResource(string key) => languageResources.TryGetValue(key, out string v) ? v : key;
        /// <summary>
        /// RebuildMainView recreates only the main view. The peer panel and the options labels live
        /// outside it, so they are relabeled separately afterwards.
        /// </summary>
        private void ChangeLanguage(string lang)
        {
            settings.Language = lang;
            settings.Save();
            LoadLanguageResources(lang);
            RebuildMainView();
            UpdatePeerLabels();
            UpdateOptionsLabels();
            RenderGameServers();
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it queues itself with BeginInvoke and
        /// returns. Each line gets a local-time stamp. Passing writeToFile as false keeps the line
        /// out of launcher.log, and file errors are swallowed so logging does not throw. The null
        /// check covers calls made before BuildOptionsControls creates the text box.
        /// </summary>
        private void LogMessage(string message, bool writeToFile = true)
        {
            if (IsDisposed || isDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => LogMessage(message, writeToFile))); return; }
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}\n";
            if (writeToFile) try { File.AppendAllText(Path.Combine(basePath, "launcher.log"), line); } catch (Exception) { }
            if (logTextBox == null) return;
            logTextBox.AppendText(line);
            logTextBox.ScrollToCaret();
        }

        /// <summary>
        /// An exit takes two passes. The first cancels the close and stops peer sharing after
        /// taking peerSetup, so no configuration is mid-run; it then sets shutdownComplete and
        /// calls Close again. The second pass skips every branch and releases resources. Other
        /// close reasons skip the asynchronous shutdown and go to the release steps, after the
        /// download confirmation if one is running.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window only hides the launcher to the tray; the tray's Exit and
            // Application.Exit shut it down.
            if (e.CloseReason == CloseReason.UserClosing && !exitRequested && !shutdownComplete) { e.Cancel = true; HideToTray(); return; }
            if (isDownloading && !shutdownComplete)
            {
                // Declining clears exitRequested, so a later click on the window's close button
                // hides to the tray again instead of exiting.
                if (MessageBox.Show("Download in progress. Exit?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) { e.Cancel = true; exitRequested = false; return; }
                downloadCts?.Cancel();
            }
            if (!shutdownComplete && (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.ApplicationExitCall))
            {
                e.Cancel = true;
                // A repeated close request while the first shutdown is still awaiting returns here
                // instead of starting a second one.
                if (shuttingDown) return;
                shuttingDown = true;
                peerConfiguration.Cancel();
                downloadCts?.Cancel();
                // Disabling starts before the semaphore wait, so it runs while any in-progress
                // configuration finishes. Shutdown errors are ignored so the window can still
                // close.
                var stop = PeerDownloadService.Instance.SetEnabledAsync(false);
                await peerSetup.WaitAsync();
                try { await stop; await PeerDownloadService.Instance.ShutdownAsync(); }
                catch (Exception) { }
                finally { peerSetup.Release(); shutdownComplete = true; }
                Close();
                return;
            }
            DisposeSharingReminder(); DisposeOptions();
            DisposeGameMonitoring();
            DisposePeerUi();
            // The flag keeps Dispose from releasing these a second time.
            if (!isDisposed) { isDisposed = true; downloadCts?.Cancel(); downloadCts?.Dispose(); httpClient?.Dispose(); }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Mirrors the close path for a form disposed without closing. Each helper has its own
        /// guard or null check, and isDisposed prevents a second release of the client and the
        /// token.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !isDisposed)
            {
                DisposeSharingReminder(); DisposeOptions();
                DisposeGameMonitoring();
                DisposePeerUi();
                isDisposed = true; downloadCts?.Cancel(); downloadCts?.Dispose(); httpClient?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ticks every second to refresh the peer status, the busy status, the tray tooltip and the
        /// reminder check.
        /// </summary>
        private readonly System.Windows.Forms.Timer peerUiTimer = new() { Interval = 1000 };
        /// <summary>
        /// Replaced on each configuration run. Cancelling it stops an in-progress manifest or
        /// catalog load when sharing is turned off or shutdown begins.
        /// </summary>
        private CancellationTokenSource peerConfiguration = new();
        /// <summary>
        /// A count of 1 admits one holder at a time. ConfigurePeersAsync and the shutdown path both
        /// take it, so shutdown waits for a running configuration to finish.
        /// </summary>
        private readonly SemaphoreSlim peerSetup = new(1, 1);
        private TableLayoutPanel peerPanel;
        private Panel peerPanelHost;
        private Label peerHint;
        private CheckBox sharingBox;
        private Label peerStatus;
        private NotifyIcon tray;
        private ToolStripMenuItem shareMenu;
        private string peerSetupError = "";
        /// <summary>
        /// Reads the command line on each use; true when the process was started with --tray.
        /// </summary>
        private bool StartHidden => Environment.GetCommandLineArgs().Contains("--tray");
        private bool Russian => settings.Language == "ru";
        /// <summary>
        /// Set by the tray Exit item so that OnFormClosing exits instead of hiding to the tray.
        /// </summary>
        private bool exitRequested;
        private bool shutdownComplete;
        private bool shuttingDown;
        private readonly GameServerMonitor gameMonitor = new();
        private readonly CancellationTokenSource monitorCancellation = new();
        private readonly System.Windows.Forms.Timer monitorTimer = new() { Interval = 20000 };
        /// <summary>
        /// Starts with one offline placeholder per monitored target, so the cards can show a
        /// pending state before the first poll.
        /// </summary>
        private GameServerStatus[] gameStatuses = GameServerMonitor.Targets
            .Select(t => new GameServerStatus(t, false)).ToArray();
        /// <summary>
        /// Filled by BuildGameMonitorPanel in target order; when rendering, entry i is paired with
        /// gameStatuses[i].
        /// </summary>
        private readonly List<(Label Name, Label Status, Label Map, Label Address)> serverCards = new();
        private Label monitorHeading;
        private bool monitorBusy;
        private bool monitorStarted;
        private bool monitorDisposed;
        private readonly SharingReminderPolicy sharingReminderPolicy = new();
        private Form sharingReminderWindow;
        private Panel optionsPanel;
        private Form optionsDialog;
        private Button settingsButton;
        private Button peerSummary;
        private Label gameStatus, sourceLabel;
        private TableLayoutPanel mainLayout;
        private Panel transferPanel;
        private bool optionsDisposed;

        /// <summary>
        /// Builds the peer panel once; it is hosted inside the options panel, not the rebuilt main
        /// view. The tray menu items sit at fixed indexes 0 (open), 1 (share) and 2 (exit), which
        /// UpdatePeerLabels relies on.
        /// </summary>
        private void InitializePeerUi()
        {
            peerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(16, 6, 16, 6),
                BackColor = ThemeColors.Surface, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty
            };
            peerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            peerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            peerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            peerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            sharingBox = new CheckBox
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Checked = settings.P2pEnabled,
                Margin = Padding.Empty
            };
            peerStatus = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "P2P: …"
            };
            peerHint = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Font = DarkTheme.SmallFont,
                Margin = Padding.Empty
            };
            peerPanel.Controls.Add(sharingBox, 0, 0);
            peerPanel.Controls.Add(peerStatus, 0, 1);
            peerPanel.Controls.Add(peerHint, 0, 2);
            AttachPeerPanel();

            var menu = new ContextMenuStrip();
            menu.Items.Add(Russian ? "Открыть RW" : "Open RW", null, (_, _) => RestoreFromTray());
            shareMenu = new ToolStripMenuItem(sharingBox.Text) { Checked = settings.P2pEnabled };
            // The tray item only flips the check box, so the check box handler remains the one
            // place where the setting and the service change.
            shareMenu.Click += (_, _) => sharingBox.Checked = !sharingBox.Checked;
            menu.Items.Add(shareMenu);
            // Sets exitRequested before Close so the close is treated as a real exit rather than a
            // hide.
            menu.Items.Add(Russian ? "Выход" : "Exit", null, (_, _) => { exitRequested = true; Close(); });
            tray = new NotifyIcon
            {
                Text = "RW3 Launcher", Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
                ContextMenuStrip = menu, Visible = !previewOnly
            };
            tray.DoubleClick += (_, _) => RestoreFromTray();

            // Saves the setting and syncs the tray item and the status first. Outside preview, it
            // then either cancels any running configuration and disables the service, or runs a
            // full configuration. Turning sharing on also resets the reminder policy and closes an
            // open reminder.
            sharingBox.CheckedChanged += async (_, _) =>
            {
                settings.P2pEnabled = sharingBox.Checked;
                if (settings.P2pEnabled)
                {
                    sharingReminderPolicy.ResetAfterEnable(settings);
                    DisposeSharingReminder();
                }
                settings.Save();
                shareMenu.Checked = sharingBox.Checked;
                RefreshTacticalStatus();
                if (previewOnly) return;
                if (!settings.P2pEnabled)
                {
                    peerConfiguration.Cancel();
                    peerSetupError = "";
                    await PeerDownloadService.Instance.SetEnabledAsync(false);
                    return;
                }
                await ConfigurePeersAsync();
            };
            peerUiTimer.Tick += (_, _) =>
            {
                string value = PeerDownloadService.Instance.StatusText;
                // Precedence: a setup error wins. While sharing is on but the service status still
                // starts with "disabled", a connecting message is shown. Otherwise the service
                // status is shown as reported.
                peerStatus.Text = !string.IsNullOrEmpty(peerSetupError) ? peerSetupError
                    : settings.P2pEnabled && value.StartsWith("disabled") ? (Russian ? "P2P: подключение…" : "P2P: connecting…")
                    : "P2P: " + value;
                RefreshTacticalStatus();
                TryShowSharingReminder();
                // The tooltip is cut to at most 63 characters: a 70-character string keeps its
                // first 63.
                if (tray != null) tray.Text = ("RW3 | " + value)[..Math.Min(63, ("RW3 | " + value).Length)];
            };
            UpdatePeerLabels();
            if (!previewOnly) peerUiTimer.Start();
            // Because the window is first shown and then hidden on Shown, Load has already run, so
            // monitoring and the launch checks still start with --tray.
            Shown += (_, _) => { if (!previewOnly && StartHidden) HideToTray(); };
            // Minimizing hides the window; RestoreFromTray later sets the state back to Normal.
            Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) HideToTray(); };
        }

        /// <summary>
        /// Does nothing until both the panel and its host exist. It also reapplies the theme
        /// colors, because the panel is not recreated when the theme toggles.
        /// </summary>
        private void AttachPeerPanel()
        {
            if (peerPanel == null || peerPanelHost == null) return;
            peerPanelHost.Controls.Add(peerPanel);
            peerPanel.BackColor = ThemeColors.Surface;
            foreach (Control child in peerPanel.Controls) child.ForeColor = ThemeColors.TextPrimary;
            peerHint.ForeColor = ThemeColors.TextSecondary;
        }

        /// <summary>
        /// Returns before InitializePeerUi has created the controls. The tray menu is relabeled by
        /// position, so the item order set in InitializePeerUi must stay.
        /// </summary>
        private void UpdatePeerLabels()
        {
            if (sharingBox == null) return;
            sharingBox.Text = Russian ? "P2P — загрузка и раздача мода RW" : "P2P — download and share the RW mod";
            peerHint.Text = Russian ? "Отдача до 128 КБ/с • Пауза во время игры • Установленные файлы раздаются без копирования" : "Upload up to 128 KB/s • Paused while playing • Installed files shared without copying";
            if (shareMenu != null) shareMenu.Text = sharingBox.Text;
            if (tray?.ContextMenuStrip != null) { tray.ContextMenuStrip.Items[0].Text = Russian ? "Открыть RW" : "Open RW"; tray.ContextMenuStrip.Items[2].Text = Russian ? "Выход" : "Exit"; }
        }

        // ShowInTaskbar is left alone: a hidden form has no taskbar button, and under Mono
        // setting it recreates the window, which maps it again and replays Load and Shown.
        private void HideToTray() { Hide(); }
        /// <summary>
        /// Show alone would leave a minimized window minimized, so the state is reset to Normal and
        /// the window brought to the front.
        /// </summary>
        private void RestoreFromTray()
        {
            Show(); WindowState = FormWindowState.Normal; Activate();
        }

        /// <summary>
        /// Each run holds peerSetup throughout, replaces the token, clears the error and disables
        /// the service first, so sharing stays off whenever configuration is incomplete or fails.
        /// The manifest is fetched only if none is loaded, and the catalog comes from the saved URL
        /// or the built-in default. The mod root and catalog are set before the service is enabled.
        /// </summary>
        private async Task ConfigurePeersAsync()
        {
            await peerSetup.WaitAsync();
            try
            {
                // Shutdown may have started while this call waited on the semaphore; continuing
                // would re-enable sharing after it was stopped.
                if (shuttingDown) return;
            // The previous token is disposed here under the semaphore; the check box handler may
            // already have cancelled it.
            peerConfiguration.Dispose();
            peerConfiguration = new CancellationTokenSource();
            peerSetupError = "";
            await PeerDownloadService.Instance.SetEnabledAsync(false);
            if (!settings.P2pEnabled) return;
            if (remoteManifest == null) remoteManifest = await updateService.GetRemoteManifest(peerConfiguration.Token);
            // Caught below, so a missing manifest ends in the catalog-unavailable message and
            // downloads stay on HTTP.
            if (remoteManifest == null) throw new InvalidOperationException("Mod manifest unavailable; using HTTP.");
            string catalogUrl = string.IsNullOrWhiteSpace(settings.P2pCatalogUrl)
                ? "https://downloads.modhost.example/torrents/p2p-files.json"
                : settings.P2pCatalogUrl;
            var catalog = await PeerCatalog.LoadAsync(catalogUrl, remoteManifest, config.ModPath, peerConfiguration.Token);
            PeerDownloadService.Instance.ModRoot = config.ModPath;
            PeerDownloadService.Instance.Catalog = catalog;
            // Both conditions are checked again because sharing may have been switched off, or
            // shutdown started, during the awaits above. Enabling runs on the thread pool.
            if (!shuttingDown && settings.P2pEnabled) await Task.Run(() => PeerDownloadService.Instance.SetEnabledAsync(true));
            LogMessage($"P2P catalog: {catalog.Count} RW files", false);
            }
            catch (OperationCanceledException) { peerSetupError = ""; }
            catch (Exception ex)
            {
                // The status timer shows this text and the footer summary switches to server
                // downloads until the next run clears it.
                peerSetupError = Russian ? "P2P: каталог недоступен — загрузка через HTTP" : "P2P: catalog unavailable — HTTP downloads available";
                LogMessage("P2P: " + ex.Message, false);
            }
            finally { peerSetup.Release(); }
        }

        /// <summary>
        /// The tray icon is hidden before disposal and the field set to null, so later null checks
        /// skip it.
        /// </summary>
        private void DisposePeerUi()
        {
            peerUiTimer.Stop(); peerUiTimer.Dispose();
            if (tray != null) { tray.Visible = false; tray.ContextMenuStrip?.Dispose(); tray.Icon?.Dispose(); tray.Dispose(); tray = null; }
        }

        /// <summary>
        /// Called by BuildUI on every rebuild, so the card list is cleared first. Card i goes into
        /// layout row i+1, below the heading.
        /// </summary>
        private Control BuildGameMonitorPanel()
        {
            serverCards.Clear();
            var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 0, 4), BackColor = ThemeColors.Background };
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
                RowCount = 3,
                BackColor = ThemeColors.Background, Margin = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var heading = new Label
            {
                Text = Russian ? "ИГРОВЫЕ СЕРВЕРЫ" : "GAME SERVERS",
                Dock = DockStyle.Fill, AutoSize = true, Font = DarkTheme.SmallFont,
                ForeColor = ThemeColors.TextSecondary, Margin = new Padding(0, 0, 0, 14)
            };
            content.Controls.Add(heading, 0, 0);
            monitorHeading = heading;
            for (int i = 0; i < GameServerMonitor.Targets.Length; i++)
            {
                var card = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 4,
                    Padding = new Padding(18, 14, 18, 14), BackColor = ThemeColors.Surface,
                    Margin = new Padding(0, 0, 0, 14)
                };
                card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Local factory that gives each card line the same fixed height, ellipsis and
                // alignment.
                Label Line(Font font, Color color) => new()
                {
                    Dock = DockStyle.Fill, Height = 28, AutoEllipsis = true, Font = font, ForeColor = color,
                    Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleLeft
                };
                var name = Line(DarkTheme.HeadingFont, ThemeColors.TextPrimary);
                var status = Line(DarkTheme.NormalFont, ThemeColors.TextSecondary);
                var map = Line(DarkTheme.SmallFont, ThemeColors.TextSecondary);
                var address = Line(DarkTheme.SmallFont, ThemeColors.TextMuted);
                card.Controls.Add(name, 0, 0); card.Controls.Add(status, 0, 1);
                card.Controls.Add(map, 0, 2); card.Controls.Add(address, 0, 3);
                content.Controls.Add(card, 0, i + 1);
                serverCards.Add((name, status, map, address));
            }
            root.Controls.Add(content);
            RenderGameServers();
            return root;
        }

        /// <summary>
        /// Requires serverCards and gameStatuses to share an order, with at least as many statuses
        /// as cards. Before the first poll completes, offline cards read as checking; after it,
        /// they read as unavailable.
        /// </summary>
        private void RenderGameServers()
        {
            if (monitorHeading != null) monitorHeading.Text = Russian ? "ИГРОВЫЕ СЕРВЕРЫ" : "GAME SERVERS";
            for (int i = 0; i < serverCards.Count; i++)
            {
                var card = serverCards[i];
                var status = gameStatuses[i];
                card.Name.Text = status.Target.Name;
                card.Status.Text = status.Available
                    ? $"● Online   {status.Players}/{status.MaxPlayers}"
                    : (monitorStarted ? (Russian ? "● Нет данных" : "● Unavailable")
                        : (Russian ? "● Проверка…" : "● Checking…"));
                card.Status.ForeColor = status.Available ? ThemeColors.AccentGreen : ThemeColors.TextSecondary;
                card.Map.Text = status.Available ? $"{status.Map} · {status.Mode}" : (Russian ? "Ожидание данных мониторинга" : "Waiting for monitoring data");
                card.Address.Text = $"{status.Target.Ip}:{status.Target.Port}";
            }
        }

        /// <summary>
        /// The timer polls every 20 seconds, and one refresh starts at once without being awaited,
        /// so the cards fill in soon after Load.
        /// </summary>
        private void StartGameMonitoring()
        {
            monitorTimer.Tick += async (_, _) => { await RefreshGameServersAsync(); };
            monitorTimer.Start();
            _ = RefreshGameServersAsync();
        }

        /// <summary>
        /// monitorBusy drops a tick that arrives while a refresh is still running, so polls never
        /// overlap. Results that arrive after disposal are discarded, so disposed labels are not
        /// touched.
        /// </summary>
        private async Task RefreshGameServersAsync()
        {
            if (monitorBusy || monitorDisposed) return;
            monitorBusy = true;
            try
            {
                var fresh = await gameMonitor.RefreshAsync(monitorCancellation.Token);
                if (monitorDisposed || IsDisposed) return;
                gameStatuses = fresh;
                monitorStarted = true;
                RenderGameServers();
            }
            catch (OperationCanceledException) { }
            finally { monitorBusy = false; }
        }

        /// <summary>
        /// The guard lets both OnFormClosing and Dispose call this. The token is cancelled before
        /// the monitor is disposed, and the token is disposed last.
        /// </summary>
        private void DisposeGameMonitoring()
        {
            if (monitorDisposed) return;
            monitorDisposed = true;
            monitorTimer.Stop();
            monitorTimer.Dispose();
            monitorCancellation.Cancel();
            gameMonitor.Dispose();
            monitorCancellation.Dispose();
        }

        /// <summary>
        /// Shown fires once per form, so RegisterLaunch counts each start a single time, and the
        /// first reminder check follows at once.
        /// </summary>
        private void InitializeSharingReminder()
        {
            if (previewOnly) return;
            Shown += (_, _) =>
            {
                sharingReminderPolicy.RegisterLaunch(settings);
                settings.Save();
                TryShowSharingReminder();
            };
        }

        /// <summary>
        /// Polled every second by the peer timer. The reminder opens only when the main window is
        /// visible, active and idle, no settings dialog or other reminder is open, the mod folder
        /// exists and the policy allows it.
        /// </summary>
        private void TryShowSharingReminder()
        {
            if (previewOnly
                || shuttingDown
                || IsDisposed
                || sharingReminderWindow != null
                || !sharingReminderPolicy.ShouldShow(settings)
                || !Visible
                || WindowState == FormWindowState.Minimized
                || ActiveForm != this
                || checkingUpdates
                || isDownloading
                || updatingLauncher
                || optionsDialog != null
                || !Directory.Exists(config.ModPath))
            {
                return;
            }

            var reminder = CreateSharingReminderWindow();
            sharingReminderWindow = reminder;
            // The policy records a showing only when the window actually appears, not when it is
            // created.
            reminder.Shown += (_, _) =>
            {
                sharingReminderPolicy.MarkShown(settings);
                settings.Save();
            };
            reminder.FormClosed += (_, _) =>
            {
                // The field is cleared only while it still points at this window, so a closing old
                // reminder cannot erase a newer one.
                if (ReferenceEquals(sharingReminderWindow, reminder))
                    sharingReminderWindow = null;
            };
            // Shown modeless with this form as owner, so the peer timer keeps ticking while it is
            // open.
            reminder.Show(this);
        }

        /// <summary>
        /// Rows: title 42 px, body takes the rest, note 52 px, buttons 48 px, all inside 24 px
        /// padding. Texts follow the current language at the moment of creation.
        /// </summary>
        private Form CreateSharingReminderWindow()
        {
            var window = new Form
            {
                Text = Russian ? "Поддержите сообщество RW3" : "Support the RW3 community",
                ClientSize = new Size(620, 290),
                Font = DarkTheme.NormalFont,
                ForeColor = ThemeColors.TextPrimary,
                BackColor = ThemeColors.Surface,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false
            };
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(24),
                Margin = Padding.Empty,
                BackColor = ThemeColors.Surface
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var title = TextLabel(Russian ? "Помогите другим игрокам скачать RW3" : "Help other players download RW3", DarkTheme.HeadingFont);
            var body = TextLabel(Russian
                ? "Включите раздачу: пока лаунчер открыт или работает в трее, другие игроки смогут скачивать у вас проверенные файлы мода. Так вы поможете сообществу и снизите нагрузку на сервер."
                : "Turn on sharing: while the launcher is open or running in the tray, other players can download verified mod files from you. This helps the community and reduces the server load.");
            body.AutoEllipsis = false;
            var note = TextLabel(Russian
                ? "Во время игры — пауза. Используются ваш интернет и место на диске. Выключить можно в настройках."
                : "Paused while playing. Uses your internet and disk space. You can turn it off in Settings.", DarkTheme.SmallFont, ThemeColors.TextSecondary);
            note.AutoEllipsis = false;

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var enable = ActionButton(Russian ? "Включить раздачу" : "Enable sharing", true);
            enable.Dock = DockStyle.Fill;
            var later = ActionButton(Russian ? "Позже" : "Later");
            later.Dock = DockStyle.Fill;
            // The window closes first. Checking the box then runs the sharing handler, which saves
            // the setting and starts configuration; if sharing is already on, nothing changes.
            enable.Click += (_, _) => { if (!window.IsDisposed) window.Close(); sharingBox.Checked = true; };
            later.Click += (_, _) => window.Close();
            // Pressing Esc acts as Later.
            window.CancelButton = later;

            actions.Controls.Add(enable, 0, 0);
            actions.Controls.Add(later, 1, 0);
            root.Controls.Add(title, 0, 0);
            root.Controls.Add(body, 0, 1);
            root.Controls.Add(note, 0, 2);
            root.Controls.Add(actions, 0, 3);
            window.Controls.Add(root);
            return window;
        }

        /// <summary>
        /// The field is cleared before closing, so the FormClosed handler finds nothing to reset.
        /// </summary>
        private void DisposeSharingReminder()
        {
            var window = sharingReminderWindow;
            sharingReminderWindow = null;
            if (window != null && !window.IsDisposed) window.Close();
        }

        /// <summary>
        /// Primary buttons get the accent fill, a fixed dark text color and no border; the others
        /// get the surface fill with a one-pixel border.
        /// </summary>
        private Button ActionButton(string text, bool primary = false)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, Height = 36, AutoEllipsis = true, BackColor = primary ? ThemeColors.AccentBlue : ThemeColors.Surface, ForeColor = primary ? Color.FromArgb(20, 32, 24) : ThemeColors.TextPrimary, Font = DarkTheme.ButtonFont, Cursor = Cursors.Hand, Margin = new Padding(4) };
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = ThemeColors.Border;
            b.FlatAppearance.MouseOverBackColor = primary ? ThemeColors.AccentBlueHover : ThemeColors.SurfaceLight;
            return b;
        }

        private Label TextLabel(string text, Font font = null, Color? color = null)
            => new() { Text = text, Font = font ?? DarkTheme.NormalFont, ForeColor = color ?? ThemeColors.TextPrimary, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };

        /// <summary>
        /// Runs in the constructor and again in each RebuildMainView. It recreates every main-view
        /// control and reassigns its field, so code must not hold references to controls from an
        /// earlier build.
        /// </summary>
        private void BuildUI()
        {
            Text = "RW3 Launcher"; ClientSize = new Size(980, 650); MinimumSize = new Size(940, 650); Font = DarkTheme.NormalFont; BackColor = ThemeColors.Background; ForeColor = ThemeColors.TextPrimary; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;

            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                BackColor = ThemeColors.Background
            };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The negative entry marks the one percent row; the others are absolute. The header is
            // 64 px and the body takes the rest. The transfer strip is 0 px (RefreshTacticalStatus
            // sets 56 while busy), the actions row 100 px and the footer 34 px.
            foreach (float height in new[] { 64F, -1F, 0F, 100F, 34F })
                mainLayout.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, Padding = new Padding(24, 10, 24, 10), Margin = Padding.Empty, BackColor = ThemeColors.Surface };
            header.RowCount = 1;
            header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Header columns: the title fills, then 68, 100 and 130 px for the language, theme and
            // settings buttons, then an 8 px end gap.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,68));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,8));
            header.Controls.Add(TextLabel("RW  /  REAL WAR 3", DarkTheme.HeadingFont, ThemeColors.IsDark ? ThemeColors.AccentBlue : Color.FromArgb(77, 97, 48)), 0, 0);
            // Toggles between "en" and "ru" only.
            languageButton = ActionButton(Russian ? "RU" : "EN"); languageButton.Dock=DockStyle.Fill; languageButton.Click += (_, _) => ChangeLanguage(Russian ? "en" : "ru");
            themeToggleButton = ActionButton(ThemeColors.IsDark ? (Russian ? "Светлая" : "Light") : (Russian ? "Тёмная" : "Dark")); themeToggleButton.Dock=DockStyle.Fill; themeToggleButton.Click += (_, _) => ToggleTheme();
            settingsButton = ActionButton(Russian ? "Настройки" : "Settings");
            settingsButton.Dock = DockStyle.Fill;
            settingsButton.Click += (_, _) => ShowSettings();
            header.Controls.Add(languageButton, 1, 0); header.Controls.Add(themeToggleButton, 2, 0);
            header.Controls.Add(settingsButton, 3, 0);

            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(24), Margin = Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
            body.Controls.Add(new TacticalHero { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 22, 0), Russian = Russian }, 0, 0);
            // Right column is split into the scrollable server monitor (top)
            // and the two Telegram/Discord buttons (bottom).
            var rightCol = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            rightCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightCol.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            rightCol.Controls.Add(BuildGameMonitorPanel(), 0, 0);
            var linkRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            telegramButton = ActionButton("Telegram"); telegramButton.Width = 118;
            telegramButton.Click += (_, _) => OpenLink("https://telegram.example/rw3-community");
            discordButton = ActionButton("Discord"); discordButton.Width = 110;
            discordButton.Click += (_, _) => OpenLink("https://discord.example/rw3-community");
            linkRow.Controls.Add(telegramButton);
            linkRow.Controls.Add(discordButton);
            rightCol.Controls.Add(linkRow, 0, 1);
            body.Controls.Add(rightCol, 1, 0);

            transferPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(24, 0, 24, 6),
                Visible = false
            };
            progressInfoLabel = TextLabel("", DarkTheme.SmallFont, ThemeColors.TextSecondary);
            progressInfoLabel.Dock = DockStyle.Fill;
            pauseResumeButton = ActionButton(GetResource("Pause")); pauseResumeButton.Dock=DockStyle.Right; pauseResumeButton.Width=115; pauseResumeButton.Click += (_, _) => TogglePauseResume();
            progressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 5 }; DarkTheme.StyleProgressBar(progressBar);
            transferPanel.Controls.Add(progressInfoLabel);
            transferPanel.Controls.Add(pauseResumeButton);
            transferPanel.Controls.Add(progressBar);

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(24, 18, 24, 18), BackColor = ThemeColors.Surface, Margin = Padding.Empty };
            actions.RowCount = 1;
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            gameStatus = TextLabel("", DarkTheme.HeadingFont);
            // Before a manifest is known, the label shows a generic mod title. RebuildMainView
            // restores the earlier text only when a manifest, a check or a download gave it
            // meaning.
            versionLabel = TextLabel(remoteManifest == null ? (Russian ? "Мод Real War 3" : "Real War 3 mod") : "RW3 · " + remoteManifest.GetVersion(), DarkTheme.SmallFont, ThemeColors.TextSecondary);
            left.Controls.Add(gameStatus, 0, 0); left.Controls.Add(versionLabel, 0, 1);
            actions.Controls.Add(left, 0, 0);
            playButton = ActionButton(GetResource("Play"), true); playButton.Font=new Font("Segoe UI",15,FontStyle.Bold); playButton.Dock=DockStyle.Fill; playButton.Click+=(_,_)=>LaunchGame();
            actions.Controls.Add(playButton, 1, 0);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(24, 0, 24, 0), Margin = Padding.Empty };
            footer.RowCount = 1;
            footer.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // ToString(3) gives major.minor.build; the literal is used only when the assembly
            // reports no version.
            string version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "2.0.4";
            footer.Controls.Add(TextLabel("RW3 Launcher " + version, DarkTheme.SmallFont, ThemeColors.TextSecondary), 0, 0);
            peerSummary = ActionButton(""); peerSummary.FlatAppearance.BorderSize = 0; peerSummary.BackColor = ThemeColors.Background; peerSummary.Font = DarkTheme.SmallFont; peerSummary.Dock = DockStyle.Fill; peerSummary.TextAlign = ContentAlignment.MiddleRight; peerSummary.Margin = Padding.Empty; peerSummary.Click += (_, _) => ShowSettings();
            footer.Controls.Add(peerSummary, 1, 0);

            mainLayout.Controls.Add(header, 0, 0);
            mainLayout.Controls.Add(body, 0, 1);
            mainLayout.Controls.Add(transferPanel, 0, 2);
            // The order of rows here must match the row styles added above.
            mainLayout.Controls.Add(actions, 0, 3);
            mainLayout.Controls.Add(footer, 0, 4);
            Controls.Add(mainLayout);
            RefreshTacticalStatus();
        }

        /// <summary>
        /// Called from many places, including every second by the peer timer, and it checks the
        /// file system each time. It returns when the view is not yet built or is disposed. The
        /// label priority is busy, then checking, then missing game, then missing mod, then ready.
        /// </summary>
        private void RefreshTacticalStatus()
        {
            if (gameStatus == null || gameStatus.IsDisposed) return;
            bool busy = isDownloading || updatingLauncher;
            bool gameFound = File.Exists(Path.Combine(basePath, "BF2.exe"));
            bool modInstalled = Directory.Exists(config.ModPath);
            gameStatus.Text = busy ? (Russian ? "Загрузка файлов…" : "Downloading files…")
                : checkingUpdates ? (Russian ? "Проверка файлов…" : "Checking files…")
                : !gameFound ? (Russian ? "Battlefield 2 не найдена" : "Battlefield 2 not found")
                : !modInstalled ? (Russian ? "Установите мод RW3" : "Install the RW3 mod")
                : (Russian ? "Готово к запуску" : "Ready to launch");
            gameStatus.ForeColor = gameFound && modInstalled && !busy ? ThemeColors.AccentGreen : ThemeColors.TextPrimary;
            playButton.Enabled = !busy && !checkingUpdates;
            transferPanel.Visible = busy;
            // Collapses the transfer strip's row to 0 when idle, so the layout gives the space
            // back to the body.
            mainLayout.RowStyles[2].Height = busy ? 56 : 0;
            pauseResumeButton.Enabled = isDownloading;
            pauseResumeButton.Text = GetResource(isPaused ? "Resume" : "Pause");
            if (peerSummary != null)
                peerSummary.Text = !settings.P2pEnabled ? (Russian ? "Раздача выключена" : "Sharing off")
                    : !string.IsNullOrEmpty(peerSetupError) ? (Russian ? "Загрузка с сервера · Подробнее" : "Server downloads · Details")
                    : (Russian ? "P2P включён · Настройки" : "P2P enabled · Settings");
        }
        /// <summary>
        /// Built once, before BuildUI, and never rebuilt. The options and log panels are lent to
        /// dialogs on demand, so their controls keep state across language and theme changes.
        /// </summary>
        private void BuildOptionsControls()
        {
            optionsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = ThemeColors.Surface };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            // Rows: peer panel 150 px, source heading 28 px, server list 38 px, check button 48
            // px, log button 36 px.
            foreach (float height in new[] { 150F, 28F, 38F, 48F, 36F }) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            peerPanelHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            sourceLabel = TextLabel("", DarkTheme.SmallFont, ThemeColors.TextSecondary);
            serverComboBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 0, 4) };
            DarkTheme.StyleComboBox(serverComboBox);
            // A negative index comes from Items.Clear during a refresh and is ignored, so the
            // saved server is not overwritten.
            serverComboBox.SelectedIndexChanged += (_, _) => { if (serverComboBox.SelectedIndex < 0) return; config.SelectedServerIndex = serverComboBox.SelectedIndex; settings.SelectedServerIndex = config.SelectedServerIndex; settings.Save(); };
            checkButton = ActionButton("", true);
            checkButton.Dock = DockStyle.Fill;
            // The settings dialog is closed before the check starts; in preview mode nothing else
            // happens.
            checkButton.Click += async (_, _) => { optionsDialog?.Close(); if (!previewOnly) await CheckUpdates(); };
            openLogButton = ActionButton("");
            openLogButton.Dock = DockStyle.Fill;
            openLogButton.Click += (_, _) => ShowLogWindow();
            grid.Controls.Add(peerPanelHost, 0, 0);
            grid.Controls.Add(sourceLabel, 0, 1);
            grid.Controls.Add(serverComboBox, 0, 2);
            grid.Controls.Add(checkButton, 0, 3);
            grid.Controls.Add(openLogButton, 0, 4);
            optionsPanel.Controls.Add(grid);

            logPanel = new Panel { Dock = DockStyle.Fill };
            logTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
            DarkTheme.StyleRichTextBox(logTextBox);
            logPanel.Controls.Add(logTextBox);
            UpdateOptionsLabels();
        }

        /// <summary>
        /// Relabels the persistent options controls, which RebuildMainView does not recreate.
        /// </summary>
        private void UpdateOptionsLabels()
        {
            sourceLabel.Text = Russian ? "ИСТОЧНИК ФАЙЛОВ МОДА" : "MOD DOWNLOAD SOURCE";
            checkButton.Text = GetResource("CheckForUpdates");
            openLogButton.Text = Russian ? "Открыть журнал" : "Open log";
        }

        /// <summary>
        /// Only one settings dialog exists at a time; a second request activates it. The shared
        /// panel is removed in the finally before the using block disposes the dialog, since
        /// disposing the dialog would otherwise dispose the panel with it.
        /// </summary>
        private void ShowSettings()
        {
            if (optionsDialog != null) { optionsDialog.Activate(); return; }
            using var dialog = new Form
            {
                Text = Russian ? "Настройки RW3" : "RW3 settings",
                ClientSize = new Size(680, 350),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                BackColor = ThemeColors.Surface,
                ForeColor = ThemeColors.TextPrimary,
                Font = DarkTheme.NormalFont
            };
            optionsDialog = dialog;
            dialog.Controls.Add(optionsPanel);
            try { dialog.ShowDialog(this); }
            finally { dialog.Controls.Remove(optionsPanel); optionsDialog = null; }
        }

        private void ShowLogWindow()
        {
            // Open the journal as its own window above the launcher.
            using var dialog = new Form
            {
                Text = Russian ? "Журнал RW3" : "RW3 log",
                ClientSize = new Size(760, 380),
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                BackColor = ThemeColors.Background
            };
            // The same lend-and-remove pattern as ShowSettings keeps the log panel and its text
            // alive after the dialog is disposed. The owner is the settings dialog when it is
            // open, so the log opens above it.
            dialog.Controls.Add(logPanel);
            try { dialog.ShowDialog(optionsDialog ?? this); }
            finally { dialog.Controls.Remove(logPanel); }
        }

        /// <summary>
        /// Saves the label texts and progress value, builds the new view, and disposes the old
        /// controls only after the new ones exist. Persistent panels are restyled by hand because
        /// BuildUI does not touch them.
        /// </summary>
        private void RebuildMainView()
        {
            string version = versionLabel.Text, progress = progressInfoLabel.Text;
            int value = progressBar.Value;
            SuspendLayout();
            var old = Controls.Cast<Control>().ToArray();
            Controls.Clear();
            BuildUI();
            foreach (var control in old) control.Dispose();
            ResumeLayout(true);
            // Otherwise the new label keeps its default text in the current language.
            if (remoteManifest != null || checkingUpdates || isDownloading)
                versionLabel.Text = version;
            progressInfoLabel.Text = progress; progressBar.Value = value;
            optionsPanel.BackColor = ThemeColors.Surface; DarkTheme.ApplyTheme(optionsPanel); DarkTheme.ApplyTheme(logPanel);
            sourceLabel.ForeColor = ThemeColors.TextSecondary;
            checkButton.BackColor = ThemeColors.AccentBlue;
            openLogButton.BackColor = ThemeColors.Surface; openLogButton.ForeColor = ThemeColors.TextPrimary;
            AttachPeerPanel(); RefreshTacticalStatus();
        }

        /// <summary>
        /// Flips the global theme and saves it before the rebuild, so the new controls read the new
        /// colors.
        /// </summary>
        private void ToggleTheme()
        {
            ThemeColors.SetDark(!ThemeColors.IsDark); settings.DarkMode = ThemeColors.IsDark; settings.Save(); RebuildMainView();
        }

        /// <summary>
        /// The panels may be unparented when no dialog is open, so disposing the form would not
        /// reach them. They are disposed here explicitly, and the flag makes that happen once.
        /// </summary>
        private void DisposeOptions()
        {
            if (optionsDisposed) return;
            optionsDisposed = true;
            optionsDialog?.Close();
            optionsPanel?.Dispose();
            logPanel?.Dispose();
        }
    }
}
