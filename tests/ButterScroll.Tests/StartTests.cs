/*
 * Tests first start, config recovery and migration, the trial lock and the tray toggle. Each test
 * resets all state, then either calls ConfigStore directly or opens Form1 on the UI thread and
 * checks its controls, the files written to the data directory, the engine process and the Windows
 * settings.
 */
using System.Diagnostics;
using System.Text.Json;
using ButterScroll.Config;
using Xunit;

namespace ButterScroll.Tests
{
    [Collection("ui")]
    public class StartTests
    {
        public StartTests() => App.Reset();

        [Fact]
        public void FirstStartWritesConfigsShowsDefaultProfileAndRunsEngine()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                Assert.True(File.Exists(ConfigStore.GetAppConfigPath()));
                // The engine config is read once and reused below to check that the engine saw
                // exactly this text.
                string engineConfig = File.ReadAllText(ConfigStore.GetEngineConfigPath());
                Assert.Contains("\"ScrollSpeed\": 120", engineConfig);

                Assert.True(form.Get<CheckBox>("checkBoxEnable").Checked);
                Assert.Equal(120, form.Get<TrackBar>("trackBarSpeed").Value);
                Assert.Equal(400, form.Get<TrackBar>("trackBarScrollDuration").Value);
                Assert.Equal("Default", form.Get<ComboBox>("comboBoxProfileName").SelectedItem);
                Assert.Equal(0, form.Get<ComboBox>("comboBoxMode").SelectedIndex);

                Assert.True(App.EngineRunning);
                // The engine log must hold an argument line with the engine config path followed
                // by the config text, which proves the engine was started with that path and read
                // the file as written.
                Assert.Equal("args: " + ConfigStore.GetEngineConfigPath() + "\n" + engineConfig, File.ReadAllText(App.EngineLog));
                Assert.Equal("ButterScroll is running", form.Get<NotifyIcon>("notifyIconButterScroll").Text);
                Assert.Equal("Disable ButterScroll", form.Get<ToolStripMenuItem>("menuItemStatus").Text);
                Assert.Equal("Scroll engine: running", form.Get<Label>("labelEngineStatus").Text);
            });
        }

        [Fact]
        public void BlankAppConfigIsRestoredFromBackup()
        {
            // The data directory must exist before the backup and the blank config are written
            // into it.
            Directory.CreateDirectory(App.DataDir);
            var saved = new AppConfigV3 { App = new AppSection { Mode = "advanced" }, Profiles = { ["Work"] = new Profile { IsDefault = true } } };
            File.WriteAllText(ConfigStore.GetAppConfigPath() + ".bak", JsonSerializer.Serialize(saved));
            // Whitespace only, so the main file exists yet holds no config and the loader must
            // fall back to the .bak copy.
            File.WriteAllText(ConfigStore.GetAppConfigPath(), "  \n");

            var cfg = ConfigStore.LoadOrCreate();

            Assert.Equal("advanced", cfg.App.Mode);
            // Only the profile from the backup is kept; no Default profile is added beside Work.
            Assert.Equal(new[] { "Work" }, cfg.Profiles.Keys);
        }

        [Fact]
        public void UnreadableAppConfigMigratesOldFlatEngineConfig()
        {
            Directory.CreateDirectory(App.DataDir);
            // Invalid JSON forces the loader to rebuild the app config from the older flat engine
            // config.
            File.WriteAllText(ConfigStore.GetAppConfigPath(), "{ not json");
            File.WriteAllText(ConfigStore.GetEngineConfigPath(),
                "{\"EnableButterScroll\":true,\"ScrollSpeed\":200,\"ScrollDuration\":700,\"EasingName\":\"Linear\"," +
                "\"ExcludedApps\":[\"game.exe\"],\"AutoStart\":true,\"StartupMode\":\"Admin\"}");

            var cfg = ConfigStore.LoadOrCreate();

            var p = cfg.Profiles["Default"];
            Assert.Equal(200, p.Scroll.SpeedPx);
            Assert.Equal(700, p.Scroll.DurationMs);
            Assert.Equal(new[] { "game.exe" }, p.ExcludedApps);
            Assert.Equal(new StartWithWindows(true, "Admin"), cfg.App.StartWithWindows);
            // The flat input is written without spaces, so finding "ScrollSpeed": 200 with a space
            // proves the engine config was rewritten in indented form, not just left in place.
            Assert.Contains("\"ScrollSpeed\": 200", File.ReadAllText(ConfigStore.GetEngineConfigPath()));
            // The migrated speed must also be saved back into the app config file, not kept only
            // in memory.
            Assert.Equal(200, JsonSerializer.Deserialize<AppConfigV3>(File.ReadAllText(ConfigStore.GetAppConfigPath()))!.Profiles["Default"].Scroll.SpeedPx);
        }

        [Fact]
        public void WithinTrialSettingsAreEditableAndDaysLeftShown()
        {
            // Started 3.5 days ago, the label must read 11 days left and every setting must stay
            // editable.
            App.SetTrialStart(DateTime.UtcNow.AddDays(-3.5));
            Ui.Run(() =>
            {
                var form = App.Start();
                Assert.Equal("Trial: 11 days left", form.Get<Label>("labelTrialStatus").Text);
                Assert.True(form.Get<Button>("buttonApply").Enabled);
                Assert.True(form.Get<Button>("buttonImport").Enabled);
                Assert.True(form.Get<TrackBar>("trackBarSpeed").Enabled);
                Assert.True(form.Get<ToolStripMenuItem>("menuItemStatus").Enabled);
            });
        }

        [Fact]
        public void AfterTrialEverythingIsLockedAndStoredKeyIsRefused()
        {
            // Ports 40000 to 50000 lie outside FileServer's range of 20000 to 40000, so the two
            // servers never ask for the same port.
            int port = new Random().Next(40000, 50000);
            using var server = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Ui.RepoDir, "stubs", "license_server.py")} {port}") { UseShellExecute = false })!;
            Environment.SetEnvironmentVariable("BUTTERSCROLL_LICENSE_URL", $"http://127.0.0.1:{port}/validate");
            try
            {
                // Half a second lets the Python server start listening before the app asks it to
                // validate the key.
                Thread.Sleep(500);
                // Fifteen days in, with a stored key the server refuses, the app must stay
                // unactivated and lock everything.
                App.SetTrialStart(DateTime.UtcNow.AddDays(-15), licenseKey: "ABCD-1234");
                Ui.Run(() =>
                {
                    var form = App.Start();
                    Assert.False(LicenseManager.IsActivated);
                    Assert.Equal("Trial Expired ⛔", form.Get<Label>("labelTrialStatus").Text);
                    foreach (var name in new[] { "buttonApply", "buttonDefaults", "buttonImport", "buttonExport", "comboBoxProfileName", "buttonAddProfile", "comboBoxMode", "trackBarSpeed", "checkBoxEnable" })
                        Assert.False(form.Get<Control>(name).Enabled, name);
                    // An expired trial must not leave an engine running.
                    Assert.False(App.EngineRunning);
                    Assert.False(form.Get<ToolStripMenuItem>("menuItemStatus").Enabled);
                    Assert.Equal("ButterScroll trial expired", form.Get<NotifyIcon>("notifyIconButterScroll").Text);
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("BUTTERSCROLL_LICENSE_URL", null);
                // Killed in finally, so a failing assertion does not leave the license server
                // holding its port.
                server.Kill();
            }
        }

        [Fact]
        public void TrayItemTogglesScrollingAndRestoresBaseline()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                var item = form.Get<ToolStripMenuItem>("menuItemStatus");
                // As if a profile had changed the Windows settings since the baseline was taken.
                WinSystem.SetWheelScrollLines(40);
                // Values of 40 and 17 differ from those read at start, so restoring them is
                // visible.
                WinSystem.SetMouseSpeed(17);

                item.PerformClick();
                Assert.False(App.EngineRunning);
                // Disabling from the tray must stop the engine and put back 3 wheel lines and
                // mouse speed 10, the values present when the window started.
                Assert.Equal((3, 10), (WinSystem.GetWheelScrollLines(), WinSystem.GetMouseSpeed()));
                Assert.Equal("Enable ButterScroll", item.Text);
                // The disabled state is saved to the app config file on disk, not only shown in
                // the menu.
                Assert.False(JsonSerializer.Deserialize<AppConfigV3>(File.ReadAllText(ConfigStore.GetAppConfigPath()))!.Profiles["Default"].Scroll.Enabled);

                item.PerformClick();
                Assert.True(App.EngineRunning);
                Assert.Equal("Disable ButterScroll", item.Text);
                Assert.Equal("ButterScroll is running", form.Get<NotifyIcon>("notifyIconButterScroll").Text);
                // The tray toggle saves and applies at once, so no pending-apply notice may remain
                // visible.
                Assert.False(form.Get<Label>("labelPendingApply").Visible);
            });
        }
    }
}
