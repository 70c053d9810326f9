/*
 * Drives the settings window end to end: each test starts the app from a reset state, sets
 * controls the way a user would, clicks buttons, and checks the saved app config, the engine
 * config file, the engine log and Windows settings. Dialogs a click opens are answered by a
 * disposable Ui.Answerer built from a list of replies; replies starting with "=" are typed text,
 * and the others name the button to press. Any message shown is kept in its Text. Every test body
 * runs inside Ui.Run.
 */
using System.Text.Json;
using ButterScroll.Config;
using Xunit;

namespace ButterScroll.Tests
{
    /// <summary>
    /// Sharing the "ui" collection keeps xUnit from running these tests in parallel, since they all
    /// share the app, its files and the system settings.
    /// </summary>
    [Collection("ui")]
    public class WindowTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins from App.Reset() rather
        /// than from state left by an earlier test.
        /// </summary>
        public WindowTests() => App.Reset();

        /// <summary>
        /// Reads the app config back from disk, so asserts check what was saved and not just what
        /// the form shows.
        /// </summary>
        private static AppConfigV3 SavedConfig() =>
            JsonSerializer.Deserialize<AppConfigV3>(File.ReadAllText(ConfigStore.GetAppConfigPath()))!;

        private static string EngineConfig() => File.ReadAllText(ConfigStore.GetEngineConfigPath());

        /// <summary>
        /// The answerer stays in scope until after the pump, so dialogs that open while messages
        /// are being processed still get their replies. Extra answers that are never used are
        /// simply left over.
        /// </summary>
        private static void Click(Form1 form, string button, params string[] answers)
        {
            using var answerer = new Ui.Answerer(answers);
            form.Get<Button>(button).PerformClick();
            Ui.Pump(200);
        }

        /// <summary>
        /// Selecting mode index 1 and enabling profiles, then applying, is the setup the profile,
        /// hotkey and tray tests need before profiles can be added.
        /// </summary>
        private static Form1 StartAdvancedWithProfiles()
        {
            var form = App.Start();
            form.Get<ComboBox>("comboBoxMode").SelectedIndex = 1;
            form.Get<CheckBox>("checkBoxEnableProfiles").Checked = true;
            Click(form, "buttonApply");
            return form;
        }

        [Fact]
        public void ApplyWritesBothConfigsAndRestartsEngine()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                // Deleting the log first means anything in it afterwards was written by the
                // restart that Apply triggers.
                File.Delete(App.EngineLog);
                form.Get<TrackBar>("trackBarSpeed").Value = 250;
                form.Get<CheckBox>("checkBoxReverseWheel").Checked = true;
                form.Get<ComboBox>("comboBoxAnimationType").SelectedIndex = 3;
                form.Get<TrackBar>("trackBarLinesToScroll").Value = 8;
                form.Get<NumericUpDown>("upDownOtherAppsLtoS").Value = 5;
                // Changing controls only marks settings as pending; nothing is written until
                // Apply.
                Assert.True(form.Get<Label>("labelPendingApply").Visible);

                Click(form, "buttonApply");

                var scroll = SavedConfig().Profiles["Default"].Scroll;
                // Animation type index 3 is expected to be saved as "Linear".
                Assert.Equal((120, true, "Linear", 300), (scroll.SpeedPx, scroll.Reverse, scroll.EasingName, scroll.DurationMs));
                Assert.Contains("\"ReverseScroll\": true", EngineConfig());
                Assert.Contains("\"EasingName\": \"Linear\"", EngineConfig());
                Assert.Contains("\"OtherAppsLinesToScroll\": 5", EngineConfig());
                Assert.Contains("\"wheelLines\": 8", EngineConfig());
                Assert.True(App.EngineRunning);
                // The log ending with the exact engine config text shows the restarted engine read
                // the newly written file.
                Assert.EndsWith(EngineConfig(), File.ReadAllText(App.EngineLog));
                // Apply leaves a .bak copy next to the app config.
                Assert.True(File.Exists(ConfigStore.GetAppConfigPath() + ".bak"));
                Assert.False(form.Get<Label>("labelPendingApply").Visible);
            });
        }

        [Fact]
        public void DefaultsBringBackFreshConfig()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                form.Get<TrackBar>("trackBarSpeed").Value = 300;
                form.Get<TrackBar>("trackBarLinesToScroll").Value = 8;
                form.Get<TrackBar>("trackBarMousePointerSpeed").Value = 15;
                Click(form, "buttonApply");
                // Answering "No" to the Defaults prompt must change nothing, either in the saved
                // speed or in the wheel lines (8) and pointer speed (15) already pushed to
                // Windows.
                Click(form, "buttonDefaults", "No");
                Assert.Equal(300, SavedConfig().Profiles["Default"].Scroll.SpeedPx);
                Assert.Equal((8, 15), (WinSystem.GetWheelScrollLines(), WinSystem.GetMouseSpeed()));

                // Answering "Yes" resets the form, the saved config and the engine config. It also
                // sets Windows back to 3 wheel lines and pointer speed 10 and records those values
                // as the baseline.
                Click(form, "buttonDefaults", "Yes");

                Assert.Equal(120, form.Get<TrackBar>("trackBarSpeed").Value);
                var fresh = SavedConfig();
                Assert.Equal(120, fresh.Profiles["Default"].Scroll.SpeedPx);
                Assert.Equal((3, 10), (WinSystem.GetWheelScrollLines(), WinSystem.GetMouseSpeed()));
                Assert.Equal((3, 10), (fresh.App.Global.Baseline.WheelLines, fresh.App.Global.Baseline.PointerSpeed));
                Assert.Contains("\"ScrollSpeed\": 120", EngineConfig());
            });
        }

        [Fact]
        public void ImportOfExportBringsOldValuesBackAndNonConfigIsRefused()
        {
            // The export file sits one level above the data directory, so resetting or rewriting
            // the data directory doesn't touch it.
            string file = Path.Combine(App.DataDir, "..", "saved.btconfig");
            Ui.Run(() =>
            {
                var form = App.Start();
                Ui.Call(form, "ExportConfig", file);
                form.Get<TrackBar>("trackBarSpeed").Value = 333;
                Click(form, "buttonApply");

                // Importing the file exported before speed was set to 333 must bring back 120 in
                // the form, the saved config and the engine config alike.
                Assert.True((bool)Ui.Call(form, "ImportConfig", file)!);
                Assert.Equal(120, form.Get<TrackBar>("trackBarSpeed").Value);
                Assert.Equal(120, SavedConfig().Profiles["Default"].Scroll.SpeedPx);
                Assert.Contains("\"ScrollSpeed\": 120", EngineConfig());

                string before = File.ReadAllText(ConfigStore.GetAppConfigPath());
                // Three refused inputs: valid JSON with the wrong shape, text that is not JSON,
                // and a profile whose Scroll is null.
                foreach (var bad in new[] { "{\"Theme\":\"Dark\"}", "not json", "{\"App\":{},\"Profiles\":{\"P\":{\"Scroll\":null}}}" })
                {
                    File.WriteAllText(file, bad);
                    using var answerer = new Ui.Answerer("OK");
                    Assert.False((bool)Ui.Call(form, "ImportConfig", file)!);
                    Assert.Contains("not a ButterScroll settings file", answerer.Text);
                }
                // A failed import must leave the saved app config byte-for-byte unchanged.
                Assert.Equal(before, File.ReadAllText(ConfigStore.GetAppConfigPath()));
            });
        }

        [Fact]
        public void AddAppRefusesEmptyAndDuplicateNames()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                var list = form.Get<ListBox>("listBoxExcludedApps");
                // Whitespace-only text and Cancel both add nothing; the later assert proves the
                // list ends up with one entry.
                Click(form, "buttonAddApp", "=   ");
                Click(form, "buttonAddApp", "Cancel");
                Click(form, "buttonAddApp", "=chrome.exe");
                // The duplicate check ignores case, so "CHROME.EXE" is refused because
                // "chrome.exe" is already present; "OK" dismisses the warning.
                using (var answerer = new Ui.Answerer("=CHROME.EXE", "OK"))
                {
                    form.Get<Button>("buttonAddApp").PerformClick();
                    Assert.Contains("already in the list", answerer.Text);
                }
                Assert.Equal(new[] { "chrome.exe" }, list.Items.Cast<string>());

                Click(form, "buttonApply");
                Assert.Equal(new[] { "chrome.exe" }, SavedConfig().Profiles["Default"].ExcludedApps);

                list.SelectedIndex = 0;
                Click(form, "buttonRemoveApp");
                Assert.Empty(list.Items);
            });
        }

        [Fact]
        public void ProfilesAddRenameCloneRemoveKeepingTheLastOne()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                var combo = form.Get<ComboBox>("comboBoxProfileName");
                var panel = form.Get<Panel>("panelAdvanced2");
                Assert.False(panel.Visible);
                form.Get<ComboBox>("comboBoxMode").SelectedIndex = 1;
                form.Get<CheckBox>("checkBoxEnableProfiles").Checked = true;
                Assert.True(panel.Visible);
                // The advanced panel appears only with mode index 1 and profiles enabled, and its
                // expected height is 91.
                Assert.Equal(91, panel.Height);

                // Adding a profile keeps the unapplied Mode, Enable profiles and pending mark; after Apply,
                // a renamed profile is not yet in effect.
                var pending = form.Get<Label>("labelPendingApply");
                Click(form, "buttonAddProfile", "=Work");
                Assert.Equal((1, true, true, true), (form.Get<ComboBox>("comboBoxMode").SelectedIndex, form.Get<CheckBox>("checkBoxEnableProfiles").Checked, panel.Visible, pending.Visible));
                Click(form, "buttonApply");
                // "work" differs from "Work" only in case and is refused, so profile names are
                // compared without regard to case.
                Click(form, "buttonAddProfile", "=work", "OK");
                // The rename turns "Work" into "Office" and sets the pending mark again.
                Click(form, "buttonEditProfile", "=Office");
                Assert.True(pending.Visible);
                Click(form, "buttonCloneProfile", "=Office 2");
                Assert.Equal(new[] { "Default", "Office", "Office 2" }, combo.Items.Cast<string>());
                Assert.Equal(new[] { "Default", "Office", "Office 2" }, SavedConfig().Profiles.Keys);
                // A clone becomes the selected profile, so the next Remove deletes "Office 2".
                Assert.Equal("Office 2", combo.SelectedItem);

                Click(form, "buttonRemoveProfile", "Yes");
                combo.SelectedItem = "Office";
                Click(form, "buttonRemoveProfile", "Yes");
                Assert.Equal(new[] { "Default" }, combo.Items.Cast<string>());

                using (var answerer = new Ui.Answerer("OK"))
                {
                    form.Get<Button>("buttonRemoveProfile").PerformClick();
                    // Removing is refused once only one profile remains, and the saved config
                    // keeps "Default".
                    Assert.Contains("last profile cannot be removed", answerer.Text);
                }
                Assert.Equal(new[] { "Default" }, SavedConfig().Profiles.Keys);
            });
        }

        [Fact]
        public void HotkeyTextIsCheckedAndItsMessageSwitchesProfile()
        {
            Ui.Run(() =>
            {
                var form = StartAdvancedWithProfiles();
                Click(form, "buttonAddProfile", "=Game");

                // Free text that doesn't parse as a hotkey is rejected with a message and is not
                // stored.
                using (var answerer = new Ui.Answerer("=Ctrl+Banana", "OK"))
                {
                    form.Get<Button>("buttonEditHotKey").PerformClick();
                    Assert.Contains("is not a hotkey", answerer.Text);
                }
                Click(form, "buttonEditHotKey", "=Ctrl+Alt+1");
                form.Get<CheckBox>("checkBoxEnableHotKey").Checked = true;
                form.Get<TrackBar>("trackBarSpeed").Value = 400;
                Click(form, "buttonApply");
                Assert.Equal("Ctrl+Alt+1", SavedConfig().Profiles["Game"].Hotkey);

                // Switching back to Default and applying sets the engine to speed 120, so the
                // later switch to 400 can only come from the hotkey.
                form.Get<ComboBox>("comboBoxProfileName").SelectedItem = "Default";
                Click(form, "buttonApply");
                Assert.Contains("\"ScrollSpeed\": 120", EngineConfig());

                // A hotkey message for id 1 is sent straight to WndProc, as Windows would deliver
                // it. This selects "Game", saves it, and writes that profile's speed of 400.
                var hotkey = Message.Create(form.Handle, 0x0312, (IntPtr)1, IntPtr.Zero);
                Ui.Call(form, "WndProc", hotkey);
                Assert.Equal("Game", SavedConfig().App.SelectedProfile);
                Assert.Contains("\"ScrollSpeed\": 400", EngineConfig());
            });
        }

        [Fact]
        public void TrayProfileListSwitchWritesThatProfilesEngineConfig()
        {
            Ui.Run(() =>
            {
                var form = StartAdvancedWithProfiles();
                Click(form, "buttonAddProfile", "=Slow");
                form.Get<TrackBar>("trackBarSpeed").Value = 40;
                Click(form, "buttonApply");
                form.Get<ComboBox>("comboBoxProfileName").SelectedItem = "Default";
                Click(form, "buttonApply");
                Assert.Contains("\"ScrollSpeed\": 120", EngineConfig());

                var tray = form.Get<ToolStripMenuItem>("menuItemProfiles");
                // The tray profile menu is enabled because profiles were turned on in setup.
                Assert.True(tray.Enabled);
                tray.DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Text == "Slow").PerformClick();

                // Picking "Slow" from the tray writes its speed of 40 and restarts the engine with
                // it. The form's trackbar follows, and the tray item becomes checked.
                Assert.Contains("\"ScrollSpeed\": 40", EngineConfig());
                Assert.EndsWith(EngineConfig(), File.ReadAllText(App.EngineLog));
                Assert.Equal(40, form.Get<TrackBar>("trackBarSpeed").Value);
                Assert.True(tray.DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Text == "Slow").Checked);
            });
        }
    }
}
