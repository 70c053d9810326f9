/*
 * Handles clicks and selections in the settings window. Scroll, app-list, default-flag and hotkey
 * edits only change the controls or the active profile and mark the window pending until Apply
 * copies them into the config and puts it into effect. Adding, renaming, cloning and removing
 * profiles instead saves the profile list at once through ShowProfileChanges. Import, defaults and
 * the input dialogs check their input and show a themed warning or error instead of changing
 * anything when it is bad.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ButterScroll.Config;

namespace ButterScroll
{
    /// <summary>
    /// The window's buttons and boxes; each tooltip set in the Load handler says what it does.
    /// </summary>
    public partial class Form1 : Form
    {
        private void buttonApply_Click(object sender, EventArgs e)
        {
            // Controls are copied into the config before it is saved and applied; the pending
            // label is cleared only afterwards.
            SaveUiToConfig();
            ApplyConfigToSystem();
            UnmarkPending();

            // The restart offer is made only when the startup mode was changed since the last
            // Apply.
            if (!_startupModeChanged)
                return;

            // Cleared before asking, so answering No does not bring the question back on the next
            // Apply.
            _startupModeChanged = false;
            string mode = _cfg.App.StartWithWindows.Mode;
            // SaveUiToConfig always sets StartWithWindows, so Mode is present here; no restart is
            // needed when "Admin" matches the current elevation, or "Normal" matches its absence.
            if (mode.Equals("Admin", StringComparison.OrdinalIgnoreCase) == IsRunningAsAdmin())
                return;

            if (ButterDialog.ShowQuestion(this,
                    "ButterScroll must restart to run in " + mode + " mode.\n\nRestart now?",
                    AUTO_START_APP_NAME,
                    ButterDialog.ButterDialogButtons.YesNo,
                    GetDialogTheme()) == DialogResult.Yes)
            {
                RestartButterScrollForMode(mode);
            }
        }

        private void buttonDefaults_Click(object sender, EventArgs e)
        {
            if (ButterDialog.ShowQuestion(this,
                    "Reset all settings to their default values?",
                    AUTO_START_APP_NAME,
                    ButterDialog.ButterDialogButtons.YesNo,
                    GetDialogTheme()) != DialogResult.Yes)
                return;

            // The fresh config takes its baseline and set-points from Windows, so the user's own values
            // go back first.
            ApplyGlobalBaseline();
            // After the files are deleted, LoadOrCreate builds a fresh config, and ReloadConfig
            // saves and applies it.
            ConfigStore.DeleteAllConfigFiles();
            ReloadConfig(ConfigStore.LoadOrCreate());
        }

        // IMPORT / EXPORT
        private const string BtconfigFilter = "ButterScroll settings (*.btconfig)|*.btconfig";

        private void buttonExport_Click(object sender, EventArgs e)
        {
            // The dialog suggests ButterScroll.btconfig and offers only .btconfig files.
            using var dialog = new SaveFileDialog { Filter = BtconfigFilter, FileName = "ButterScroll.btconfig" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                ExportConfig(dialog.FileName);
        }

        private void buttonImport_Click(object sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog { Filter = BtconfigFilter };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                ImportConfig(dialog.FileName);
        }

        private void ExportConfig(string path)
        {
            try
            {
                // The whole config, every profile included, is written as indented JSON; any write
                // failure is reported and nothing else changes.
                File.WriteAllText(path, JsonSerializer.Serialize(_cfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                ButterDialog.ShowError(this, "Failed to export settings:\n\n" + ex.Message, AUTO_START_APP_NAME, GetDialogTheme());
            }
        }

        /// <summary>A file that does not read as an app config with profiles changes nothing.</summary>
        private bool ImportConfig(string path)
        {
            AppConfigV3 imported = null;
            try
            {
                // Read and parse failures leave imported null, which the check below reports as
                // not a settings file.
                imported = JsonSerializer.Deserialize<AppConfigV3>(File.ReadAllText(path));
            }
            catch
            {
            }

            // Rejects a file with no App section, no profiles, or a profile missing its Scroll or
            // System settings, since ActiveProfile and LoadProfileToUi depend on them.
            if (imported?.App == null || imported.Profiles == null || imported.Profiles.Count == 0 ||
                imported.Profiles.Values.Any(p => p?.Scroll == null || p.System == null))
            {
                ButterDialog.ShowError(this, "This file is not a ButterScroll settings file.", AUTO_START_APP_NAME, GetDialogTheme());
                return false;
            }

            // ReloadConfig replaces the current config outright, then saves and applies it.
            ReloadConfig(imported);
            return true;
        }

        // APP LIST
        private void buttonAddApp_Click(object sender, EventArgs e)
        {
            // A cancelled dialog or an empty name adds nothing.
            if (!ButterInputDialog.ShowDialog(this, "Add app", "Program file name, for example chrome.exe:", out string name, "", GetDialogTheme()) ||
                name.Length == 0)
                return;

            // Duplicates are found in any case, so Chrome.exe is refused when chrome.exe is
            // already listed.
            if (listBoxExcludedApps.Items.Cast<string>().Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                ButterDialog.ShowWarning(this, name + " is already in the list.", AUTO_START_APP_NAME, GetDialogTheme());
                return;
            }

            // Only the list box changes; the profile's app list is updated at Apply.
            listBoxExcludedApps.Items.Add(name);
            UpdateListBoxExtent();
            MarkPending();
        }

        private void buttonRemoveApp_Click(object sender, EventArgs e)
        {
            // With nothing selected, SelectedIndex is -1 and nothing is removed.
            if (listBoxExcludedApps.SelectedIndex < 0)
                return;

            listBoxExcludedApps.Items.RemoveAt(listBoxExcludedApps.SelectedIndex);
            UpdateListBoxExtent();
            MarkPending();
        }

        // MODE AND PROFILES
        private void LayoutControl_Changed(object sender, EventArgs e)
        {
            if (_uiReady)
                ApplyModeLayout();
        }

        private void comboBoxProfileName_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignored while loading, so PopulateProfileCombo and LoadProfileToUi can set the
            // selection without re-entering here.
            if (_loadingUI || comboBoxProfileName.SelectedItem == null)
                return;

            // The selection changes the config in memory at once, but the switch is saved and put
            // into effect only at Apply; LoadProfileToUi replaces on-screen edits with the chosen
            // profile's values.
            _cfg.App.SelectedProfile = (string)comboBoxProfileName.SelectedItem;
            LoadProfileToUi();
            MarkPending();
        }

        /// <summary>
        /// Asks for a profile name: empty or cancelled gives false, and so does a name another profile
        /// has (any case), after a warning.
        /// </summary>
        private bool AskNewProfileName(string title, string initial, out string name, string currentName = null)
        {
            if (!ButterInputDialog.ShowDialog(this, title, "Profile name:", out name, initial, GetDialogTheme()) || name.Length == 0)
                return false;

            // Copied because an out parameter cannot be used inside the lambda below.
            string wanted = name;
            // The profile being renamed is skipped, so changing only the case of its name, "work"
            // to "Work", is allowed.
            if (_cfg.Profiles.Keys.Any(k => k != currentName && k.Equals(wanted, StringComparison.OrdinalIgnoreCase)))
            {
                ButterDialog.ShowWarning(this, "A profile named " + name + " already exists.", AUTO_START_APP_NAME, GetDialogTheme());
                return false;
            }

            return true;
        }

        /// <summary>
        /// A changed profile list is saved at once and shown with the given profile selected; Apply puts
        /// that profile into effect.
        /// </summary>
        private void ShowProfileChanges(string selected)
        {
            _cfg.App.SelectedProfile = selected;
            // The changed profile list is saved immediately, before Apply.
            ConfigStore.Save(_cfg);
            PopulateProfileCombo();
            LoadProfileToUi();
            RebuildTrayProfileSelector();
            RebuildGlobalHotkeys();
            MarkPending();
        }

        private void buttonAddProfile_Click(object sender, EventArgs e)
        {
            if (!AskNewProfileName("Add profile", "", out string name))
                return;

            // A new profile starts from Windows' current wheel lines and pointer speed.
            _cfg.Profiles[name] = new Profile
            {
                System = new SystemSetpoints(WinSystem.GetWheelScrollLines(), WinSystem.GetMouseSpeed())
            };
            ShowProfileChanges(name);
        }

        private void buttonEditProfile_Click(object sender, EventArgs e)
        {
            string oldName = ActiveProfileName;
            // An unchanged name ends here without saving anything.
            if (!AskNewProfileName("Rename profile", oldName, out string name, oldName) || name == oldName)
                return;

            // The same Profile object is re-added under the new key, so all its settings carry
            // over.
            var profile = _cfg.Profiles[oldName];
            _cfg.Profiles.Remove(oldName);
            _cfg.Profiles[name] = profile;
            ShowProfileChanges(name);
        }

        private void buttonRemoveProfile_Click(object sender, EventArgs e)
        {
            // At least one profile must remain, because ActiveProfile and the default fix both
            // need one.
            if (_cfg.Profiles.Count <= 1)
            {
                ButterDialog.ShowWarning(this, "The last profile cannot be removed.", AUTO_START_APP_NAME, GetDialogTheme());
                return;
            }

            string name = ActiveProfileName;
            if (ButterDialog.ShowQuestion(this, "Remove the profile " + name + "?", AUTO_START_APP_NAME,
                    ButterDialog.ButterDialogButtons.YesNo, GetDialogTheme()) != DialogResult.Yes)
                return;

            _cfg.Profiles.Remove(name);
            // If the removed profile was the default, the first remaining one in dictionary order
            // becomes the default.
            if (!_cfg.Profiles.Values.Any(p => p.IsDefault))
                _cfg.Profiles.Values.First().IsDefault = true;
            // After removal, the default profile becomes the selected one.
            ShowProfileChanges(_cfg.Profiles.First(kv => kv.Value.IsDefault).Key);
        }

        private void buttonCloneProfile_Click(object sender, EventArgs e)
        {
            string source = ActiveProfileName;
            if (!AskNewProfileName("Clone profile", source + " copy", out string name))
                return;

            // A JSON round trip yields a deep copy, so later edits to the clone leave the source
            // untouched.
            var copy = JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(_cfg.Profiles[source]));
            // The clone is never the default, so only one default profile remains.
            copy.IsDefault = false;
            _cfg.Profiles[name] = copy;
            ShowProfileChanges(name);
        }

        private void checkBoxMakeDefault_CheckedChanged(object sender, EventArgs e)
        {
            // Unticking does nothing, so some profile always remains default.
            if (_loadingUI || !checkBoxMakeDefault.Checked)
                return;

            // Exactly the active profile is left with IsDefault set; the others are cleared.
            foreach (var profile in _cfg.Profiles.Values)
                profile.IsDefault = profile == ActiveProfile;
            MarkPending();
        }

        private void buttonEditHotKey_Click(object sender, EventArgs e)
        {
            if (!ButterInputDialog.ShowDialog(this, "Profile hotkey", "Hotkey, for example Ctrl+Alt+1:", out string text,
                    ActiveProfile.Hotkey ?? "", GetDialogTheme()) || text.Length == 0)
                return;

            // The text is checked with the same parser RegisterGlobalHotkeys uses; only the
            // success result matters here.
            if (!TryParseHotkey(text, out _, out _))
            {
                ButterDialog.ShowWarning(this, text + " is not a hotkey. Use modifiers and one key, for example Ctrl+Alt+1.",
                    AUTO_START_APP_NAME, GetDialogTheme());
                return;
            }

            // Stored on the profile at once, but registered only when hotkeys are next rebuilt,
            // such as on Apply.
            ActiveProfile.Hotkey = text;
            checkBoxEnableHotKey.Text = "Hotkey: " + text;
            MarkPending();
        }

        private void comboBoxAnimationType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadingUI || comboBoxAnimationType.SelectedIndex < 0)
                return;

            // The index maps straight into AnimationPresets, so the combo's item order must match
            // the array.
            var preset = AnimationPresets[comboBoxAnimationType.SelectedIndex];
            // Setting the three trackbars raises their ValueChanged events, which mark the window
            // pending; the preset's easing name is read at Apply.
            SetTrackBar(trackBarSpeed, preset.SpeedPx);
            SetTrackBar(trackBarScrollDuration, preset.DurationMs);
            SetTrackBar(trackBarEasingTail, preset.EasingTail);
        }

        // INFO, HELP, ABOUT, UPDATES
        private void ShowInfo(string message)
        {
            ButterDialog.ShowInfo(this, message, AUTO_START_APP_NAME, GetDialogTheme(), 460, 220);
        }

        private void buttonModeInfo_Click(object sender, EventArgs e)
        {
            ShowInfo("Basic mode shows the scroll settings of the default profile.\n\n" +
                     "Advanced mode adds profiles with hotkeys and the Windows lines to scroll and pointer speed.");
        }

        private void buttonStartUpModeInfo_Click(object sender, EventArgs e)
        {
            ShowInfo("Normal mode starts ButterScroll with your own rights.\n\n" +
                     "Admin mode starts it elevated, so smooth scrolling also works in programs that run as administrator.");
        }

        private void buttonAnimationInfo_Click(object sender, EventArgs e)
        {
            ShowInfo("Smooth: balanced speed with a soft ease-out.\nFast: a short, quick animation.\n" +
                     "Gentle: slower, with a long tail.\nLinear: constant speed, no easing.");
        }

        private void buttonAppFilterInfo_Click(object sender, EventArgs e)
        {
            ShowInfo("Excluded apps: smooth scrolling works everywhere except in the listed programs.\n\n" +
                     "Included apps: it works only in the listed programs; the others scroll by the lines set below the list.");
        }

        private void buttonHelp_Click(object sender, EventArgs e)
        {
            ShowInfo("Tick Enable, move the sliders to taste and click Apply.\n\n" +
                     "Close hides ButterScroll to the tray; double-click the tray icon to open it again.");
        }

        private void buttonAbout_Click(object sender, EventArgs e)
        {
            // The same AboutForm instance is shown modally each time.
            _aboutForm.ShowDialog(this);
        }

        private async void buttonUpdateCheck_Click(object sender, EventArgs e)
        {
            // Flagged as a manual check; the handler is async void because Click handlers must
            // return void.
            await TryAutoCheckForUpdatesAsync(manual: true);
        }
    }
}
