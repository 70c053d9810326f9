/*
 * Carries the values the updater starts with: install folder, setup URL, target version, window
 * title and the expected setup SHA-256.
 */
namespace ButterScrollUpdater
{
    public sealed class UpdaterLaunchInfo
    {
        public bool IsTempMode { get; set; }
        public string InstallDir { get; set; } = string.Empty;
        public string SetupUrl { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }
}
