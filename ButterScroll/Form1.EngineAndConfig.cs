/*
 * Connects the settings window to the running system. The in-memory AppConfigV3 is read into the
 * controls, read back out of them and saved. It is then put into effect by restarting the separate
 * engine process and by setting Windows wheel lines and pointer speed, the per-user Run entry,
 * global hotkeys and the tray menu. The _loadingUI flag marks stretches where controls are filled
 * from config, so their change handlers neither mark edits pending nor write back. ActiveProfile
 * is recomputed from _cfg on every access, so each method sees the profile selected at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ButterScroll.Config;

namespace ButterScroll
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Serves both as the value name under the Run key and as the title of every dialog and
        /// balloon.
        /// </summary>
        private const string AUTO_START_APP_NAME = "ButterScroll";
        // The Windows startup entry passes this flag, so a start with Windows stays in the tray.
        private const string STARTUP_ARGUMENT = "--startup";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the startup entry is per user.
        /// </summary>
        private const string RUN_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const int STARTUP_ENGINE_CHECK_DELAY_MS = 5000;
        private const int AUTO_REFRESH_INTERNAL_GAP_MS = 500;

        /// <summary>
        /// Attribute ids passed to DwmSetWindowAttribute by TryApplyTitleBarTheme: dark mode flag,
        /// caption colour and caption text colour.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// The HRESULT it returns is not checked by any caller here.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Update-check timings in milliseconds: 15000 is 15 s, 6*60*60*1000 = 21,600,000 is six
        /// hours, 5*60*1000 = 300,000 is five minutes.
        /// </summary>
        private readonly int _autoUpdateStartupDelayMs = 15000;
        private readonly int _autoUpdateNormalMs = 6 * 60 * 60 * 1000;
        private readonly int _autoUpdateRetryMs = 5 * 60 * 1000;

        /// <summary>
        /// The whole app config. ReloadConfig replaces it, SaveUiToConfig writes into it, and
        /// ConfigStore.Save persists it.
        /// </summary>
        private AppConfigV3 _cfg;
        private GeneralConfig _generalCfg;
        private AboutForm _aboutForm;

        private System.Windows.Forms.Timer _autoRefreshTimer;
        private System.Windows.Forms.Timer _startupEngineCheckTimer;
        private System.Windows.Forms.Timer _updateTimer;
        private bool _autoRefreshPending;
        private bool _autoRefreshInProgress;
        private bool _startupEngineCheckCompleted;
        private bool _autoUpdateFirstTick = true;
        private bool _checkingUpdates;
        private bool _isExiting;
        /// <summary>
        /// True while controls are being filled from config; MarkPending, TrackBar_ValueChanged and
        /// the profile, default and animation handlers return early while it is set.
        /// </summary>
        private bool _loadingUI;
        /// <summary>
        /// Until this is true, ShowMainWindowSafely only records a request in _pendingShowRequest,
        /// and checkBoxEnable_CheckedChanged and LayoutControl_Changed do nothing.
        /// </summary>
        private bool _uiReady;
        private bool _pendingShowRequest;
        /// <summary>
        /// Read and cleared by buttonApply_Click, which then offers a restart when the chosen
        /// startup mode differs from the current elevation.
        /// </summary>
        private bool _startupModeChanged;
        private DateTime _lastAutoRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// GetCommandLineArgs puts the program path first, so Skip(1) looks only at real arguments;
        /// "--STARTUP" matches too.
        /// </summary>
        private readonly bool _startToTray = Environment.GetCommandLineArgs().Skip(1).Contains(STARTUP_ARGUMENT, StringComparer.OrdinalIgnoreCase);

        // Hotkey ids registered with Windows, and the profile each one switches to.
        private readonly Dictionary<int, string> _hotkeyProfiles = new Dictionary<int, string>();

        // In the order of comboBoxAnimationType's items.
        private static readonly (int SpeedPx, int DurationMs, int EasingTail, string Easing)[] AnimationPresets =
        {
            (120, 400, 50, "EaseOutCubic"),
            (160, 250, 30, "EaseOutQuad"),
            (90, 600, 70, "EaseOutQuint"),
            (120, 300, 0, "Linear")
        };

        /// <summary>The selected profile, else the default one.</summary>
        private Profile ActiveProfile =>
            _cfg.Profiles.TryGetValue(_cfg.App.SelectedProfile ?? "", out var selected)
                ? selected
                : _cfg.Profiles.Values.FirstOrDefault(p => p.IsDefault) ?? _cfg.Profiles.Values.First();

        /// <summary>
        /// Finds the key whose value equals ActiveProfile. ActiveProfile is re-evaluated for every
        /// entry tested, and it always yields one of the dictionary's values, so First finds a
        /// match unless the dictionary is empty.
        /// </summary>
        private string ActiveProfileName => _cfg.Profiles.First(kv => kv.Value == ActiveProfile).Key;

        // ENGINE
        private static void KillRunningEngine()
        {
            // Both the current and the older engine process names are stopped, whichever one is
            // running.
            foreach (var name in new[] { "ScrollEngine", "ButterScrollEngine" })
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Waits at most 3 s for the exit; a timeout is not treated as a failure.
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                    catch
                    {
                        // It may have exited on its own meanwhile.
                    }
                    finally
                    {
                        // Every Process returned is disposed, whether or not the kill succeeded.
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the engine that sits beside ButterScroll on the engine config; an install that still
        /// has the older engine name is started under that name.
        /// </summary>
        private static void LaunchEngine()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // ButterScrollEngine.exe is preferred and ScrollEngine.exe is the fallback; if neither
            // exists, the exception reaches the caller, where StartScrollEngine shows it and
            // SilentStartScrollEngine swallows it.
            string exe = new[] { "ButterScrollEngine.exe", "ScrollEngine.exe" }
                .Select(n => Path.Combine(dir, n))
                .FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("ButterScrollEngine.exe was not found beside ButterScroll.", "ButterScrollEngine.exe");

            // The engine config path is wrapped in quotes so a folder with spaces arrives as one
            // argument; the using block disposes only the Process object, and the started engine
            // keeps running.
            using (Process.Start(new ProcessStartInfo(exe, "\"" + ConfigStore.GetEngineConfigPath() + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = dir
            }))
            {
            }
        }

        private void StartScrollEngine()
        {
            try
            {
                LaunchEngine();
            }
            catch (Exception ex)
            {
                // On any launch failure, including a missing engine file, the message is shown and
                // the engine simply stays stopped.
                ButterDialog.ShowError(this,
                    "Failed to start the scroll engine:\n\n" + ex.Message,
                    AUTO_START_APP_NAME,
                    GetDialogTheme(),
                    500,
                    220);
            }
        }

        private void SilentStartScrollEngine()
        {
            // Every launch failure is swallowed, with no dialog.
            try { LaunchEngine(); } catch { }
        }

        private void StopScrollProcess()
        {
            KillRunningEngine();
            // The label is refreshed after the kill, so it reflects the processes found
            // afterwards.
            UpdateEngineStatusLabel();
        }

        private void SilentStopScrollProcess()
        {
            try { KillRunningEngine(); } catch { }
        }

        private void UpdateEngineStatusLabel()
        {
            labelEngineStatus.Text = IsEngineRunning() ? "Scroll engine: running" : "Scroll engine: stopped";
        }

        private void EnsureStartupEntryMatchesConfig()
        {
            try
            {
                // CreateSubKey opens the Run key for writing, creating it if absent; any registry
                // failure falls to the empty catch, and the entry stays as it was.
                using var key = Registry.CurrentUser.CreateSubKey(RUN_KEY_PATH);
                // A missing StartWithWindows object counts as off.
                if (_cfg.App.StartWithWindows?.Enabled == true)
                {
                    // The entry is the quoted program path followed by --startup, so a start with
                    // Windows sets _startToTray.
                    key.SetValue(AUTO_START_APP_NAME, "\"" + Application.ExecutablePath + "\" " + STARTUP_ARGUMENT);
                }
                else if (key.GetValue(AUTO_START_APP_NAME) != null)
                {
                    // The value is deleted only when present, so turning auto-start off on a
                    // machine without the entry writes nothing.
                    key.DeleteValue(AUTO_START_APP_NAME, false);
                }
            }
            catch
            {
            }
        }

        // WINDOWS MOUSE SETTINGS
        private void ApplySetpointsForCurrentProfile()
        {
            // Both Windows set-points come from the active profile's System settings, so switching
            // profile changes them system-wide.
            WinSystem.SetWheelScrollLines(ActiveProfile.System.WheelLines);
            WinSystem.SetMouseSpeed(ActiveProfile.System.PointerSpeed);
        }

        private void ApplyGlobalBaseline()
        {
            // Without a stored baseline, nothing is restored and the Windows settings are left as
            // they are.
            var baseline = _cfg.App.Global?.Baseline;
            if (baseline == null)
                return;

            WinSystem.SetWheelScrollLines(baseline.WheelLines);
            WinSystem.SetMouseSpeed(baseline.PointerSpeed);
        }

        private void ApplyGlobalBaselineFromTrayMenu()
        {
            ApplyGlobalBaseline();
            ShowTrayBalloon("Windows scroll and pointer settings restored.");
        }

        // Without a notification area to draw in, the balloon is simply not shown.
        private void ShowTrayBalloon(string text)
        {
            // The balloon shows for 5000 ms, titled with the app name.
            try { notifyIconButterScroll.ShowBalloonTip(5000, AUTO_START_APP_NAME, text, ToolTipIcon.Info); } catch { }
        }

        // TRIAL
        private void RefreshTrialStatus()
        {
            // Activation wins over expiry, and expiry over the day count, so an activated copy
            // never shows trial text.
            labelTrialStatus.Text = LicenseManager.IsActivated ? "Activated ✔"
                : LicenseManager.IsTrialExpired() ? "Trial Expired ⛔"
                : "Trial: " + LicenseManager.TrialDaysLeft() + " days left";
        }

        private void ScheduleTrialReminderBubble()
        {
            // Only a running trial gets a reminder.
            if (LicenseManager.IsActivated || LicenseManager.IsTrialExpired())
                return;

            // One-shot timer: it fires 3 s after scheduling and disposes itself on its first tick,
            // so the balloon appears at most once, and not at all once exiting has begun.
            var timer = new System.Windows.Forms.Timer { Interval = 3000 };
            timer.Tick += (_, __) =>
            {
                timer.Dispose();
                if (!_isExiting)
                    ShowTrayBalloon("Trial: " + LicenseManager.TrialDaysLeft() + " days left.");
            };
            timer.Start();
        }

        // CONFIG <-> UI
        private void PopulateProfileCombo()
        {
            // The previous flag is restored rather than cleared, so a caller that is already
            // loading stays in its loading stretch after the combo is refilled.
            bool wasLoading = _loadingUI;
            _loadingUI = true;
            comboBoxProfileName.Items.Clear();
            comboBoxProfileName.Items.AddRange(_cfg.Profiles.Keys.ToArray<object>());
            // Because _loadingUI is set, this selection does not run
            // comboBoxProfileName_SelectedIndexChanged's body.
            comboBoxProfileName.SelectedItem = ActiveProfileName;
            _loadingUI = wasLoading;
        }

        private void EnsureDefaultProfileForBasic()
        {
            // Profile fixing applies only in basic mode, where the default profile is always the
            // one in use.
            if (_cfg.App.Mode != "basic")
                return;

            // If no profile is marked default, the first one in dictionary order becomes default;
            // an empty dictionary would throw here.
            if (!_cfg.Profiles.Values.Any(p => p.IsDefault))
                _cfg.Profiles.Values.First().IsDefault = true;

            _cfg.App.SelectedProfile = _cfg.Profiles.First(kv => kv.Value.IsDefault).Key;
        }

        private static void SetTrackBar(TrackBar trackBar, int value)
        {
            // Clamps into the trackbar's range, because assigning an out-of-range Value throws;
            // for a range 1 to 20, a stored 35 shows as 20.
            trackBar.Value = Math.Max(trackBar.Minimum, Math.Min(trackBar.Maximum, value));
        }

        private void LoadUiFromConfig()
        {
            // Left set on purpose: LoadProfileToUi clears it at its end, which also closes this
            // method's loading stretch.
            _loadingUI = true;
            // Only "advanced" selects index 1; any other text, null included, shows basic mode.
            comboBoxMode.SelectedIndex = _cfg.App.Mode == "advanced" ? 1 : 0;
            checkBoxEnableProfiles.Checked = _cfg.App.UseProfiles;
            checkBoxAutoStart.Checked = _cfg.App.StartWithWindows?.Enabled == true;
            // "Admin" in any case selects index 1; anything else, or no setting, shows Normal.
            comboBoxStartupMode.SelectedIndex = string.Equals(_cfg.App.StartWithWindows?.Mode, "Admin", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            LoadProfileToUi();
        }

        /// <summary>
        /// Shows the active profile's own settings; the window-wide boxes keep what is on screen,
        /// applied or not.
        /// </summary>
        private void LoadProfileToUi()
        {
            // Set here as well because the profile combo handler calls this method on its own.
            _loadingUI = true;
            var p = ActiveProfile;
            var s = p.Scroll;

            comboBoxProfileName.SelectedItem = ActiveProfileName;

            checkBoxEnable.Checked = s.Enabled;
            SetTrackBar(trackBarSpeed, s.SpeedPx);
            SetTrackBar(trackBarScrollDownSpeed, s.DownAccel);
            SetTrackBar(trackBarScrollUpSpeed, s.UpAccel);
            SetTrackBar(trackBarAccelerationDelta, s.AccelDelta);
            SetTrackBar(trackBarAccelerationMax, s.AccelMax);
            SetTrackBar(trackBarScrollDuration, s.DurationMs);
            SetTrackBar(trackBarEasingTail, s.EasingTail);
            checkBoxReverseWheel.Checked = s.Reverse;
            // FindIndex gives -1 for an easing name that matches no preset, so nothing is
            // selected; SaveUiToConfig then keeps the stored name.
            comboBoxAnimationType.SelectedIndex = Array.FindIndex(AnimationPresets, a => a.Easing == s.EasingName);

            SetTrackBar(trackBarLinesToScroll, p.System.WheelLines);
            SetTrackBar(trackBarMousePointerSpeed, p.System.PointerSpeed);
            checkBoxMakeDefault.Checked = p.IsDefault;
            checkBoxEnableHotKey.Checked = p.HotkeyEnabled;
            checkBoxEnableHotKey.Text = string.IsNullOrEmpty(p.Hotkey) ? "Hotkey" : "Hotkey: " + p.Hotkey;

            LoadAppFilterToUI(p);
            // Trackbar ValueChanged events raised while filling have been ignored; from here on,
            // edits mark the window pending.
            _loadingUI = false;
        }

        private void SaveUiToConfig()
        {
            // The profile is fetched once, so every field below lands on the same profile.
            var p = ActiveProfile;
            // Index 1 saves as "advanced"; anything else, including no selection, saves as
            // "basic".
            _cfg.App.Mode = comboBoxMode.SelectedIndex == 1 ? "advanced" : "basic";
            _cfg.App.UseProfiles = checkBoxEnableProfiles.Checked;
            // A fresh StartWithWindows record is written on every save; index 1 means "Admin".
            _cfg.App.StartWithWindows = new StartWithWindows(checkBoxAutoStart.Checked, comboBoxStartupMode.SelectedIndex == 1 ? "Admin" : "Normal");

            int preset = comboBoxAnimationType.SelectedIndex;
            // A with-expression copies the record, so Scroll fields not listed here keep their
            // stored values.
            p.Scroll = p.Scroll with
            {
                Enabled = checkBoxEnable.Checked,
                SpeedPx = trackBarSpeed.Value,
                DownAccel = trackBarScrollDownSpeed.Value,
                UpAccel = trackBarScrollUpSpeed.Value,
                AccelDelta = trackBarAccelerationDelta.Value,
                AccelMax = trackBarAccelerationMax.Value,
                DurationMs = trackBarScrollDuration.Value,
                EasingTail = trackBarEasingTail.Value,
                EasingName = preset >= 0 ? AnimationPresets[preset].Easing : p.Scroll.EasingName,
                Reverse = checkBoxReverseWheel.Checked
            };
            // Windows set-points are replaced as a whole from the two trackbars.
            p.System = new SystemSetpoints(trackBarLinesToScroll.Value, trackBarMousePointerSpeed.Value);

            // The list box holds the list of the chosen filter mode.
            bool included = comboBoxAppFilter.SelectedIndex == 1;
            // Only the list of the chosen mode is replaced; the other mode's list stays as last
            // saved.
            var apps = listBoxExcludedApps.Items.Cast<string>().ToList();
            p.AppFilterMode = included ? "Included" : "Excluded";
            if (included)
                p.IncludedApps = apps;
            else
                p.ExcludedApps = apps;
            // The decimal in the up-down box is cast to int, dropping any fraction.
            p.OtherAppsLinesToScroll = (int)upDownOtherAppsLtoS.Value;
            p.HotkeyEnabled = checkBoxEnableHotKey.Checked;
        }

        /// <summary>
        /// Restarts the engine on a fresh engine config when the active profile is enabled, else leaves
        /// it stopped; the tray text, tray item and status label follow.
        /// </summary>
        private void RestartEngineForActiveProfile()
        {
            // Read before stopping, so the decision and the tray text use the same value.
            bool enabled = ActiveProfile.Scroll.Enabled;
            // The engine is always stopped first, so a disabled profile leaves no engine running
            // and an enabled one never gets a second copy.
            SilentStopScrollProcess();
            if (enabled)
            {
                // Written before launch because the engine receives this config's path on its
                // command line.
                ConfigStore.WriteEngineConfig(ActiveProfile);
                StartScrollEngine();
            }

            notifyIconButterScroll.Text = enabled ? "ButterScroll is running" : "ButterScroll is disabled";
            menuItemStatus.Text = enabled ? "Disable ButterScroll" : "Enable ButterScroll";
            UpdateEngineStatusLabel();
        }

        /// <summary>
        /// Puts the current config into effect: saved with its backup, the engine restarted on a fresh
        /// engine config when enabled, then the Windows set-points, startup entry, hotkeys and tray menu.
        /// </summary>
        private void ApplyConfigToSystem()
        {
            // Saved before the engine restarts; the backup is taken only after the restart has
            // been attempted.
            ConfigStore.Save(_cfg);
            RestartEngineForActiveProfile();
            ConfigStore.BackupNow();

            ApplySetpointsForCurrentProfile();
            EnsureStartupEntryMatchesConfig();
            // Hotkeys and the tray menu are rebuilt last because they read UseProfiles and the
            // profile list from the config just saved.
            RebuildGlobalHotkeys();
            RebuildTrayProfileSelector();
            UpdateTrayProfileMenuEnabled();
        }

        private void ReloadConfig(AppConfigV3 cfg)
        {
            _cfg = cfg;
            // The combo is filled before the basic-mode default fix, so it may select the wrong
            // profile for a moment; LoadUiFromConfig then selects the corrected one.
            PopulateProfileCombo();
            EnsureDefaultProfileForBasic();
            LoadUiFromConfig();
            ApplyModeLayout();
            ApplyConfigToSystem();
            // Everything on screen now matches the applied config, so nothing is pending.
            UnmarkPending();
        }

        private void EnableUIControls(bool enabled)
        {
            // Only the scroll animation and app-filter controls follow the Enable box; profile,
            // mode and Windows set-point controls stay usable.
            foreach (var control in new Control[]
            {
                trackBarSpeed, trackBarScrollDownSpeed, trackBarScrollUpSpeed, trackBarAccelerationDelta,
                trackBarAccelerationMax, checkBoxReverseWheel, labelReverseWheel, comboBoxAnimationType,
                trackBarScrollDuration, trackBarEasingTail, comboBoxAppFilter, listBoxExcludedApps,
                buttonAddApp, buttonRemoveApp, upDownOtherAppsLtoS
            })
            {
                control.Enabled = enabled;
            }
        }

        private void MarkPending()
        {
            // Filling controls from config is not an edit, so the pending label stays hidden.
            if (_loadingUI)
                return;

            labelPendingApply.Visible = true;
        }

        private void UnmarkPending()
        {
            labelPendingApply.Visible = false;
        }

        private void UpdateOtherAppsLinesVisibility()
        {
            // Index 1 is Included mode, the only mode in which the lines-to-scroll box for other
            // apps is shown.
            bool included = comboBoxAppFilter.SelectedIndex == 1;
            upDownOtherAppsLtoS.Visible = included;
            labelOtherAppsLtoS.Visible = included;
        }

        private void UpdateListBoxExtent()
        {
            listBoxExcludedApps.HorizontalScrollbar = true;
            // Sets the scroll width to the widest item's rendered text plus 8 px;
            // DefaultIfEmpty(0) gives 0 for an empty list instead of letting Max throw.
            listBoxExcludedApps.HorizontalExtent = listBoxExcludedApps.Items.Cast<object>()
                .Select(item => TextRenderer.MeasureText(item.ToString(), listBoxExcludedApps.Font).Width + 8)
                .DefaultIfEmpty(0)
                .Max();
        }

        // WINDOW AND TRAY
        private void FitToWorkingArea(int margin)
        {
            // Uses the working area, excluding the taskbar, of the screen that holds most of the
            // window.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // The height is capped first so the position clamps below can always keep a margin on
            // both sides.
            if (Height > area.Height - 2 * margin)
                Height = area.Height - 2 * margin;

            // Clamps into [area.Left + margin, area.Right - Width - margin]; for a 1920-wide area,
            // an 800-wide window, margin 10 and Left 1500, min(1500, 1110) = 1110, then max(10,
            // 1110) = 1110.
            Left = Math.Max(area.Left + margin, Math.Min(Left, area.Right - Width - margin));
            Top = Math.Max(area.Top + margin, Math.Min(Top, area.Bottom - Height - margin));
        }

        private void ShowMainWindowSafely()
        {
            // Before the UI is ready, the request is only remembered.
            if (!_uiReady)
            {
                _pendingShowRequest = true;
                return;
            }

            ShowInTaskbar = true;
            Show();
            // Normal state restores a minimized window after it is shown.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void notifyIconButterScroll_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowMainWindowSafely();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            // Only hides the window; the app keeps running behind the tray icon.
            Hide();
            notifyIconButterScroll.Visible = true;
        }

        private void RebuildTrayProfileSelector()
        {
            // Clearing the old items drops their click handlers with them.
            menuItemProfiles.DropDownItems.Clear();
            foreach (var name in _cfg.Profiles.Keys)
            {
                var item = new ToolStripMenuItem(name) { Checked = name == ActiveProfileName };
                // Each iteration captures its own name, so every item switches to its own profile.
                item.Click += (_, __) => SwitchToProfile(name);
                menuItemProfiles.DropDownItems.Add(item);
            }
        }

        private void UpdateTrayProfileMenuEnabled()
        {
            // Tray switching follows the same rule as hotkeys: profiles on and trial not expired.
            menuItemProfiles.Enabled = _cfg.App.UseProfiles && !LicenseManager.IsTrialExpired();
        }

        private void SwitchToProfile(string name)
        {
            // A name no longer in the config, such as one from a stale menu, is ignored.
            if (!_cfg.Profiles.ContainsKey(name))
                return;

            _cfg.App.SelectedProfile = name;
            // Refilling the controls from config discards any unapplied edits on screen before the
            // switch is applied.
            LoadUiFromConfig();
            ApplyConfigToSystem();
            UnmarkPending();
        }

        // HOTKEYS
        private void RebuildGlobalHotkeys()
        {
            // All previously registered ids are released first, so ids can restart at 1 without
            // clashing.
            foreach (int id in _hotkeyProfiles.Keys)
                NativeMethods.UnregisterHotKey(Handle, id);
            _hotkeyProfiles.Clear();

            // With profiles off or the trial expired, the map stays empty and no hotkeys are
            // registered.
            if (!_cfg.App.UseProfiles || LicenseManager.IsTrialExpired())
                return;

            int nextId = 0;
            foreach (var kv in _cfg.Profiles.Where(kv => kv.Value.HotkeyEnabled))
            {
                // The id advances for every hotkey-enabled profile, even one that then fails, so
                // ids run 1, 2, 3… in profile order.
                nextId++;
                if (TryParseHotkey(kv.Value.Hotkey, out uint modifiers, out Keys key) &&
                    NativeMethods.RegisterHotKey(Handle, nextId, modifiers, (uint)key))
                {
                    // Only successful registrations are mapped; an unparsable text, or a
                    // combination RegisterHotKey refuses, leaves that profile without a hotkey and
                    // with no message.
                    _hotkeyProfiles[nextId] = kv.Key;
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            // For WM_HOTKEY, WParam carries the id given to RegisterHotKey; ids not in the map are
            // ignored.
            if (m.Msg == NativeMethods.WM_HOTKEY && _hotkeyProfiles.TryGetValue(m.WParam.ToInt32(), out var name))
                SwitchToProfile(name);

            // Every message, hotkeys included, still reaches the base form.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Reads a combination such as "Ctrl+Alt+1": at least one modifier and exactly one other key.
        /// </summary>
        private static bool TryParseHotkey(string text, out uint modifiers, out Keys key)
        {
            modifiers = 0;
            key = Keys.None;
            // Null, empty or blank text is rejected before any splitting.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Splits on '+' and trims, so "Ctrl + Alt + 1" parses like "Ctrl+Alt+1".
            foreach (var part in text.Split('+').Select(x => x.Trim()))
            {
                switch (part.ToLowerInvariant())
                {
                    // Bit values are the RegisterHotKey modifier flags: Alt 0x1, Control 0x2,
                    // Shift 0x4, Win 0x8; repeating a modifier just sets the same bit again.
                    case "alt": modifiers |= 0x1; break;
                    case "ctrl": case "control": modifiers |= 0x2; break;
                    case "shift": modifiers |= 0x4; break;
                    case "win": modifiers |= 0x8; break;
                    default:
                        // Digits name the number-row keys; other numbers are not key names.
                        string name = part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part;
                        // Rejects a second key, an empty part such as the one in "Ctrl++", a
                        // multi-digit number that Enum.TryParse would read as a raw value, and
                        // unknown names; names match in any case, so "f5" gives F5.
                        if (key != Keys.None || part.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out key))
                            return false;
                        break;
                }
            }

            // "Ctrl+Alt+1" gives 0x2 | 0x1 = 0x3 with Keys.D1; "Ctrl+Alt" has no key and "A" has
            // no modifier, so both return false.
            return modifiers != 0 && key != Keys.None;
        }

        // TRACKBARS AND THEME
        private void TrackBar_KeyFix(object sender, KeyEventArgs e)
        {
            // Up and Down move a horizontal trackbar the way Right and Left do.
            if (!(sender is TrackBar t) || t.Orientation != Orientation.Horizontal ||
                (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down))
                return;

            // Up adds SmallChange and Down subtracts it, clamped to the trackbar's range.
            SetTrackBar(t, t.Value + (e.KeyCode == Keys.Up ? t.SmallChange : -t.SmallChange));
            // Marking the key handled and suppressed stops the trackbar from handling the same key
            // itself, so the value moves once.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void TrackBar_ValueChanged(object sender, EventArgs e)
        {
            if (!_loadingUI)
                MarkPending();
        }

        /// <summary>
        /// Same DWM title bar colouring as ButterDialog: skipped without a handle, failures swallowed,
        /// and 0xFFFFFFFF handing the caption colours back to DWM in light mode.
        /// </summary>
        private void TryApplyTitleBarTheme()
        {
            try
            {
                // Without a window handle there is nothing to colour; the next call after the
                // handle exists does it.
                if (!IsHandleCreated)
                    return;

                bool isDark = ButterScrollThemeManager.IsDarkThemeActive(_generalCfg?.Theme);
                int useImmersiveDarkMode = isDark ? 1 : 0;
                // ToWin32 gives the COLORREF layout Windows expects; in light mode, 0xFFFFFFFF is
                // sent for both caption and text colour.
                int captionColor = isDark ? ColorTranslator.ToWin32(ButterScrollThemeManager.ThemeDarkSurfaceBack) : unchecked((int)0xFFFFFFFF);
                int textColor = isDark ? ColorTranslator.ToWin32(Color.White) : unchecked((int)0xFFFFFFFF);

                // Each attribute is an int, so the size passed is 4 bytes.
                DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, Marshal.SizeOf<int>());
                DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref captionColor, Marshal.SizeOf<int>());
                DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR, ref textColor, Marshal.SizeOf<int>());
            }
            catch
            {
            }
        }

        private void ApplyButtonImagesForTheme()
        {
            bool isDark = ButterScrollThemeManager.IsDarkThemeActive(_generalCfg?.Theme);
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            // The info icon comes from the form's resources under a per-theme key; a missing
            // resource yields null and leaves the buttons without an image.
            var image = (Image)resources.GetObject(isDark ? "infoDark" : "infoLight");

            foreach (var button in new[] { buttonModeInfo, buttonStartUpModeInfo, buttonAnimationInfo, buttonAppFilterInfo })
                button.Image = image;
        }

        /// <summary>
        /// generalconfig.json is where the general settings are edited, so a change on disk is applied
        /// while ButterScroll runs, on the window's thread.
        /// </summary>
        private void WatchGeneralConfig()
        {
            // Watches only the general config's file name inside its folder, not the whole folder.
            var watcher = new FileSystemWatcher(GeneralConfigStore.GetFolderPath(), Path.GetFileName(GeneralConfigStore.GetFilePath()))
            {
                // SynchronizingObject marshals the watcher's events onto the window's thread, so
                // the handler can touch controls.
                SynchronizingObject = this,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
            };
            // Each event reloads the whole file and passes the result to OnGeneralConfigChanged;
            // one save may raise several events and so several reloads.
            FileSystemEventHandler reload = (_, __) => OnGeneralConfigChanged(GeneralConfigStore.LoadOrCreate());
            watcher.Changed += reload;
            watcher.Created += reload;
            // Renamed also triggers a reload, covering editors that save by renaming a temporary
            // file onto this name.
            watcher.Renamed += (s, e) => reload(s, e);
            watcher.EnableRaisingEvents = true;
            // The form's components container keeps a reference to the watcher.
            components.Add(watcher);
        }

        // SCROLLING ON/OFF
        private void checkBoxEnable_CheckedChanged(object sender, EventArgs e)
        {
            // The dependent controls follow the box even while loading, so a disabled profile
            // opens with its controls greyed out.
            EnableUIControls(checkBoxEnable.Checked);

            // While the window loads, the box only shows the config.
            if (_loadingUI || !_uiReady)
                return;

            // Unlike other edits, this takes effect at once without Apply: only Enabled is changed
            // and saved, and other edits on screen stay pending.
            ActiveProfile.Scroll = ActiveProfile.Scroll with { Enabled = checkBoxEnable.Checked };
            ConfigStore.Save(_cfg);
            RestartEngineForActiveProfile();
            // Windows set-points are applied only when scrolling is switched on.
            if (checkBoxEnable.Checked)
                ApplySetpointsForCurrentProfile();
        }
    }
}
