using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ButterScroll
{
    /// <summary>
    /// Trial and licence state. The trial start lives in the registry rather than the config files,
    /// so a settings reset cannot restart the trial; only the licence server's yes activates.
    /// </summary>
    public static class LicenseManager
    {
        private const string RegistryPath = @"Software\ButterScroll";
        private const string TrialStartValue = "TrialStartUtc";
        private const string LicenseKeyValue = "LicenseKey";
        private const int TrialDays = 14;
        private const string DefaultLicenseServerUrl = "https://license.example/api/validate";

        public static bool IsActivated { get; private set; }

        /// <summary>Records the trial start on the first run.</summary>
        public static void Initialize()
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key.GetValue(TrialStartValue) == null)
                key.SetValue(TrialStartValue, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Asks the licence server about the stored key, if any. No key, no answer or any other answer
        /// than "valid" leaves the program unactivated.
        /// </summary>
        public static async Task SilentLicenseCheckAsync()
        {
            IsActivated = false;
            try
            {
                string licenseKey;
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    licenseKey = key?.GetValue(LicenseKeyValue) as string;
                if (string.IsNullOrWhiteSpace(licenseKey))
                    return;

                string url = Environment.GetEnvironmentVariable("BUTTERSCROLL_LICENSE_URL") ?? DefaultLicenseServerUrl;
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("key", licenseKey) });
                using var response = await client.PostAsync(url, content);
                string answer = (await response.Content.ReadAsStringAsync()).Trim();
                IsActivated = response.IsSuccessStatusCode && answer == "valid";
            }
            catch
            {
                IsActivated = false;
            }
        }

        /// <summary>
        /// A trial start that is missing or does not read as a date counts as long past, so the
        /// trial cannot be reopened by damaging the value.
        /// </summary>
        private static DateTime GetTrialStartUtc()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return DateTime.TryParse(key?.GetValue(TrialStartValue) as string, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var start) ? start.ToUniversalTime() : DateTime.MinValue;
        }

        public static int TrialDaysLeft()
        {
            double used = (DateTime.UtcNow - GetTrialStartUtc()).TotalDays;
            return (int)Math.Max(0, Math.Ceiling(TrialDays - used));
        }

        public static bool IsTrialExpired()
        {
            return !IsActivated && TrialDaysLeft() <= 0;
        }
    }
}
