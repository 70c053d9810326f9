/*
 * Drives a single update run: when the form is shown it locks closing, downloads the setup from
 * the launch info's URL into the user temp folder with live progress, checks its SHA-256, stops
 * running ButterScroll processes, runs the setup silently with elevation, then restarts
 * ButterScroll in the startup mode read from the app's JSON config. Control flows from OnShown to
 * StartRealDownloadAsync to RunSilentInstallerAsync, and each stage updates the status labels and
 * progress bar on the UI thread. LockClose and UnlockClose switch the close flags together, and
 * every ending path, success or failure, unlocks closing before it shows a message or closes.
 * Failures show a warning dialog that can offer the setup URL for a manual download in the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ButterScrollUpdater
{
    public partial class UpdaterForm : Form
    {
        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty instance
        /// whose strings all default to empty.
        /// </summary>
        private readonly UpdaterLaunchInfo _launchInfo;

        /// <summary>
        /// Gates RunSilentInstallerAsync, which refuses to run the installer unless the download
        /// finished.
        /// </summary>
        private bool _downloadCompleted;
        /// <summary>
        /// Lets the install catch tell a failed install from a failed restart after a good install.
        /// </summary>
        private bool _installCompleted;
        /// <summary>
        /// Read by OnFormClosing; while false, every close request is cancelled, whether it comes
        /// from the user or from code.
        /// </summary>
        private bool _allowClose;
        private bool _isWorking;

        /// <summary>
        /// Set once per run by StartRealDownloadAsync, either to the fixed setup name or to a
        /// timestamped one. It is then read by the hash check, the installer launch and the
        /// cleanup.
        /// </summary>
        private string _downloadedSetupPath = string.Empty;

        // DWM / native title bar theming
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        /// <summary>
        /// DWM attribute ids passed to DwmSetWindowAttribute, each with a 32-bit int value given by
        /// reference along with its size.
        /// </summary>
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// The returned HRESULT is not checked; callers wrap the calls in a try, so exceptions such
        /// as a missing dwmapi.dll are absorbed there.
        /// </summary>
        [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        #region UI

        /// <summary>
        /// Starts as a default instance so _gc is usable before ApplyInitialThemeEarly replaces it
        /// with the loaded or newly created config.
        /// </summary>
        private GeneralConfig _gc = new GeneralConfig();

        public UpdaterForm(UpdaterLaunchInfo launchInfo)
        {
            // Must run first, because the title, styles and theme pass below touch the form and
            // controls that InitializeComponent sets up.
            InitializeComponent();

            _launchInfo = launchInfo ?? new UpdaterLaunchInfo();
            // A blank title keeps the designer's caption.
            if (!string.IsNullOrWhiteSpace(_launchInfo.Title))
                Text = _launchInfo.Title;

            // UserPaint with double buffering and painting only in WM_PAINT lets the form draw
            // itself without background flicker; UpdateStyles applies the flags to the window.
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint,
                true);
            UpdateStyles();

            // Runs in the constructor so controls are themed before the first paint. The title bar
            // part may return early here if the handle does not exist yet, which is why OnShown
            // calls it again.
            ApplyInitialThemeEarly();
        }

        private void ApplyInitialThemeEarly()
        {
            _gc = GeneralConfigStore.LoadOrCreate();
            ButterScrollThemeManagerU.ApplyTheme(this, _gc.Theme);
            TryApplyTitleBarTheme();
        }

        private void TryApplyTitleBarTheme()
        {
            try
            {
                // Reading Handle would force the window to be created early, so without a handle
                // this does nothing and leaves the work to the call from OnShown.
                if (!IsHandleCreated)
                    return;

                bool isDark = ButterScrollThemeManagerU.IsDarkThemeActive(_gc?.Theme);
                // DWM takes a BOOL as a 32-bit int: 1 turns the dark caption on and 0 turns it
                // off.
                int useDarkMode = isDark ? 1 : 0;

                DwmSetWindowAttribute(
                    Handle,
                    DWMWA_USE_IMMERSIVE_DARK_MODE,
                    ref useDarkMode,
                    Marshal.SizeOf<int>());

                if (isDark)
                {
                    // ColorTranslator.ToWin32 packs the color as a COLORREF, with red in the low
                    // byte, which is the layout the caption and text attributes take.
                    int captionColor = ColorTranslator.ToWin32(ButterScrollThemeManagerU.ThemeDarkSurfaceBack);
                    int textColor = ColorTranslator.ToWin32(Color.White);

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_CAPTION_COLOR,
                        ref captionColor,
                        Marshal.SizeOf<int>());

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_TEXT_COLOR,
                        ref textColor,
                        Marshal.SizeOf<int>());
                }
                else
                {
                    int captionColor = unchecked((int)0xFFFFFFFF);
                    int textColor = unchecked((int)0xFFFFFFFF);

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_CAPTION_COLOR,
                        ref captionColor,
                        Marshal.SizeOf<int>());

                    DwmSetWindowAttribute(
                        Handle,
                        DWMWA_TEXT_COLOR,
                        ref textColor,
                        Marshal.SizeOf<int>());
                }
            }
            catch
            {
                // Safe to ignore on unsupported Windows versions.
            }
        }

        private void UpdaterForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Close() called from code also raises this, so every path in this form calls UnlockClose
        /// before calling Close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// This is async void because it overrides an event method. StartRealDownloadAsync catches
        /// its own exceptions, so the awaited chain does not throw out of here.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Second theme attempt: by OnShown the handle exists, so the DWM attributes take
            // effect now.
            TryApplyTitleBarTheme();

            // Closing is locked before any work starts and stays locked until a success or failure
            // path unlocks it.
            LockClose();

            if (!string.IsNullOrWhiteSpace(_launchInfo.Version))
            {
                labelHeading.Text = "Updating ButterScroll to " + _launchInfo.Version;
            }
            else
            {
                labelHeading.Text = "Updating ButterScroll";
            }

            if (!string.IsNullOrWhiteSpace(_launchInfo.Version))
            {
                labelStatus.Text = "Preparing update to version " + _launchInfo.Version + "...";
            }
            else
            {
                labelStatus.Text = "Preparing update...";
            }

            progressBarUpdate.Value = 0;
            labelProgress.Text = "0%";

            // Without a URL nothing can be downloaded. Closing is unlocked first, because the
            // Close() below would otherwise be cancelled by OnFormClosing.
            if (!string.IsNullOrWhiteSpace(_launchInfo.SetupUrl))
            {
                await StartRealDownloadAsync();
            }
            else
            {
                UnlockClose();
                ShowFailureWithManualFallback(
                    "No setup URL was provided to the updater.",
                    allowManualDownload: false);

                Close();
            }
        }
        #endregion

        #region Code
        /// <summary>
        /// Also hides the control box, so the title bar shows no close button while work is
        /// running.
        /// </summary>
        private void LockClose()
        {
            _allowClose = false;
            _isWorking = true;
            this.ControlBox = false;
        }

        /// <summary>
        /// Must come before any Close() call the updater makes itself, or OnFormClosing cancels it.
        /// </summary>
        private void UnlockClose()
        {
            _allowClose = true;
            _isWorking = false;
            this.ControlBox = true;
        }

        /// <summary>
        /// Yields one path under the user's local app data, or nothing if that folder cannot be
        /// resolved; ReadStartupModeFromConfig tries each candidate in order.
        /// </summary>
        private IEnumerable<string> GetConfigCandidatePaths()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                yield return Path.Combine(localAppData, "ButterScroll", "butterscroll_app_v3.json");
            }
        }

        /// <summary>
        /// Looks up App.StartWithWindows.Mode, so {"App":{"StartWithWindows":{"Mode":" Admin "}}}
        /// returns "Admin". A missing file, missing property, non-string or blank value, or a parse
        /// error moves on to the next candidate and finally to "Normal".
        /// </summary>
        private string ReadStartupModeFromConfig()
        {
            foreach (string configPath in GetConfigCandidatePaths())
            {
                try
                {
                    if (!File.Exists(configPath))
                        continue;

                    string json = File.ReadAllText(configPath);

                    using JsonDocument doc = JsonDocument.Parse(json);

                    if (doc.RootElement.TryGetProperty("App", out JsonElement appElement) &&
                        appElement.TryGetProperty("StartWithWindows", out JsonElement startWithWindowsElement) &&
                        startWithWindowsElement.TryGetProperty("Mode", out JsonElement modeElement))
                    {
                        string? mode = modeElement.GetString();

                        if (!string.IsNullOrWhiteSpace(mode))
                            return mode.Trim();
                    }
                }
                catch
                {
                    // Ignore invalid/missing config and try next path.
                }
            }

            // Safe default: avoid forcing admin.
            return "Normal";
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, so every call returns a
        /// directory that can be written to.
        /// </summary>
        private string GetUpdaterTempFolder()
        {
            // Always write to user temp, never into install dir.
            string root = Path.Combine(Path.GetTempPath(), "ButterScrollUpdater");
            Directory.CreateDirectory(root);
            return root;
        }

        private string GetTempSetupFilePath()
        {
            return Path.Combine(GetUpdaterTempFolder(), "ButterScrollSetup.exe");
        }

        /// <summary>
        /// The pattern matches both the fixed name and the timestamped fallback names, so leftovers
        /// from earlier runs go before a new download. Files that cannot be deleted stay, and
        /// StartRealDownloadAsync deals with a locked fixed name.
        /// </summary>
        private void CleanupOldDownloadedInstallers()
        {
            try
            {
                string folder = GetUpdaterTempFolder();
                string[] files = Directory.GetFiles(folder, "ButterScrollSetup*.exe");

                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // Ignore locked files from older failed runs.
                    }
                }
            }
            catch
            {
                // Ignore cleanup errors.
            }
        }

        /// <summary>
        /// Called after a successful restart and after a restart failure. Errors are swallowed so
        /// this cleanup never changes the outcome the user sees.
        /// </summary>
        private void TryDeleteDownloadedSetup()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_downloadedSetupPath) && File.Exists(_downloadedSetupPath))
                {
                    File.Delete(_downloadedSetupPath);
                }
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// Kills every process with the listed names except this one, waiting up to 3 seconds for
        /// each to exit on a worker thread so the form keeps responding. A process that cannot be
        /// killed or waited on is skipped and the next is tried.
        /// </summary>
        private async Task StopButterScrollProcessesAsync()
        {
            string[] processNames = { "ButterScroll", "ScrollEngine", "ButterScrollEngine" };

            foreach (string processName in processNames)
            {
                Process[] processes = Process.GetProcessesByName(processName);

                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.Id == Process.GetCurrentProcess().Id)
                            continue;

                        process.Kill();

                        await Task.Run(delegate
                        {
                            process.WaitForExit(3000);
                        });
                    }
                    catch
                    {
                        // Ignore processes we cannot close cleanly.
                    }
                }
            }

            // Extra safety delay for file release after installer/update.
            await Task.Delay(800);
        }

        /// <summary>
        /// Throws when InstallDir is blank or ButterScroll.exe is missing. RunSilentInstallerAsync
        /// catches that after _installCompleted is set and reports it as a restart failure.
        /// </summary>
        private void RestartButterScrollAccordingToConfig()
        {
            string installDir = _launchInfo.InstallDir?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(installDir))
                throw new Exception("Install directory was not provided.");

            string exePath = Path.Combine(installDir, "ButterScroll.exe");

            if (!File.Exists(exePath))
                throw new FileNotFoundException("ButterScroll.exe was not found after installation.", exePath);

            string mode = ReadStartupModeFromConfig();

            // Shell execute is needed for a Verb to be used.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true
            };

            // Only "Admin", in any letter case, elevates; any other value, including unknown ones,
            // starts the app normally.
            if (string.Equals(mode, "Admin", StringComparison.OrdinalIgnoreCase))
            {
                psi.Verb = "runas"; // elevate watcher/admin mode
            }
            // else Normal mode:
            // do not set Verb
            // this avoids unnecessary UAC prompt in Normal mode

            Process.Start(psi);
        }

        /// <summary>
        /// Any exception up to the end of the download lands in this catch. RunSilentInstallerAsync
        /// handles its own errors, so install problems are reported there instead.
        /// </summary>
        private async Task StartRealDownloadAsync()
        {
            try
            {
                labelStatus.Text = "Downloading update...";
                progressBarUpdate.Value = 0;
                labelProgress.Text = "0%";

                CleanupOldDownloadedInstallers();

                _downloadedSetupPath = GetTempSetupFilePath();

                // If the fixed file survived cleanup it is deleted again. If that fails, a name of
                // the form ButterScrollSetup_yyyyMMdd_HHmmss.exe is used, which still matches the
                // cleanup pattern on the next run.
                if (File.Exists(_downloadedSetupPath))
                {
                    try
                    {
                        File.Delete(_downloadedSetupPath);
                    }
                    catch
                    {
                        // If locked, download to a guaranteed unique file instead.
                        string folder = GetUpdaterTempFolder();
                        string uniqueName = "ButterScrollSetup_" +
                                            DateTime.Now.ToString("yyyyMMdd_HHmmss") +
                                            ".exe";

                        _downloadedSetupPath = Path.Combine(folder, uniqueName);
                    }
                }

                // Continues on the UI context, so the progress updates inside can set the controls
                // directly.
                await DownloadFileWithProgressAsync(_launchInfo.SetupUrl, _downloadedSetupPath);

                // Set only once the whole body has been written.
                _downloadCompleted = true;

                labelStatus.Text = "Download complete.";
                progressBarUpdate.Value = 100;
                labelProgress.Text = "100%";

                await Task.Delay(400);

                await RunSilentInstallerAsync();
            }
            catch (Exception ex)
            {
                _downloadCompleted = false;

                labelStatus.Text = "Download failed.";
                labelProgress.Text = "Error";

                UnlockClose();

                ShowFailureWithManualFallback(
                    "Failed to download update.\n\n" + ex.Message,
                    allowManualDownload: true);
            }
        }
        /// <summary>
        /// Checks the file still exists, stops running components, starts the verified setup
        /// elevated with silent switches, and waits for it to exit. A non-zero exit code counts as
        /// a failure; on success it restarts ButterScroll, deletes the setup and closes the form.
        /// </summary>
        private async Task RunSilentInstallerAsync()
        {
            try
            {
                // Stops the method when it is called before a finished download or after the file
                // has gone.
                if (!_downloadCompleted ||
                    string.IsNullOrWhiteSpace(_downloadedSetupPath) ||
                    !File.Exists(_downloadedSetupPath))
                {
                    throw new FileNotFoundException("Downloaded setup file was not found.", _downloadedSetupPath);
                }

                labelStatus.Text = "Preparing to install update...";
                labelProgress.Text = "Closing ButterScroll components...";

                // IMPORTANT: stop running processes before launching setup
                await StopButterScrollProcessesAsync();

                labelStatus.Text = "Installing update...";
                labelProgress.Text = "Please wait...";

                // With shell execute, runas asks for elevation; if the user declines,
                // Process.Start throws and the catch reports an install failure.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = _downloadedSetupPath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                    UseShellExecute = true,
                    Verb = "runas"
                };

                // The setup stays open, unwritable, from its hash check until it has started, so
                // what runs is the file that was checked.
                Process process;
                // If the hash does not match, OpenVerifiedSetup throws before Process.Start, and
                // the catch offers the manual download.
                using (OpenVerifiedSetup())
                {
                    process = Process.Start(psi);
                }

                // A using statement on a null reference is allowed in C#, so the null check can
                // sit inside the block.
                using (process)
                {
                    if (process == null)
                    {
                        throw new Exception("Installer process could not be started.");
                    }

                    // WaitForExit blocks, so it runs on a worker thread to keep the form painting
                    // while the installer works.
                    await Task.Run(delegate
                    {
                        process.WaitForExit();
                    });

                    if (process.ExitCode != 0)
                    {
                        throw new Exception("Installer exited with code " + process.ExitCode + ".");
                    }

                    // Set before the restart so that any failure from here on is reported as a
                    // restart problem, not as a failed install.
                    _installCompleted = true;

                    labelStatus.Text = "Installation complete.";
                    labelProgress.Text = "Restarting ButterScroll...";
                    progressBarUpdate.Value = 100;

                    await Task.Delay(600);

                    RestartButterScrollAccordingToConfig();
                    TryDeleteDownloadedSetup();

                    await Task.Delay(500);

                    // Unlocked right before Close, otherwise OnFormClosing would cancel it.
                    UnlockClose();
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                if (_installCompleted)
                {
                    // Only the restart failed: the update is in place, so no manual download is offered.
                    TryDeleteDownloadedSetup();
                    UnlockClose();
                    ShowFailureWithManualFallback(
                        "The update was installed, but ButterScroll could not be restarted.\n\n" + ex.Message,
                        allowManualDownload: false);
                    return;
                }

                _installCompleted = false;

                labelStatus.Text = "Installation failed.";
                labelProgress.Text = "Error";

                UnlockClose();

                ShowFailureWithManualFallback(
                    "Failed to install update.\n\n" + ex.Message,
                    allowManualDownload: true);
            }
        }
        /// <summary>
        /// Opens the downloaded setup for reading, shared for reading only, and returns it open when
        /// its SHA-256 is the one the updater was given; otherwise it throws, and nothing is run.
        /// </summary>
        private FileStream OpenVerifiedSetup()
        {
            FileStream stream = new FileStream(_downloadedSetupPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter gives uppercase pairs such as "AB-CD-…"; removing the dashes leaves
                // 64 hex characters.
                string hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);

                // The comparison ignores letter case, so an expected hash in lowercase also
                // matches. The stream stays open and is returned only on a match.
                if (string.Equals(hash, _launchInfo.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return stream;
            }

            stream.Dispose();
            throw new Exception("The downloaded setup file does not match the expected SHA-256 checksum.");
        }

        /// <summary>
        /// With manual download allowed and a URL present, this asks Yes/No and opens the URL
        /// through the shell on Yes. Otherwise it shows a plain OK warning with the trailing blank
        /// lines trimmed.
        /// </summary>
        private void ShowFailureWithManualFallback(string details, bool allowManualDownload)
        {
            string message = details + Environment.NewLine + Environment.NewLine;

            if (allowManualDownload && !string.IsNullOrWhiteSpace(_launchInfo.SetupUrl))
            {
                message += "Would you like to open the download link manually in your browser?";

                DialogResult dr = MessageBox.Show(
                    message,
                    "ButterScroll Updater",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (dr == DialogResult.Yes)
                {
                    try
                    {
                        // Errors while opening the browser are ignored, since the dialog has
                        // already been answered.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = _launchInfo.SetupUrl,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                MessageBox.Show(
                    message.TrimEnd(),
                    "ButterScroll Updater",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// ResponseHeadersRead lets the body stream as it arrives instead of being buffered whole.
        /// A non-success status throws before the destination file is created.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string destinationPath)
        {
            using HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(10);

            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Null when the server sends no Content-Length, which switches the progress display to
            // a kilobyte count.
            long? totalBytes = response.Content.Headers.ContentLength;

            using Stream remoteStream = await response.Content.ReadAsStreamAsync();
            using FileStream fileStream = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                true);

            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;

            while ((bytesRead = await remoteStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalRead += bytesRead;

                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    // Multiplying by 100 as a long before dividing keeps whole-percent precision:
                    // 40,960 of 81,920 bytes gives 4,096,000 / 81,920 = 50. A body longer than
                    // announced is clamped to 100.
                    int percent = (int)((totalRead * 100L) / totalBytes.Value);

                    if (percent > 100)
                        percent = 100;

                    progressBarUpdate.Value = percent;
                    labelProgress.Text = percent + "%";
                }
                else
                {
                    // For example, 1,536,000 bytes read shows as 1,500 KB, grouped by the current
                    // culture.
                    long kbRead = totalRead / 1024;
                    labelProgress.Text = kbRead.ToString("N0") + " KB";
                }

                // Processes pending window messages so the label and bar repaint between chunks.
                Application.DoEvents();
            }
        }
        #endregion
    }
}
