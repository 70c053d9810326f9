/*
 * Gives the UI tests one way to wipe ButterScroll's files, registry values, engine processes and
 * saved system-settings state, open Form1 and wait until it is ready, read its private fields, and
 * seed the trial registry values.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ButterScroll.Tests
{
    /// <summary>Starts ButterScroll's window as Program does, each time from a clean first run.</summary>
    internal static class App
    {
        public static string DataDir => Path.GetDirectoryName(ConfigStore.GetAppConfigPath())!;

        public static string EngineLog => Path.Combine(DataDir, "ButterScrollEngine.log");

        public static bool EngineRunning => Process.GetProcessesByName("ButterScrollEngine").Length > 0;

        /// <summary>No engine, config files, trial, licence key, startup entry or system settings.</summary>
        public static void Reset()
        {
            // The engine is killed and waited for before anything else, so no engine process is
            // left running when its data directory is removed.
            foreach (var p in Process.GetProcessesByName("ButterScrollEngine")) { p.Kill(); p.WaitForExit(); }
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
            // Passing false makes a missing key no error, so Reset also works on an already clean
            // machine.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ButterScroll", false);
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".user32_state"));
        }

        public static Form1 Start()
        {
            var form = new Form1();
            form.Show();
            // Must be called inside Ui.Run, since it pumps the calling thread's messages; it waits
            // up to PumpUntil's 20 second default for the private _uiReady flag.
            if (!Ui.PumpUntil(() => Ui.Field<bool>(form, "_uiReady")))
                throw new TimeoutException("Form1 did not finish loading");
            return form;
        }

        public static T Get<T>(this Form1 form, string name) => Ui.Field<T>(form, name);

        public static void SetTrialStart(DateTime utc, string? licenseKey = null)
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\ButterScroll");
            // The round-trip "o" format keeps the UTC time exact, so trial days are counted from
            // the moment the test chose.
            key.SetValue("TrialStartUtc", utc.ToString("o"));
            if (licenseKey != null) key.SetValue("LicenseKey", licenseKey);
        }
    }
}
