/*
 * Tests the separate updater program, whose assembly is referenced under the updater alias.
 * Argument parsing is reached through the private ParseLaunchArgs method, and whole runs show
 * UpdaterForm on the UI thread with a FileServer supplying the setup file. Each run is judged by
 * the dialogs it raised, its status text and the logs and files it left in temp folders.
 */
extern alias updater;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;
using UpdaterForm = updater::ButterScrollUpdater.UpdaterForm;
using UpdaterLaunchInfo = updater::ButterScrollUpdater.UpdaterLaunchInfo;

namespace ButterScroll.Tests
{
    [Collection("ui")]
    public class UpdaterTests
    {
        private static UpdaterLaunchInfo Parse(params string[] args)
        {
            var program = typeof(UpdaterForm).Assembly.GetType("ButterScrollUpdater.Program")!;
            // ParseLaunchArgs is private and static, so it is found and invoked by reflection.
            return (UpdaterLaunchInfo)program.GetMethod("ParseLaunchArgs", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { args })!;
        }

        [Fact]
        public void ArgumentsReachLaunchInfo()
        {
            var info = Parse("--installDir=\"C:\\Apps\\BS\"", "--setupUrl=http://x/s.exe", "--version=1.5.0",
                "--title=Update now", "--sha256=AB12", "--unknown=1", "--tempMode=TRUE");
            // The quotes around the install directory are stripped, --unknown is ignored, and
            // tempMode reads TRUE as true and 0 as false.
            Assert.Equal("C:\\Apps\\BS", info.InstallDir);
            Assert.Equal("http://x/s.exe", info.SetupUrl);
            Assert.Equal("1.5.0", info.Version);
            Assert.Equal("Update now", info.Title);
            Assert.Equal("AB12", info.Sha256);
            Assert.True(info.IsTempMode);
            Assert.False(Parse("--tempMode=0").IsTempMode);
        }

        /// <summary>
        /// BitConverter gives uppercase hex pairs joined by dashes, so removing the dashes leaves a
        /// 64-character uppercase hash.
        /// </summary>
        private static string Sha256(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

        /// <summary>Shows the updater window and waits until it closes; returns the dialogs it showed.</summary>
        private static (string dialogs, string status, string title) RunUpdater(UpdaterLaunchInfo info, params string[] answers)
        {
            string dialogs = "", status = "", title = "";
            Ui.Run(() =>
            {
                // The answerer exists before the form is shown, so dialogs raised during startup
                // are caught as well.
                using var answerer = new Ui.Answerer(answers);
                var form = new UpdaterForm(info);
                title = form.Text;
                form.Show();
                // A run ends when the form closes itself or shows its first dialog, with a 30
                // second limit.
                Ui.PumpUntil(() => form.IsDisposed || answerer.Seen.Count > 0, 30000);
                // The status label sits inside the form's first child control and can only be read
                // while the form is still open.
                if (!form.IsDisposed) status = form.Controls[0].Controls["labelStatus"].Text;
                dialogs = answerer.Text;
            });
            return (dialogs, status, title);
        }

        [Fact]
        public void FullUpdateStopsButterScrollRunsSetupAndRestartsIt()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid())).FullName;
            // The setup copied in as ButterScroll.exe writes ButterScroll.exe.log when started,
            // which shows the updater launched ButterScroll again after installing.
            File.Copy(Ui.Stub("ButterScrollSetup.exe"), Path.Combine(dir, "ButterScroll.exe"));
            // A native process named ButterScroll, which the updater must stop before the setup runs.
            string fake = Path.Combine(dir, "ButterScroll");
            // A copy of sleep named ButterScroll runs for 60 seconds unless the updater ends it
            // first.
            File.Copy("/bin/sleep", fake);
            Process.Start("chmod", "+x " + fake)!.WaitForExit();
            using var running = Process.Start(fake, "60")!;

            using var server = new Ui.FileServer();
            server.Files["ButterScrollSetup.exe"] = File.ReadAllBytes(Ui.Stub("ButterScrollSetup.exe"));
            var info = new UpdaterLaunchInfo { IsTempMode = true, InstallDir = dir, SetupUrl = server.Url + "ButterScrollSetup.exe", Version = "1.4.5", Title = "Updating",
                Sha256 = Sha256(server.Files["ButterScrollSetup.exe"]) };

            var (dialogs, _, title) = RunUpdater(info);

            Assert.Equal("", dialogs);
            Assert.Equal("Updating", title);
            Assert.True(running.HasExited);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "ButterScroll.exe.log")), 10000));
            string setupPath = Path.Combine(Path.GetTempPath(), "ButterScrollUpdater", "ButterScrollSetup.exe");
            // The last line of the setup's log shows it ran with the silent install arguments.
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(setupPath + ".log").Trim().Split('\n').Last());
            // The downloaded setup must be deleted once it has run.
            Assert.False(File.Exists(setupPath));
        }

        [Fact]
        public void NoSetupUrlShowsMessageAndCloses()
        {
            // With no SetupUrl the updater shows a message, answered with OK, and closes.
            var (dialogs, _, _) = RunUpdater(new UpdaterLaunchInfo { IsTempMode = true }, "OK");
            Assert.Contains("No setup URL was provided", dialogs);
        }

        [Theory]
        [InlineData("missing.exe", true, "Failed to download update")]
        [InlineData("notaprogram.exe", true, "Failed to install update")]
        // A setup whose SHA-256 is not the one the updater was given is never run.
        [InlineData("ButterScrollSetup.exe", false, "does not match the expected SHA-256")]
        public void FailureOffersManualDownload(string file, bool rightHash, string message)
        {
            using var server = new Ui.FileServer();
            server.Files["notaprogram.exe"] = new byte[] { 1, 2, 3 };
            server.Files["ButterScrollSetup.exe"] = File.ReadAllBytes(Ui.Stub("ButterScrollSetup.exe"));
            string setupLog = Path.Combine(Path.GetTempPath(), "ButterScrollUpdater", "ButterScrollSetup.exe.log");
            // An old log is removed first, so its absence afterwards proves no setup was run in
            // this case.
            if (File.Exists(setupLog)) File.Delete(setupLog);
            var info = new UpdaterLaunchInfo { IsTempMode = true, InstallDir = Path.GetTempPath(), SetupUrl = server.Url + file,
                Sha256 = rightHash && server.Files.TryGetValue(file, out var body) ? Sha256(body) : Sha256(new byte[0]) };
            // No declines the offer to open the download page.
            var (dialogs, status, _) = RunUpdater(info, "No");
            Assert.Contains(message, dialogs);
            Assert.Contains("open the download link manually", dialogs);
            Assert.EndsWith("failed.", status);
            Assert.False(File.Exists(setupLog));
        }
    }
}
