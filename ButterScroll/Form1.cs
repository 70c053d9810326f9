/*
 * Handles the settings form's background upkeep: theming, delayed scroll engine restarts, update
 * checks, tab order and the app filter list. Wake and unlock requests go through
 * RequestAutoRefresh, which arms a one-shot timer. Its tick stops the engine, waits, writes the
 * active profile and starts the engine again. A check 1.2 seconds later restarts the engine if it
 * is not running. A one-time startup health check gives way to any refresh, and a refresh cancels
 * it. The flags _autoRefreshPending, _autoRefreshInProgress, _isExiting and _checkingUpdates are
 * shared by these timers and tasks, which all run on the UI thread.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Principal;
using ButterScroll.Config;

namespace ButterScroll
{
    public partial class Form1 : Form
    {
        // Theme
        private void ApplyInitialThemeEarly()
        {
            // Loads the general settings, creating them if absent, before any colour is chosen,
            // because every choice below reads _generalCfg.Theme and GetDialogTheme depends on
            // this field being set.
            _generalCfg = GeneralConfigStore.LoadOrCreate();

            // The stored theme value becomes one dark/light flag here. It drives both the form
            // colours and the info button colours below.
            bool isDark = ButterScrollThemeManager.IsDarkThemeActive(_generalCfg.Theme);

            // Kill Win11 dark caption + Win11 Classic white flash at creation
            BackColor = isDark ? ButterScrollThemeManager.ThemeDarkFormBack : ButterScrollThemeManager.ThemeLightFormBack;
            ForeColor = isDark ? ButterScrollThemeManager.ThemeDarkText : ButterScrollThemeManager.ThemeLightText;

            // The three info buttons are recoloured after ApplyTheme, so the colours assigned
            // below are the last ones this method sets on them.
            ButterScrollThemeManager.ApplyTheme(this, _generalCfg.Theme);

            // Info buttons use the dark surface colour in dark mode and a fixed
            // WhiteSmoke/SteelBlue pair otherwise, not the form's own colours.
            Color themedInfoBack = isDark ? ButterScrollThemeManager.ThemeDarkSurfaceBack : Color.WhiteSmoke;
            Color themedInfoFore = isDark ? ButterScrollThemeManager.ThemeDarkText : Color.SteelBlue;

            buttonAnimationInfo.BackColor = themedInfoBack;
            buttonAnimationInfo.ForeColor = themedInfoFore;

            buttonStartUpModeInfo.BackColor = themedInfoBack;
            buttonStartUpModeInfo.ForeColor = themedInfoFore;

            buttonAppFilterInfo.BackColor = themedInfoBack;
            buttonAppFilterInfo.ForeColor = themedInfoFore;

            // Button images depend on the theme and are applied again whenever the theme changes,
            // as OnGeneralConfigChanged does.
            ApplyButtonImagesForTheme();

            // Kill Win11 Classic white caption flash
            TryApplyTitleBarTheme();
        }

        /// <summary>
        /// Every ButterDialog call in this class takes its theme from here, so dialogs follow the
        /// current setting even after OnGeneralConfigChanged replaces _generalCfg.
        /// </summary>
        private string GetDialogTheme()
        {
            return _generalCfg.Theme;
        }

        /// <summary>
        /// Tears down the one-shot startup check timer. With no timer the null checks make this a
        /// no-op, and errors are swallowed so callers such as Dispose and RequestAutoRefresh carry
        /// on.
        /// </summary>
        private void StopStartupEngineHealthCheckTimer()
        {
            try
            {
                _startupEngineCheckTimer?.Stop();
                _startupEngineCheckTimer?.Dispose();
                _startupEngineCheckTimer = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels a scheduled auto-refresh. The finally clears _autoRefreshPending even if
        /// stopping throws, because RequestAutoRefresh returns early for as long as that flag stays
        /// set.
        /// </summary>
        private void StopAutoRefreshTimer()
        {
            try
            {
                _autoRefreshTimer?.Stop();
                _autoRefreshTimer?.Dispose();
                _autoRefreshTimer = null;
            }
            catch
            {
            }
            finally
            {
                _autoRefreshPending = false;
            }
        }

        /// <summary>
        /// Converts the configured delay to milliseconds. A missing config or a negative value
        /// gives 0. Example: 3 seconds gives 3000 ms and -5 gives 0.
        /// </summary>
        private int GetAutoRefreshDelayMs()
        {
            int seconds = _generalCfg?.AutoRefreshDelaySeconds ?? 0;
            if (seconds < 0)
            {
                seconds = 0;
            }

            return seconds * 1000;
        }

        /// <summary>
        /// Shared gate for the request and the timer tick. No refresh runs while exiting, when the
        /// setting is off, after the trial ends, or when the active profile has scrolling disabled.
        /// </summary>
        private bool CanAutoRefreshNow()
        {
            if (_isExiting)
            {
                return false;
            }

            if (_generalCfg == null || !_generalCfg.AutoRefreshSmoothScrolling)
            {
                return false;
            }

            if (LicenseManager.IsTrialExpired())
            {
                return false;
            }

            if (!ActiveProfile.Scroll.Enabled)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Schedules at most one engine restart. Calls from other threads are re-posted to the UI
        /// thread, so the flags and the WinForms timer are only touched there.
        /// </summary>
        private void RequestAutoRefresh(string reason)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => RequestAutoRefresh(reason)));
                return;
            }

            if (!CanAutoRefreshNow())
            {
                return;
            }

            // A request that arrives while one is waiting or running is dropped, not queued.
            if (_autoRefreshPending || _autoRefreshInProgress)
            {
                return;
            }

            // Requests within 10 seconds of the last successful restart are dropped, and MinValue
            // means no restart has happened yet. Example: an unlock 4 seconds after a
            // wake-triggered restart returns here.
            if (_lastAutoRefreshUtc != DateTime.MinValue &&
                (DateTime.UtcNow - _lastAutoRefreshUtc).TotalMilliseconds < 10000)
            {
                return;
            }

            // The startup health check is cancelled so it cannot start the engine in the middle of
            // this restart. ScheduleStartupEngineHealthCheck also refuses to arm while a refresh
            // is pending.
            StopStartupEngineHealthCheckTimer();
            StopAutoRefreshTimer();
            // Pending is set before the timer starts, so any request arriving during the delay is
            // rejected by the check above.
            _autoRefreshPending = true;

            _autoRefreshTimer = new System.Windows.Forms.Timer();
            // A delay of 0 becomes 1 ms because a WinForms timer interval must be at least 1, so
            // the tick fires almost at once.
            _autoRefreshTimer.Interval = Math.Max(1, GetAutoRefreshDelayMs());
            _autoRefreshTimer.Tick += AutoRefreshTimer_Tick;
            _autoRefreshTimer.Start();
        }

        /// <summary>
        /// This is async void because it is an event handler. While it waits at the await,
        /// _autoRefreshInProgress is what keeps a second refresh out.
        /// </summary>
        private async void AutoRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping the timer first makes it fire only once. It also clears
            // _autoRefreshPending, and _autoRefreshInProgress takes over that role below.
            StopAutoRefreshTimer();

            if (!CanAutoRefreshNow())
            {
                return;
            }

            if (_autoRefreshInProgress)
            {
                return;
            }

            _autoRefreshInProgress = true;

            try
            {
                SilentStopScrollProcess();

                await Task.Delay(AUTO_REFRESH_INTERNAL_GAP_MS);

                // The gates are checked again because exiting, trial expiry or disabling scrolling
                // can happen during the await. Returning here leaves the engine stopped.
                if (_isExiting || LicenseManager.IsTrialExpired() || !ActiveProfile.Scroll.Enabled)
                {
                    return;
                }

                // Every engine start in this class is preceded by writing the active profile to
                // the engine config.
                ConfigStore.WriteEngineConfig(ActiveProfile);
                SilentStartScrollEngine();
                // The 10-second throttle in RequestAutoRefresh counts from this moment. A start
                // that throws skips this line, so no hold-off follows a failure.
                _lastAutoRefreshUtc = DateTime.UtcNow;

                RunPostAutoRefreshVerification();
            }
            catch
            {
                // A restart that failed gets the same delayed second chance, so the engine is not
                // left stopped.
                RunPostAutoRefreshVerification();
            }
            finally
            {
                _autoRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Gives a second chance after a refresh. After 1.2 seconds it starts the engine only if
        /// the gates still pass and neither engine process name is found. Callers do not await it,
        /// so _autoRefreshInProgress is already false while it waits. Exceptions are swallowed
        /// because an async void method has no caller to receive them.
        /// </summary>
        private async void RunPostAutoRefreshVerification()
        {
            try
            {
                await Task.Delay(1200);

                if (_isExiting)
                {
                    return;
                }

                if (LicenseManager.IsTrialExpired())
                {
                    return;
                }

                if (!ActiveProfile.Scroll.Enabled)
                {
                    return;
                }

                if (!IsEngineRunning())
                {
                    ConfigStore.WriteEngineConfig(ActiveProfile);
                    SilentStartScrollEngine();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only resume from sleep triggers a refresh; suspend and other power mode changes are
        /// ignored.
        /// </summary>
        private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                RequestAutoRefresh("wake");
            }
        }

        /// <summary>
        /// Only a session unlock triggers a refresh; lock, logon and other switch reasons are
        /// ignored.
        /// </summary>
        private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                RequestAutoRefresh("unlock");
            }
        }

        /// <summary>
        /// Arms one delayed check that the engine came up. It runs at most once, guarded by
        /// _startupEngineCheckCompleted. It is skipped while an auto-refresh is pending or running,
        /// since that refresh restarts the engine itself.
        /// </summary>
        private void ScheduleStartupEngineHealthCheck()
        {
            if (_startupEngineCheckCompleted)
            {
                return;
            }

            if (_autoRefreshPending || _autoRefreshInProgress)
            {
                return;
            }

            StopStartupEngineHealthCheckTimer();

            _startupEngineCheckTimer = new System.Windows.Forms.Timer();
            _startupEngineCheckTimer.Interval = STARTUP_ENGINE_CHECK_DELAY_MS;
            _startupEngineCheckTimer.Tick += StartupEngineCheckTimer_Tick;
            _startupEngineCheckTimer.Start();
        }

        /// <summary>
        /// The check is marked done before anything else, so an exception or a disabled profile
        /// also ends it for good. Unlike the refresh path, it uses StartScrollEngine and then
        /// switches the tray text, menu item and status label to the running state.
        /// </summary>
        private void StartupEngineCheckTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                _startupEngineCheckTimer?.Stop();
                _startupEngineCheckTimer?.Dispose();
                _startupEngineCheckTimer = null;

                _startupEngineCheckCompleted = true;

                if (!ActiveProfile.Scroll.Enabled)
                {
                    return;
                }

                if (!IsEngineRunning())
                {
                    ConfigStore.WriteEngineConfig(ActiveProfile);
                    StartScrollEngine();
                    notifyIconButterScroll.Text = "ButterScroll is running";
                    menuItemStatus.Text = "Disable ButterScroll";
                    UpdateEngineStatusLabel();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes in a changed general config. The new object replaces _generalCfg and the theme and
        /// images are redone. Turning auto-refresh off cancels a pending refresh but not one
        /// already in progress. InitAutoUpdateTimer always rebuilds the update timer, so its
        /// schedule restarts from the startup delay.
        /// </summary>
        public void OnGeneralConfigChanged(GeneralConfig updated)
        {
            _generalCfg = updated;

            ButterScrollThemeManager.ApplyTheme(this, _generalCfg.Theme);
            ApplyButtonImagesForTheme();
            TryApplyTitleBarTheme();

            UpdateEngineStatusLabel();

            if (!_generalCfg.AutoRefreshSmoothScrolling)
            {
                StopAutoRefreshTimer();
            }

            InitAutoUpdateTimer();
        }

        /// <summary>
        /// Replaces any update timer with a new one whose first wait is _autoUpdateStartupDelayMs.
        /// While a fullscreen window is in front, a tick only sets the retry interval and skips the
        /// check. The first tick that gets past that switches the timer to _autoUpdateNormalMs.
        /// </summary>
        private void InitAutoUpdateTimer()
        {
            _updateTimer?.Stop();
            _updateTimer?.Dispose();
            _updateTimer = null;

            _autoUpdateFirstTick = true;

            if (_generalCfg == null)
            {
                return;
            }

            if (!_generalCfg.AutoCheckUpdates)
            {
                return;
            }

            _updateTimer = new System.Windows.Forms.Timer();
            _updateTimer.Interval = _autoUpdateStartupDelayMs;

            // The setting is checked on every tick, and a tick that finds it off stops and drops
            // the timer.
            _updateTimer.Tick += async (_, __) =>
            {
                if (_generalCfg == null || !_generalCfg.AutoCheckUpdates)
                {
                    StopAutoUpdateTimer();
                    return;
                }

                if (IsAnyFullscreenAppRunning())
                {
                    if (_updateTimer != null)
                    {
                        _updateTimer.Interval = _autoUpdateRetryMs;
                    }
                    return;
                }

                // _autoUpdateFirstTick stays true through fullscreen skips, so the normal interval
                // replaces the startup or retry interval on the first tick that reaches a check.
                if (_autoUpdateFirstTick)
                {
                    _autoUpdateFirstTick = false;

                    if (_updateTimer != null)
                    {
                        _updateTimer.Interval = _autoUpdateNormalMs;
                    }
                }

                await TryAutoCheckForUpdatesAsync();
            };

            _updateTimer.Start();
        }

        /// <summary>
        /// Stops and drops the update timer. The finally clears the field and resets
        /// _autoUpdateFirstTick even if disposal throws, so a later InitAutoUpdateTimer starts
        /// again from the startup delay.
        /// </summary>
        private void StopAutoUpdateTimer()
        {
            try
            {
                _updateTimer?.Stop();
                _updateTimer?.Dispose();
            }
            catch
            {
            }
            finally
            {
                _updateTimer = null;
                _autoUpdateFirstTick = true;
            }
        }

        /// <summary>
        /// A manual check skips the timer's gates and tells the result, up to date or the failure.
        /// </summary>
        private async Task TryAutoCheckForUpdatesAsync(bool manual = false)
        {
            // _checkingUpdates keeps timer checks and manual checks from overlapping. A manual
            // check made during an automatic one returns without any message.
            if (_checkingUpdates)
            {
                return;
            }

            _checkingUpdates = true;

            try
            {
                // An automatic check must pass four gates: the setting is on, there is no active
                // snooze, 24 hours have passed since the last successful check, and no window is
                // fullscreen. Example: a check at 08:00 UTC blocks a tick at 20:00, which is only
                // 12 hours later.
                if (_generalCfg == null || (!manual && !_generalCfg.AutoCheckUpdates))
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;

                if (!manual && _generalCfg.SnoozeUntilUtc.HasValue && now < _generalCfg.SnoozeUntilUtc.Value)
                {
                    return;
                }

                if (!manual && _generalCfg.LastUpdateCheckUtc.HasValue &&
                    now - _generalCfg.LastUpdateCheckUtc.Value < TimeSpan.FromHours(24))
                {
                    return;
                }

                if (!manual && IsAnyFullscreenAppRunning())
                {
                    return;
                }

                string currentVersion = "1.4.4";
                // An environment variable can override the address that the version text is read
                // from.
                string versionUrl = Environment.GetEnvironmentVariable("BUTTERSCROLL_VERSION_URL") ?? "https://updates.example/btversion.txt";

                using HttpClient client = new HttpClient();
                // A 6-second timeout bounds the wait. A timeout, HTTP failure or unparsable reply
                // all land in the catch.
                client.Timeout = TimeSpan.FromSeconds(6);

                string latest = (await client.GetStringAsync(versionUrl)).Trim();

                // System.Version compares each component as a number, so a 10 ranks above a 9 in
                // the same position.
                Version current = new Version(currentVersion);
                Version latestVer = new Version(latest);

                // The check time is saved only after a successful download and parse, so a failed
                // check does not start the 24-hour wait.
                _generalCfg.LastUpdateCheckUtc = now;
                GeneralConfigStore.Save(_generalCfg);

                // Declining the offer snoozes automatic prompts for 24 hours. Accepting opens the
                // download address through the shell and sets no snooze.
                if (latestVer > current)
                {
                    DialogResult answer = ButterDialog.ShowQuestion(
                        this,
                        $"🚀 Update available!\nLatest version: {latestVer}\n\nDo you want to download it now?",
                        "ButterScroll Update",
                        ButterDialog.ButterDialogButtons.YesNo,
                        GetDialogTheme(),
                        420,
                        180);

                    if (answer == DialogResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "https://updates.example/download/",
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        _generalCfg.SnoozeUntilUtc = now.AddHours(24);
                        GeneralConfigStore.Save(_generalCfg);
                    }
                }
                else if (manual)
                {
                    ButterDialog.ShowInfo(this, "ButterScroll " + currentVersion + " is up to date.", "ButterScroll Update", GetDialogTheme());
                }
            }
            catch (Exception ex)
            {
                // Failures are shown only for a manual check. Automatic failures are dropped and,
                // since no check time was saved, tried again on a later tick.
                if (manual)
                {
                    ButterDialog.ShowError(this, "The update check failed:\n\n" + ex.Message, "ButterScroll Update", GetDialogTheme());
                }
            }
            finally
            {
                _checkingUpdates = false;
            }
        }

        /// <summary>
        /// Treats the foreground window as fullscreen when each edge lies within 2 pixels of its
        /// monitor's bounds. Example: on a 1920x1080 screen, (0,0)-(1920,1080) matches but a bottom
        /// edge at 1040 does not. No foreground window, or any failure, counts as not fullscreen.
        /// </summary>
        private bool IsAnyFullscreenAppRunning()
        {
            try
            {
                IntPtr hWnd = NativeMethods.GetForegroundWindow();
                if (hWnd == IntPtr.Zero)
                {
                    return false;
                }

                if (!NativeMethods.GetWindowRect(hWnd, out var rect))
                {
                    return false;
                }

                Rectangle winRect = new Rectangle(
                    rect.Left,
                    rect.Top,
                    rect.Right - rect.Left,
                    rect.Bottom - rect.Top);

                // Screen.FromRectangle picks the monitor holding the largest part of the window,
                // so on several monitors the window is compared against its own screen.
                Rectangle screenBounds = Screen.FromRectangle(winRect).Bounds;

                const int tol = 2;

                return
                    Math.Abs(winRect.Left - screenBounds.Left) <= tol &&
                    Math.Abs(winRect.Top - screenBounds.Top) <= tol &&
                    Math.Abs(winRect.Right - screenBounds.Right) <= tol &&
                    Math.Abs(winRect.Bottom - screenBounds.Bottom) <= tol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts hidden in the tray when either the _startToTray flag or the saved setting asks
        /// for it. The tray icon is shown before Hide, so the app stays reachable with no window or
        /// taskbar button.
        /// </summary>
        private void ApplyStartMinimizeRule()
        {
            bool shouldStartMinimized = _startToTray || (_generalCfg?.StartMinimizedToTray ?? false);
            if (!shouldStartMinimized)
            {
                return;
            }

            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            notifyIconButterScroll.Visible = true;
            Hide();
        }

        /// <summary>
        /// Refits the window after a display change. SystemEvents can raise this off the UI thread,
        /// so the call is marshalled. Before the handle exists BeginInvoke would throw, so the
        /// event is ignored.
        /// </summary>
        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            if (!IsHandleCreated)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(() =>
                {
                    FitToWorkingArea(8);
                }));
                return;
            }

            FitToWorkingArea(8);
        }

        /// <summary>
        /// The title bar theme is applied again once the handle exists. It is posted with
        /// BeginInvoke so it runs after handle creation completes, and failures are ignored.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            try
            {
                BeginInvoke((Action)(() =>
                {
                    TryApplyTitleBarTheme();
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops all three timers and unsubscribes from the static SystemEvents events, which would
        /// otherwise keep this form referenced and call into it after disposal. The tray icon is
        /// hidden so none is left behind.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopAutoUpdateTimer();
                StopAutoRefreshTimer();
                StopStartupEngineHealthCheckTimer();
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                SystemEvents.SessionSwitch -= OnSessionSwitch;

                try
                {
                    notifyIconButterScroll.Visible = false;
                }
                catch
                {
                }

                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        // TAB ORDER
        private void SetOrder()
        {
            // Tab order depends on two states: basic mode or not, and whether profiles are
            // enabled. Basic mode removes the profile and advanced panels from the cycle, and
            // profile controls are tab stops only when profiles are on.
            bool simple = _cfg.App.Mode == "basic";
            bool profilesOn = checkBoxEnableProfiles.Checked;

            // TabIndex values count within each control's parent, which is why the children of
            // each panel restart at 0.
            comboBoxMode.TabIndex = 0;
            buttonModeInfo.TabIndex = 1;

            checkBoxAutoStart.TabIndex = 2;

            comboBoxStartupMode.TabIndex = 3;
            buttonStartUpModeInfo.TabIndex = 4;

            // In basic layout the top controls take 0 to 4, followed by panelAdvanced3 at 5 and
            // panelBottom at 6.
            if (simple)
            {
                panelAdvanced2.TabStop = false;
                panelAdvanced1.TabStop = false;

                checkBoxEnableProfiles.TabStop = false;
                comboBoxProfileName.TabStop = false;
                buttonAddProfile.TabStop = false;
                buttonEditProfile.TabStop = false;
                buttonRemoveProfile.TabStop = false;
                buttonCloneProfile.TabStop = false;
                checkBoxMakeDefault.TabStop = false;
                checkBoxEnableHotKey.TabStop = false;
                buttonEditHotKey.TabStop = false;

                trackBarLinesToScroll.TabStop = false;
                trackBarMousePointerSpeed.TabStop = false;

                panelAdvanced3.TabStop = true;
                panelAdvanced3.TabIndex = 5;
                checkBoxEnable.TabIndex = 0;
                trackBarSpeed.TabIndex = 1;
                trackBarScrollDownSpeed.TabIndex = 2;
                trackBarScrollUpSpeed.TabIndex = 3;
                trackBarAccelerationDelta.TabIndex = 4;
                trackBarAccelerationMax.TabIndex = 5;
                checkBoxReverseWheel.TabIndex = 6;
                comboBoxAnimationType.TabIndex = 7;
                buttonAnimationInfo.TabIndex = 8;
                trackBarScrollDuration.TabIndex = 9;
                trackBarEasingTail.TabIndex = 10;
                listBoxExcludedApps.TabIndex = 11;
                buttonAddApp.TabIndex = 12;
                buttonRemoveApp.TabIndex = 13;

                panelBottom.TabStop = true;
                panelBottom.TabIndex = 6;
                buttonDefaults.TabIndex = 0;
                buttonImport.TabIndex = 1;
                buttonExport.TabIndex = 2;
                buttonApply.TabIndex = 3;
                buttonClose.TabIndex = 4;
                buttonAbout.TabIndex = 7;
                buttonHelp.TabIndex = 8;
                buttonUpdateCheck.TabIndex = 9;
                return;
            }

            panelAdvanced2.TabStop = true;
            panelAdvanced1.TabStop = true;

            checkBoxEnableProfiles.TabStop = true;

            trackBarLinesToScroll.TabStop = true;
            trackBarMousePointerSpeed.TabStop = true;

            panelAdvanced2.TabIndex = 5;
            checkBoxEnableProfiles.TabIndex = 0;

            // With profiles on, the profile controls follow checkBoxEnableProfiles inside
            // panelAdvanced2, and the later panels take 6, 7 and 8.
            if (profilesOn)
            {
                comboBoxProfileName.TabStop = true;
                buttonAddProfile.TabStop = true;
                buttonEditProfile.TabStop = true;
                buttonRemoveProfile.TabStop = true;
                buttonCloneProfile.TabStop = true;
                checkBoxMakeDefault.TabStop = true;
                checkBoxEnableHotKey.TabStop = true;
                buttonEditHotKey.TabStop = true;

                comboBoxProfileName.TabIndex = 1;
                buttonAddProfile.TabIndex = 2;
                buttonEditProfile.TabIndex = 3;
                buttonRemoveProfile.TabIndex = 4;
                buttonCloneProfile.TabIndex = 5;
                checkBoxMakeDefault.TabIndex = 6;
                checkBoxEnableHotKey.TabIndex = 8;
                buttonEditHotKey.TabIndex = 9;

                panelAdvanced3.TabStop = true;
                panelAdvanced3.TabIndex = 6;
                checkBoxEnable.TabIndex = 0;
                trackBarSpeed.TabIndex = 1;
                trackBarScrollDownSpeed.TabIndex = 2;
                trackBarScrollUpSpeed.TabIndex = 3;
                trackBarAccelerationDelta.TabIndex = 4;
                trackBarAccelerationMax.TabIndex = 5;
                checkBoxReverseWheel.TabIndex = 6;
                comboBoxAnimationType.TabIndex = 7;
                buttonAnimationInfo.TabIndex = 8;
                trackBarScrollDuration.TabIndex = 9;
                trackBarEasingTail.TabIndex = 10;
                listBoxExcludedApps.TabIndex = 11;
                buttonAddApp.TabIndex = 12;
                buttonRemoveApp.TabIndex = 13;

                panelAdvanced1.TabStop = true;
                panelAdvanced1.TabIndex = 7;
                trackBarLinesToScroll.TabIndex = 0;
                trackBarMousePointerSpeed.TabIndex = 1;

                panelBottom.TabStop = true;
                panelBottom.TabIndex = 8;
                buttonDefaults.TabIndex = 0;
                buttonImport.TabIndex = 1;
                buttonExport.TabIndex = 2;
                buttonApply.TabIndex = 3;
                buttonClose.TabIndex = 4;
                buttonAbout.TabIndex = 5;
                buttonHelp.TabIndex = 6;
                buttonUpdateCheck.TabIndex = 7;

                buttonAbout.TabIndex = 9;
                buttonHelp.TabIndex = 10;
                buttonUpdateCheck.TabIndex = 11;
                return;
            }

            // With profiles off, the profile controls leave the tab cycle but the panels keep the
            // same indexes as with profiles on.
            comboBoxProfileName.TabStop = false;
            buttonAddProfile.TabStop = false;
            buttonEditProfile.TabStop = false;
            buttonRemoveProfile.TabStop = false;
            buttonCloneProfile.TabStop = false;
            checkBoxMakeDefault.TabStop = false;
            checkBoxEnableHotKey.TabStop = false;
            buttonEditHotKey.TabStop = false;

            panelAdvanced3.TabStop = true;
            panelAdvanced3.TabIndex = 6;
            checkBoxEnable.TabIndex = 0;
            trackBarSpeed.TabIndex = 1;
            trackBarScrollDownSpeed.TabIndex = 2;
            trackBarScrollUpSpeed.TabIndex = 3;
            trackBarAccelerationDelta.TabIndex = 4;
            trackBarAccelerationMax.TabIndex = 5;
            checkBoxReverseWheel.TabIndex = 6;
            comboBoxAnimationType.TabIndex = 7;
            buttonAnimationInfo.TabIndex = 8;
            trackBarScrollDuration.TabIndex = 9;
            trackBarEasingTail.TabIndex = 10;
            listBoxExcludedApps.TabIndex = 11;
            buttonAddApp.TabIndex = 12;
            buttonRemoveApp.TabIndex = 13;

            panelAdvanced1.TabStop = true;
            panelAdvanced1.TabIndex = 7;
            trackBarLinesToScroll.TabIndex = 0;
            trackBarMousePointerSpeed.TabIndex = 1;

            panelBottom.TabStop = true;
            panelBottom.TabIndex = 8;
            buttonDefaults.TabIndex = 0;
            buttonImport.TabIndex = 1;
            buttonExport.TabIndex = 2;
            buttonApply.TabIndex = 3;
            buttonClose.TabIndex = 4;
            buttonAbout.TabIndex = 9;
            buttonHelp.TabIndex = 10;
            buttonUpdateCheck.TabIndex = 11;
        }

        /// <summary>
        /// Checks the current user's token for the Administrators role; any failure reads as not
        /// admin.
        /// </summary>
        private static bool IsRunningAsAdmin()
        {
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a new instance in the requested mode, then shuts this one down. Admin mode uses
        /// the runas verb, which raises an elevation prompt. Going to normal mode from an elevated
        /// process launches through explorer.exe, so the shell starts the instance instead of this
        /// elevated process. If the launch throws, an error is shown and this instance keeps
        /// running.
        /// </summary>
        private void RestartButterScrollForMode(string targetMode)
        {
            try
            {
                string exePath = Application.ExecutablePath;
                bool requestAdmin = targetMode.Equals("Admin", StringComparison.OrdinalIgnoreCase);
                bool currentlyAdmin = IsRunningAsAdmin();

                string args = "";

                if (requestAdmin)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = args,
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                }
                else
                {
                    if (currentlyAdmin)
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "\"" + exePath + "\" " + args,
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exePath,
                            Arguments = args,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                ButterDialog.ShowError(this,
                    "Failed to restart ButterScroll:\n\n" + ex.Message,
                    AUTO_START_APP_NAME,
                    GetDialogTheme(),
                    500,
                    220);
                return;
            }

            // _isExiting is set before teardown, so refresh ticks and the post-refresh check stop
            // restarting the engine.
            _isExiting = true;

            try
            {
                notifyIconButterScroll.Visible = false;
            }
            catch
            {
            }

            try
            {
                // Each shutdown step has its own try, so one failure does not skip the rest. The
                // engine is stopped and ApplyGlobalBaseline runs before the form closes.
                StopScrollProcess();
            }
            catch
            {
            }

            try
            {
                ApplyGlobalBaseline();
            }
            catch
            {
            }

            Close();
            // ExitThread ends this thread's message loop after Close.
            Application.ExitThread();
        }

        /// <summary>
        /// Whether the engine is running is judged from process names alone; a process with either
        /// name counts.
        /// </summary>
        private static bool IsEngineRunning()
        {
            return Process.GetProcessesByName("ScrollEngine").Any() ||
                   Process.GetProcessesByName("ButterScrollEngine").Any();
        }

        /// <summary>
        /// Hooks the editable controls to MarkPending so changes stay flagged. Trackbars use
        /// Scroll, which fires for mouse and keyboard moves but not when code sets Value.
        /// </summary>
        private void WireDirtyEvents()
        {
            EventHandler markDirty = (s, e) => MarkPending();

            checkBoxAutoStart.CheckedChanged += markDirty;

            // A startup mode change also records _startupModeChanged in addition to marking the
            // form pending.
            comboBoxStartupMode.SelectedIndexChanged += (s, e) =>
            {
                _startupModeChanged = true;
                MarkPending();
            };

            comboBoxMode.SelectedIndexChanged += markDirty;
            checkBoxEnableProfiles.CheckedChanged += markDirty;

            checkBoxEnableHotKey.CheckedChanged += markDirty;

            checkBoxEnable.CheckedChanged += markDirty;
            checkBoxReverseWheel.CheckedChanged += markDirty;

            comboBoxAnimationType.SelectedIndexChanged += markDirty;
            trackBarSpeed.Scroll += markDirty;
            trackBarScrollDownSpeed.Scroll += markDirty;
            trackBarScrollUpSpeed.Scroll += markDirty;

            trackBarAccelerationDelta.Scroll += markDirty;
            trackBarAccelerationMax.Scroll += markDirty;

            trackBarScrollDuration.Scroll += markDirty;
            trackBarEasingTail.Scroll += markDirty;
            trackBarLinesToScroll.Scroll += markDirty;
            trackBarMousePointerSpeed.Scroll += markDirty;

            listBoxExcludedApps.SelectedIndexChanged += markDirty;

            // These two handlers ignore changes while _loadingUI is set, so filling controls from
            // a profile does not mark pending. The filter combo calls
            // UpdateOtherAppsLinesVisibility before marking.
            comboBoxAppFilter.SelectedIndexChanged += (s, e) =>
            {
                if (_loadingUI)
                {
                    return;
                }

                UpdateOtherAppsLinesVisibility();
                MarkPending();
            };

            upDownOtherAppsLtoS.ValueChanged += (s, e) =>
            {
                if (_loadingUI)
                {
                    return;
                }

                MarkPending();
            };
        }

        /// <summary>
        /// Fills the app filter controls from a profile. "Included", in any case, selects index 1
        /// and lists IncludedApps; any other mode selects 0 and lists ExcludedApps. The one list
        /// box therefore shows whichever list the mode uses, and a null list shows as empty.
        /// </summary>
        private void LoadAppFilterToUI(Profile p)
        {
            bool inc = string.Equals(p.AppFilterMode, "Included", StringComparison.OrdinalIgnoreCase);
            comboBoxAppFilter.SelectedIndex = inc ? 1 : 0;

            int min = (int)upDownOtherAppsLtoS.Minimum;
            int max = (int)upDownOtherAppsLtoS.Maximum;
            // Zero or negative means unset and shows the minimum; other values are clamped to the
            // control's range. Example: with range 1 to 20, 0 gives 1 and 35 gives 20.
            int val = p.OtherAppsLinesToScroll <= 0 ? min : p.OtherAppsLinesToScroll;
            upDownOtherAppsLtoS.Value = Math.Max(min, Math.Min(max, val));

            listBoxExcludedApps.Items.Clear();

            var list = inc
                ? (p.IncludedApps ?? new System.Collections.Generic.List<string>())
                : (p.ExcludedApps ?? new System.Collections.Generic.List<string>());

            foreach (var entry in list)
            {
                listBoxExcludedApps.Items.Add(entry);
            }

            UpdateListBoxExtent();
            UpdateOtherAppsLinesVisibility();
        }
    }
}
