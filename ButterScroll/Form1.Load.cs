/*
 * Builds and starts the main settings window. The constructor applies the theme early and defers
 * all other setup to an async Load handler. That handler runs the license check and loads both
 * config stores into the controls. It then starts the scroll engine when the active profile is
 * enabled, gates controls on trial or activation state, and wires tray, hotkey and system events.
 * Order matters: dirty-tracking is attached only after the controls hold loaded values, and
 * _uiReady is set last so a deferred show request is honored only once setup is done.
 * ApplyModeLayout places panels at fixed pixel coordinates chosen by the mode combo and the
 * profiles checkbox, then clamps the window to the screen.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;


namespace ButterScroll
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sets up the main form and defers initialization (license check, engine start, UI population,
        /// tray, display and session event wiring) to the Load event.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            // Runs before the Load handler is attached, so the theme is applied before any of the
            // Load work below.
            ApplyInitialThemeEarly();

            // The handler is async, so at the await on the license check, control can return to
            // the message loop and the rest runs later as a continuation; _uiReady stays false
            // until the very end of this handler.
            Load += async (_, __) =>
            {
                // Fixed 96 DPI baseline, no automatic rescaling of the layout.
                AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
                // The pixel coordinates hardcoded in ApplyModeLayout assume this unscaled
                // baseline, so turning scaling back on would misplace the panels.
                AutoScaleMode = AutoScaleMode.None;

                // Initialize comes before the silent check, and both come before any
                // IsTrialExpired or IsActivated reads further down.
                LicenseManager.Initialize();

                // License check completes before the UI is populated.
                await LicenseManager.SilentLicenseCheckAsync();

                // If startup method is Windows Startup, allow rare background launches without the main window.
                if (_startToTray)
                {
                    // Minimized, off the taskbar and hidden, the form can only be reached through
                    // the tray icon, which is why that icon is made visible here.
                    WindowState = FormWindowState.Minimized;
                    ShowInTaskbar = false;
                    notifyIconButterScroll.Visible = true;
                    Hide();
                }

                // Called before the config is loaded and before StartScrollEngine further down.
                KillRunningEngine();

                // Block all events until config is loaded into UI
                _loadingUI = true;               

                // The item order fixes the indices: 0 is Normal, 1 is Admin.
                comboBoxStartupMode.Items.Add("Normal Mode");
                comboBoxStartupMode.Items.Add("Admin Mode");               

                // Tray icon: double-click handler and context menu
                notifyIconButterScroll.MouseDoubleClick += notifyIconButterScroll_MouseDoubleClick;
                notifyIconButterScroll.ContextMenuStrip = contextMenuTray;
                // Runs after the tray icon has its double-click handler and context menu, so a
                // start-minimized rule leaves a usable tray entry.
                ApplyStartMinimizeRule();


                buttonClose.Click += buttonClose_Click;
                toolTip1.InitialDelay = 300;
                toolTip1.ReshowDelay = 100;
                toolTip1.AutoPopDelay = STARTUP_ENGINE_CHECK_DELAY_MS;
                toolTip1.SetToolTip(trackBarSpeed, "Controls how many pixels each scroll step moves.");
                toolTip1.SetToolTip(trackBarScrollDownSpeed, "Delay before scroll starts when moving down (in milliseconds).");
                toolTip1.SetToolTip(trackBarScrollUpSpeed, "Delay before scroll starts when moving up (in milliseconds).");
                toolTip1.SetToolTip(trackBarAccelerationDelta, "The gap between each scroll tick. Lower = faster scroll ramp-up.");
                toolTip1.SetToolTip(trackBarAccelerationMax, "Max number of steps added during scrolling. Higher = more aggressive.");
                toolTip1.SetToolTip(trackBarScrollDuration, "Controls the total time the animation lasts after each scroll.");
                toolTip1.SetToolTip(trackBarEasingTail, "Higher value adds a longer tail to the scroll easing effect.");
                toolTip1.SetToolTip(comboBoxAnimationType, "Choose a scroll style preset combining speed, easing, and duration.");
                toolTip1.SetToolTip(checkBoxEnable, "Toggle ButterScroll on or off.");
                toolTip1.SetToolTip(checkBoxAutoStart, "Run ButterScroll automatically when Windows starts.");
                toolTip1.SetToolTip(checkBoxReverseWheel, "Reverse the direction of scroll input.");
                toolTip1.SetToolTip(labelReverseWheel, "Reverse the direction of scroll input.");
                toolTip1.SetToolTip(comboBoxAppFilter, "Choose whether ButterScroll applies to all apps except these, or only to these apps.");
                toolTip1.SetToolTip(listBoxExcludedApps, "ButterScroll will NOT apply smooth scrolling to these apps.");
                toolTip1.SetToolTip(buttonAddApp, "Add a program to exclude from ButterScroll smooth scrolling.");
                toolTip1.SetToolTip(buttonRemoveApp, "Remove the selected app from the exclusion list.");
                toolTip1.SetToolTip(upDownOtherAppsLtoS, "Controls scroll speed for apps where ButterScroll is not applied.");
                toolTip1.SetToolTip(buttonDefaults, "Reset all settings to their default values.");
                toolTip1.SetToolTip(buttonApply, "Apply all changes to the scroll engine.");
                toolTip1.SetToolTip(buttonClose, "Close ButterScroll and minimize to tray.");
                toolTip1.SetToolTip(buttonAnimationInfo, "Click to view details about each scroll animation type.");
                toolTip1.SetToolTip(buttonAppFilterInfo, "Click to view details about how Excluded and Included Apps work.");
                toolTip1.SetToolTip(comboBoxStartupMode, "Choose how ButterScroll starts with Windows: Normal or Admin mode.");
                toolTip1.SetToolTip(buttonStartUpModeInfo, "Click to learn the difference between Normal and Admin startup modes.");
                toolTip1.SetToolTip(buttonImport, "Import settings from a .btconfig file");
                toolTip1.SetToolTip(buttonExport, "Export current settings to a .btconfig file");
                toolTip1.SetToolTip(trackBarLinesToScroll, "Set how many lines move scroll (1–100). This changes the Windows 'Lines to scroll at a time' setting.");
                toolTip1.SetToolTip(trackBarMousePointerSpeed, "Adjust how fast the mouse pointer moves (1–20). This changes the Windows pointer speed setting.");
                toolTip1.SetToolTip(buttonModeInfo, "Click to learn the difference between Basic and Advanced startup modes.");
                toolTip1.SetToolTip(comboBoxMode, "Choose between Default or Advanced mode.");
                toolTip1.SetToolTip(checkBoxEnableProfiles, "Enable different profiles for multiple mice or use cases.");
                toolTip1.SetToolTip(comboBoxProfileName, "Pick which profile’s settings you want to view or edit.");
                toolTip1.SetToolTip(buttonAddProfile, "Create a new profile with custom scroll and pointer settings.");
                toolTip1.SetToolTip(buttonEditProfile, "Rename the selected profile.");
                toolTip1.SetToolTip(buttonRemoveProfile, "Delete the selected profile permanently.");
                toolTip1.SetToolTip(buttonCloneProfile, "Clone selected profile");
                toolTip1.SetToolTip(checkBoxMakeDefault, "Start Windows with this profile active by default.");
                toolTip1.SetToolTip(checkBoxEnableHotKey, "Allow switching between profiles using a hotkey.");
                toolTip1.SetToolTip(buttonEditHotKey, "Set or change the hotkey used to switch profiles.");

                // Both stores create their file when it is missing; GeneralConfigStore falls back
                // to an in-memory default on any read error.
                _cfg = ConfigStore.LoadOrCreate();
                _generalCfg = GeneralConfigStore.LoadOrCreate();
                // Cleared here before the health check can be scheduled further down.
                _startupEngineCheckCompleted = false;
                // PopulateProfileCombo and EnsureDefaultProfileForBasic run before
                // LoadUiFromConfig, so the controls are filled from the profile that is active
                // after those two steps.
                EnsureStartupEntryMatchesConfig();
                PopulateProfileCombo();
                EnsureDefaultProfileForBasic();
                LoadUiFromConfig();
                EnableUIControls(ActiveProfile.Scroll.Enabled);                            
                // Dirty-tracking handlers are attached only after LoadUiFromConfig has set every
                // control, and UnmarkPending then clears any pending-apply state left from that.
                WireDirtyEvents();
                UnmarkPending();
                UpdateEngineStatusLabel();
                ApplySetpointsForCurrentProfile();
                // The engine is always stopped first, then restarted only for an enabled profile;
                // its config is written before the start so the engine runs with the current
                // profile's settings.
                StopScrollProcess();
                if (ActiveProfile.Scroll.Enabled)
                {
                    ConfigStore.WriteEngineConfig(ActiveProfile);
                    StartScrollEngine();
                }

                notifyIconButterScroll.Text = ActiveProfile.Scroll.Enabled ? "ButterScroll is running" : "ButterScroll is disabled";
                menuItemStatus.Text = ActiveProfile.Scroll.Enabled ? "Disable ButterScroll" : "Enable ButterScroll";
                UpdateEngineStatusLabel();

                _aboutForm = new AboutForm();
                _aboutForm.Owner = this;

                // These two assignments overwrite the ones just above, this time based on the
                // checkbox rather than the profile, so the checkbox state decides the tray text.
                notifyIconButterScroll.Text = checkBoxEnable.Checked ? "ButterScroll is running" : "ButterScroll is disabled";
                menuItemStatus.Text = checkBoxEnable.Checked ? "Disable ButterScroll" : "Enable ButterScroll";

                // Flipping the checkbox drives the same path as clicking it. When that turns
                // scrolling off, the global baseline is applied, and any exception is swallowed so
                // the toggle still finishes. UnmarkPending runs last so the tray toggle is not
                // shown as an unapplied change.
                menuItemStatus.Click += (_, __) =>
                {
                    checkBoxEnable.Checked = !checkBoxEnable.Checked;
                    if (!checkBoxEnable.Checked)
                    {
                        try { ApplyGlobalBaselineFromTrayMenu(); }
                        catch { }
                    }
                    UnmarkPending();
                };

                menuItemOpen.Click += (s, e) =>
                {
                    ShowMainWindowSafely();
                };

                labelPendingApply.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

                // -------- Trial / Activation UI state --------
                if (LicenseManager.IsTrialExpired())
                {
                    // Expired trial: scrolling is switched off and locked, and the engine is
                    // stopped. Import/export, profile management, the two minor Windows settings
                    // and mode selection are all disabled. The tray text set earlier is
                    // overwritten.
                    labelTrialStatus.Text = "Trial Expired ⛔";

                    // Disable settings, keep tray + profiles available
                    EnableUIControls(false);
                    checkBoxEnable.Checked = false;        // show Scroll OFF
                    checkBoxEnable.Enabled = false;
                    // The checkbox was just unchecked, so this call passes false again.
                    EnableUIControls(checkBoxEnable.Checked);
                    buttonDefaults.Enabled = false;
                    buttonApply.Enabled = false;
                    StopScrollProcess();
                    UpdateEngineStatusLabel();

                    // Import/export: disabled
                    buttonImport.Enabled = false;
                    buttonExport.Enabled = false;

                    // Profiles manager: disabled
                    checkBoxEnableProfiles.Enabled = false;
                    comboBoxProfileName.Enabled = false;
                    buttonAddProfile.Enabled = false;
                    buttonEditProfile.Enabled = false;
                    buttonRemoveProfile.Enabled = false;
                    buttonCloneProfile.Enabled = false;
                    checkBoxMakeDefault.Enabled = false;
                    checkBoxEnableHotKey.Enabled = false;
                    buttonEditHotKey.Enabled = false;

                    // Minor setting: disabled
                    trackBarLinesToScroll.Enabled = false;
                    trackBarMousePointerSpeed.Enabled = false;

                    // Force Default mode by selection
                    comboBoxMode.SelectedIndex = 0;
                    comboBoxMode.Enabled = false;

                    // Tray menu state
                    notifyIconButterScroll.Text = "ButterScroll trial expired";
                    menuItemStatus.Text = "Enable ButterScroll";
                    menuItemStatus.Enabled = false;
                }
                else
                {
                    // Trial is active: ensure these stay editable even if they were disabled in designer
                    buttonImport.Enabled = true;
                    buttonExport.Enabled = true;

                    checkBoxEnableProfiles.Enabled = true;
                    comboBoxProfileName.Enabled = true;
                    buttonAddProfile.Enabled = true;
                    buttonEditProfile.Enabled = true;
                    buttonRemoveProfile.Enabled = true;
                    buttonCloneProfile.Enabled = true;
                    checkBoxMakeDefault.Enabled = true;
                    checkBoxEnableHotKey.Enabled = true;
                    buttonEditHotKey.Enabled = true;

                    // Minor setting: enabled
                    trackBarLinesToScroll.Enabled = true;
                    trackBarMousePointerSpeed.Enabled = true;

                    // Mode combo enabled in Trial
                    comboBoxMode.Enabled = true;
                    RefreshTrialStatus();
                }

                // Checked after the trial branch, so for an activated license these assignments
                // override whatever that branch set on the same controls. EnableUIControls then
                // follows the current checkbox state.
                if (LicenseManager.IsActivated)
                {
                    // Make sure activated users never get stuck with disabled controls
                    buttonImport.Enabled = true;
                    buttonExport.Enabled = true;

                    checkBoxEnableProfiles.Enabled = true;
                    comboBoxProfileName.Enabled = true;
                    buttonAddProfile.Enabled = true;
                    buttonEditProfile.Enabled = true;
                    buttonRemoveProfile.Enabled = true;
                    buttonCloneProfile.Enabled = true;
                    checkBoxMakeDefault.Enabled = true;
                    checkBoxEnableHotKey.Enabled = true;
                    buttonEditHotKey.Enabled = true;

                    // Minor setting: enabled
                    trackBarLinesToScroll.Enabled = true;
                    trackBarMousePointerSpeed.Enabled = true;

                    comboBoxMode.Enabled = true;
                    RefreshTrialStatus();
                    EnableUIControls(checkBoxEnable.Checked);
                }
                else
                {
                    RefreshTrialStatus();
                }

                ScheduleTrialReminderBubble();

                // Startup refresh or health check while the engine is enabled
                if (!LicenseManager.IsTrialExpired() && ActiveProfile.Scroll.Enabled)
                {
                    if (_generalCfg.AutoRefreshSmoothScrolling)
                    {
                        RequestAutoRefresh("startup");
                    }
                    else
                    {
                        ScheduleStartupEngineHealthCheck();
                    }
                }

                // Initial UI state after load
                UnmarkPending();
                UpdateEngineStatusLabel();
                RebuildTrayProfileSelector();
                // Runs after RebuildTrayProfileSelector and after the profile controls are enabled
                // or disabled above.
                RebuildGlobalHotkeys();  // Register any profile hotkeys

                // Needs comboBoxMode and checkBoxEnableProfiles already set from config (or forced
                // to index 0 for an expired trial) to pick the right layout.
                ApplyModeLayout();

                // Catch monitor add/remove/resolution/scale changes, power and session changes.
                SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                SystemEvents.SessionSwitch += OnSessionSwitch;

                // Shown fires after Load, so the window is clamped again once its real on-screen
                // position is known.
                Shown += (s, e) => FitToWorkingArea(8);

                // Enable live reaction ONLY for trackbars
                foreach (var t in new[] { trackBarSpeed,
                          trackBarScrollDownSpeed,
                          trackBarScrollUpSpeed,
                          trackBarAccelerationDelta,
                          trackBarAccelerationMax,
                          trackBarScrollDuration,
                          trackBarEasingTail,
                          trackBarLinesToScroll,
                          trackBarMousePointerSpeed })
                {
                    // Removing before adding keeps exactly one subscription per trackbar, even if
                    // a handler was already attached elsewhere.
                    t.KeyDown -= TrackBar_KeyFix;
                    t.KeyDown += TrackBar_KeyFix;
                    t.ValueChanged -= TrackBar_ValueChanged;
                    t.ValueChanged += TrackBar_ValueChanged;
                }

                // Runs after the trial and activation branches, which decide whether the profile
                // controls are enabled.
                UpdateTrayProfileMenuEnabled();

                // Now that the UI is loaded and stable, enable auto-update.
                InitAutoUpdateTimer();
                WatchGeneralConfig();

                // From here on, a show request can be handled at once; before this, it is recorded
                // in _pendingShowRequest instead.
                _uiReady = true;

                // Now the UI is ready - safe to show/activate.
                if (_pendingShowRequest)
                {
                    _pendingShowRequest = false;
                    // BeginInvoke posts the show to the message queue, so it runs after this Load
                    // handler has returned.
                    BeginInvoke(new Action(() => ShowMainWindowSafely()));
                }
            };
        }

        /// <summary>
        /// Lays out the panels for the mode and profiles boxes; runs at load and again when either
        /// changes.
        /// </summary>
        private void ApplyModeLayout()
        {
            // ------------------------
            // Initial layout state
            // ------------------------

            if (checkBoxEnableProfiles.Checked)
            {
                 // With profiles on, panelAdvanced2 is 91 pixels tall instead of 40. Everything
                 // below it shifts down 65 pixels: panelAdvanced3 moves from 150 to 215,
                 // panelAdvanced1 from 566 to 631, panelBottom from 642 to 707, and the height
                 // goes from 755 to 820.
                 panelAdvanced2.Size = new Size(699, 91);
                panelAdvanced3.Location = new Point(10, 215);
                panelAdvanced1.Location = new Point(10, 631);
                panelBottom.Location = new Point(0, 707);
                this.Height = 820;
            }
            else
            {
                panelAdvanced2.Size = new Size(699, 40);
                panelAdvanced3.Location = new Point(10, 150);
                panelAdvanced1.Location = new Point(10, 566);
                panelBottom.Location = new Point(0, 642);
                this.Height = 755;
            }

            // Index 0 of comboBoxMode is treated as Basic; any other index selects the Advanced
            // layout.
            var isBasicMode =  comboBoxMode.SelectedIndex == 0;

            if (isBasicMode)
            {
                // ----------------------------------
                // BASIC MODE LAYOUT (simple)
                // ----------------------------------

                panelAdvanced1.Visible = false;
                // Both advanced panels are hidden, so the size and location the profiles branch
                // above set on them have no visible effect. Only panelAdvanced3, panelBottom and
                // the height, 641 pixels, are set here.
                panelAdvanced2.Visible = false;

                panelAdvanced3.Location = new Point(10, 118);
                panelBottom.Location = new Point(0, 529);
                this.Height = 641;
            }
            else
            {
                // ----------------------------------
                // ADVANCED MODE LAYOUT (profile + minor settings)
                // ----------------------------------

                panelAdvanced1.Visible = true;          // profile
                panelAdvanced2.Visible = true;          // minor settings

                // panelAdvanced2 takes the top slot at y 118, the same spot Basic gives
                // panelAdvanced3. The other panels then stack below it.
                panelAdvanced2.Location = new Point(10, 118);

                // This is overwritten to 642 by the branch below when profiles are off.
                panelBottom.Location = new Point(0, 707);

                // Repeats the profile-dependent values from the top of the method, so the Advanced
                // layout ends the same whichever order the two settings changed in. For example,
                // Advanced with profiles off gives a height of 755.
                if (checkBoxEnableProfiles.Checked)
                {
                    panelAdvanced2.Size = new Size(699, 91);
                    panelAdvanced3.Location = new Point(10, 215);
                    panelAdvanced1.Location = new Point(10, 631);
                    panelBottom.Location = new Point(0, 707);
                    this.Height = 820;
                }
                else
                {
                    panelAdvanced2.Size = new Size(699, 40);
                    panelAdvanced3.Location = new Point(10, 150);
                    panelAdvanced1.Location = new Point(10, 566);
                    panelBottom.Location = new Point(0, 642);
                    this.Height = 755;
                }
            }

            UpdateOtherAppsLinesVisibility();
            SetOrder();
            // Runs after the layout is picked so the final height is clamped to the screen
            // with an 8 pixel margin; it runs again on Shown and display change.
            FitToWorkingArea(8);
        }
    }
}
