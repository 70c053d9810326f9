using System;
using System.Collections.Generic;

namespace ButterScroll.Config
{
    /// <summary>
    /// The app config (butterscroll_app_v3.json): app-wide settings plus the named profiles.
    /// </summary>
    public class AppConfigV3
    {
        public AppSection App { get; set; } = new AppSection();
        public Dictionary<string, Profile> Profiles { get; set; } = new Dictionary<string, Profile>();
    }

    public class AppSection
    {
        /// <summary>"basic" or "advanced".</summary>
        public string Mode { get; set; } = "basic";
        public bool UseProfiles { get; set; }
        public string SelectedProfile { get; set; } = "Default";
        public StartWithWindows StartWithWindows { get; set; } = new StartWithWindows(false, "Normal");
        public Global Global { get; set; } = new Global();
    }

    /// <summary>Mode is "Normal" or "Admin"; the updater reads it to restart ButterScroll the same way.</summary>
    public record StartWithWindows(bool Enabled, string Mode);

    public class Global
    {
        public Baseline Baseline { get; set; }
    }

    /// <summary>
    /// The Windows wheel lines and pointer speed as they were before ButterScroll changed them; they
    /// are put back when scrolling is turned off.
    /// </summary>
    public class Baseline
    {
        public Baseline(int wheelLines, int pointerSpeed, DateTime whenUtc)
        {
            WheelLines = wheelLines;
            PointerSpeed = pointerSpeed;
            WhenUtc = whenUtc;
        }

        public int WheelLines { get; }
        public int PointerSpeed { get; }
        public DateTime WhenUtc { get; }
    }

    public class Profile
    {
        public bool IsDefault { get; set; }
        public ScrollSettings Scroll { get; set; } = new ScrollSettings();
        public SystemSetpoints System { get; set; } = new SystemSetpoints(3, 10);
        /// <summary>"Excluded" or "Included": which of the two lists the engine uses.</summary>
        public string AppFilterMode { get; set; } = "Excluded";
        public int OtherAppsLinesToScroll { get; set; } = 3;
        public List<string> ExcludedApps { get; set; } = new List<string>();
        public List<string> IncludedApps { get; set; }
        public bool HotkeyEnabled { get; set; }
        /// <summary>A combination such as "Ctrl+Alt+1" that switches to this profile.</summary>
        public string Hotkey { get; set; }
    }

    /// <summary>The engine's scroll settings; the defaults are a fresh profile's values.</summary>
    public record ScrollSettings
    {
        public bool Enabled { get; init; } = true;
        public int SpeedPx { get; init; } = 120;
        public int DownAccel { get; init; } = 10;
        public int UpAccel { get; init; } = 10;
        public int AccelDelta { get; init; } = 70;
        public int AccelMax { get; init; } = 6;
        public int DurationMs { get; init; } = 400;
        public int EasingTail { get; init; } = 50;
        public string EasingName { get; init; } = "EaseOutCubic";
        public bool Reverse { get; init; }
        public bool Horizontal { get; init; }
    }

    /// <summary>The Windows wheel lines (1–100) and pointer speed (1–20) a profile sets.</summary>
    public record SystemSetpoints(int WheelLines, int PointerSpeed);
}
