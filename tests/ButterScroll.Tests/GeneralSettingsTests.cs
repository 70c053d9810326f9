/*
 * Tests the update check, theme reloading and engine auto-refresh against a freshly reset app.
 * Each test serves a version file from a local FileServer, points BUTTERSCROLL_VERSION_URL at it,
 * runs Form1 on the UI thread and records the dialogs an Answerer clicks through. Results are then
 * read back from the saved general config or the engine's process id.
 */
using System.Diagnostics;
using Xunit;

namespace ButterScroll.Tests
{
    /// <summary>
    /// Tests in the "ui" collection run one at a time, as they share the single UI thread, the data
    /// directory and the engine process.
    /// </summary>
    [Collection("ui")]
    public class GeneralSettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a clean first run.
        /// </summary>
        public GeneralSettingsTests() => App.Reset();

        /// <summary>Runs the update check with the version server answering the given text.</summary>
        private static string CheckForUpdates(string latest, bool manual, params string[] answers)
        {
            using var server = new Ui.FileServer();
            // The reply ends in a newline, so the check must trim what it reads before comparing
            // versions.
            server.Files["btversion.txt"] = System.Text.Encoding.ASCII.GetBytes(latest + "\n");
            Environment.SetEnvironmentVariable("BUTTERSCROLL_VERSION_URL", server.Url + "btversion.txt");
            try
            {
                string dialogs = "";
                Ui.Run(() =>
                {
                    var form = App.Start();
                    using var answerer = new Ui.Answerer(answers);
                    if (manual)
                    {
                        form.Get<Button>("buttonUpdateCheck").PerformClick();
                        // A manual check ends in a dialog, so the wait stops at the first one seen
                        // or after 8 seconds.
                        Ui.PumpUntil(() => answerer.Seen.Count > 0, 8000);
                    }
                    else
                    {
                        // The automatic check is called by reflection and its Task pumped to
                        // completion, so any dialog it shows is answered before the text is read.
                        var check = (Task)Ui.Call(form, "TryAutoCheckForUpdatesAsync", false)!;
                        Ui.PumpUntil(() => check.IsCompleted);
                    }
                    dialogs = answerer.Text;
                });
                return dialogs;
            }
            finally
            {
                // Cleared in finally, so a failing test never leaves later tests pointed at a
                // closed server.
                Environment.SetEnvironmentVariable("BUTTERSCROLL_VERSION_URL", null);
            }
        }

        [Fact]
        public void NewerVersionAsksAndNoSnoozesWithCheckTimeSaved()
        {
            // Answering No to the offered 1.5.0 must record the check time and snooze further
            // prompts for roughly one day.
            string dialogs = CheckForUpdates("1.5.0", false, "No");

            Assert.Contains("Latest version: 1.5.0", dialogs);
            var saved = GeneralConfigStore.LoadOrCreate();
            Assert.InRange(saved.LastUpdateCheckUtc!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // The window of 23 to 24 hours from the assertion time allows for the time the check
            // itself took.
            Assert.InRange(saved.SnoozeUntilUtc!.Value, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(24));
        }

        [Theory]
        [InlineData("1.4.4", true)]
        [InlineData("<html>not found</html>", false)]
        public void SameVersionAsksNothingAndAReplyThatIsNoVersionIsRetried(string latest, bool checkSaved)
        {
            // 1.4.4 is reported as up to date elsewhere, so it counts as the current version; an
            // HTML page is no version, so no check time is stored and the next automatic check
            // tries again.
            string dialogs = CheckForUpdates(latest, false);

            Assert.Equal("", dialogs);
            Assert.Equal(checkSaved, GeneralConfigStore.LoadOrCreate().LastUpdateCheckUtc.HasValue);
            Assert.Null(GeneralConfigStore.LoadOrCreate().SnoozeUntilUtc);
        }

        [Fact]
        public void UpdateButtonSkipsTheTimersGatesAndSaysUpToDate()
        {
            // Automatic checks off, checked just now and snoozed for five hours: every gate that
            // would stop an automatic check is closed.
            GeneralConfigStore.Save(new GeneralConfig { AutoCheckUpdates = false, LastUpdateCheckUtc = DateTime.UtcNow, SnoozeUntilUtc = DateTime.UtcNow.AddHours(5) });

            Assert.Contains("1.4.4 is up to date", CheckForUpdates("1.4.4", true, "OK"));
        }

        [Fact]
        public void ThemeChangeOnDiskRethemesTheOpenWindow()
        {
            GeneralConfigStore.Save(new GeneralConfig { Theme = "Light" });
            Ui.Run(() =>
            {
                var form = App.Start();
                // 245, 245, 250 is the light theme's window colour; the dark colours below show
                // the saved change reached the open window within 10 seconds.
                Assert.Equal(Color.FromArgb(245, 245, 250), form.BackColor);

                var edited = GeneralConfigStore.LoadOrCreate();
                edited.Theme = "Dark";
                GeneralConfigStore.Save(edited);

                Assert.True(Ui.PumpUntil(() => form.BackColor == Color.FromArgb(92, 94, 100), 10000));
                Assert.Equal(Color.FromArgb(82, 84, 90), form.Get<Panel>("panelAdvanced3").BackColor);
            });
        }

        [Fact]
        public void AutoRefreshRestartsEngineOnceWithinCooldown()
        {
            Ui.Run(() =>
            {
                var form = App.Start();
                // Turning auto-refresh on through the config change handler starts an engine,
                // whose process id is the baseline.
                form.OnGeneralConfigChanged(new GeneralConfig { AutoRefreshSmoothScrolling = true });
                // SingleOrDefault gives 0 when no engine runs and throws if two do, so a restart
                // that leaves the old engine alive fails here too.
                int EnginePid() => Process.GetProcessesByName("ButterScrollEngine").Select(p => p.Id).SingleOrDefault();
                int first = EnginePid();
                Assert.NotEqual(0, first);

                Ui.Call(form, "RequestAutoRefresh", "wake");
                Assert.True(Ui.PumpUntil(() => EnginePid() is int pid && pid != 0 && pid != first, 10000));
                int second = EnginePid();

                Ui.Call(form, "RequestAutoRefresh", "unlock");
                // A second request soon after the first must be ignored: two seconds of pumping
                // still find the same engine process.
                Ui.Pump(2000);
                Assert.Equal(second, EnginePid());
            });
        }
    }
}
