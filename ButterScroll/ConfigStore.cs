/*
 * Loads, creates, migrates and saves the app's settings as JSON files in a ButterScroll folder
 * under local application data, and writes a flat engine config built from one profile.
 * LoadOrCreate tries the v3 app file first and restores it from its .bak copy when it is blank or
 * will not parse. If that fails, it migrates from the older engine settings through Settings.Load,
 * and as a last resort it builds fresh defaults. The migrate and fresh paths both Save the app
 * config and write the engine file before returning. Backup copies exist only after BackupNow has
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ButterScroll.Config;

namespace ButterScroll
{
    public static class ConfigStore
    {
        /// <summary>
        /// Every public writer creates this folder on demand, and all the file paths below are
        /// built from it.
        /// </summary>
        private static readonly string AppDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ButterScroll");

        private static readonly string AppConfigPath = Path.Combine(AppDir, "butterscroll_app_v3.json");
        private static readonly string EngineConfigPath = Path.Combine(AppDir, "butterscroll_config.json");

        /// <summary>
        /// The backup paths are the main path plus ".bak". Only BackupNow writes them, and only
        /// TryRestoreFromBak reads them.
        /// </summary>
        private static readonly string AppConfigBakPath = AppConfigPath + ".bak";
        private static readonly string EngineConfigBakPath = EngineConfigPath + ".bak";

        public static string GetEngineConfigPath() => EngineConfigPath;
        public static string GetAppConfigPath() => AppConfigPath;

        /// <summary>
        /// Never returns null, because every failure falls through to the next source. Any branch
        /// other than a successful v3 load also rewrites both config files.
        /// </summary>
        public static AppConfigV3 LoadOrCreate()
        {
            Directory.CreateDirectory(AppDir);

            if (File.Exists(AppConfigPath))
            {
                // A restore is attempted here, but if the backup is missing or empty the blank
                // file stays. The parse below then fails, the second restore fails the same way,
                // and control moves on to the engine file.
                if (IsBlankFile(AppConfigPath))
                    TryRestoreFromBak(AppConfigPath, AppConfigBakPath);

                if (TryLoadJson<AppConfigV3>(AppConfigPath, out var cfg) && cfg != null)
                    return cfg;

                // This covers a non-blank file that does not parse. The backup overwrites the main
                // file, so the unreadable content is lost even if the backup also fails to parse.
                if (TryRestoreFromBak(AppConfigPath, AppConfigBakPath) &&
                    TryLoadJson<AppConfigV3>(AppConfigPath, out cfg) && cfg != null)
                    return cfg;
            }

            // WriteEngineConfig also writes this file for v3 configs. So an unusable v3 file next
            // to an engine file leads to a migration from the engine file rather than to fresh
            // defaults. Any exception from loading or migrating falls through to CreateFresh.
            if (File.Exists(EngineConfigPath))
            {
                try
                {
                    var old = Settings.Load();
                    return MigrateFromV12(old);
                }
                catch
                {
                    // fall-through to fresh
                }
            }

            return CreateFresh();
        }

        /// <summary>
        /// Overwrites the main file in place without touching the backup, and null properties are
        /// left out of the JSON.
        /// </summary>
        public static void Save(AppConfigV3 cfg)
        {
            Directory.CreateDirectory(AppDir);

            var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });

            File.WriteAllText(AppConfigPath, json);
        }

        /// <summary>
        /// AppFilterMode is compared case-insensitively, and any other value, including null, is
        /// treated as Excluded. Only the active app list is written; the other stays null and is
        /// omitted by WhenWritingNull. Both line counts are clamped to 1..100, so 0 becomes 1 and
        /// 250 becomes 100. With no naming policy set, property names such as wheelLines are
        /// written exactly as spelled.
        /// </summary>
        public static void WriteEngineConfig(Profile p)
        {
            bool included = string.Equals(p.AppFilterMode, "Included", StringComparison.OrdinalIgnoreCase);

            var outObj = new
            {
                Enabled = true,
                Direction = "Normal",
                EnableButterScroll = p.Scroll.Enabled,
                ScrollSpeed = p.Scroll.SpeedPx,
                ScrollDownAcceleration = p.Scroll.DownAccel,
                ScrollUpAcceleration = p.Scroll.UpAccel,
                AccelerationDelta = p.Scroll.AccelDelta,
                AccelerationMax = p.Scroll.AccelMax,
                ScrollDuration = p.Scroll.DurationMs,
                EasingTail = p.Scroll.EasingTail,
                ReverseScroll = p.Scroll.Reverse,
                HorizontalScroll = p.Scroll.Horizontal,
                EasingName = p.Scroll.EasingName,
                OtherAppsLinesToScroll = Math.Max(1, Math.Min(100, p.OtherAppsLinesToScroll)),
                ListUsage = included ? "Included" : "Excluded",
                wheelLines = Math.Max(1, Math.Min(100, p.System.WheelLines)),
                ExcludedApps = included ? null : (p.ExcludedApps ?? new List<string>()),
                IncludedApps = included ? (p.IncludedApps ?? new List<string>()) : null
            };

            Directory.CreateDirectory(AppDir);

            var json = JsonSerializer.Serialize(outObj, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });

            File.WriteAllText(EngineConfigPath, json);
        }

        /// <summary>
        /// Each copy has its own try, so a failure on one file does not stop the other, and
        /// failures are silent.
        /// </summary>
        public static void BackupNow()
        {
            Directory.CreateDirectory(AppDir);
            try { if (File.Exists(AppConfigPath)) File.Copy(AppConfigPath, AppConfigBakPath, overwrite: true); } catch { }
            try { if (File.Exists(EngineConfigPath)) File.Copy(EngineConfigPath, EngineConfigBakPath, overwrite: true); } catch { }
        }

        /// <summary>
        /// A missing, zero-length, whitespace-only or unreadable file all count as blank.
        /// </summary>
        private static bool IsBlankFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return true;
                var fi = new FileInfo(path);
                if (fi.Length == 0) return true;
                var text = File.ReadAllText(path);
                return string.IsNullOrWhiteSpace(text);
            }
            catch { return true; }
        }

        /// <summary>
        /// A zero-length backup is refused so that it cannot replace the main file with nothing.
        /// Returns true only once the copy has succeeded.
        /// </summary>
        private static bool TryRestoreFromBak(string mainPath, string bakPath)
        {
            try
            {
                if (!File.Exists(bakPath)) return false;
                var fi = new FileInfo(bakPath);
                if (fi.Length == 0) return false;

                File.Copy(bakPath, mainPath, overwrite: true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A JSON literal null deserializes to null and returns false. Read or parse exceptions
        /// also return false, and result is left at its default.
        /// </summary>
        private static bool TryLoadJson<T>(string path, out T? result)
        {
            result = default;
            try
            {
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return false;
                result = JsonSerializer.Deserialize<T>(json);
                return result != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// The baseline records the current Windows wheel lines and pointer speed with a UTC
        /// timestamp. The default profile's System setpoints start at the same values.
        /// </summary>
        private static AppConfigV3 CreateFresh()
        {
            var global = new Global
            {
                Baseline = new Baseline(
                    wheelLines: WinSystem.GetWheelScrollLines(),
                    pointerSpeed: WinSystem.GetMouseSpeed(),
                    whenUtc: DateTime.UtcNow
                )
            };

            var profile = new Profile
            {
                IsDefault = true,
                Scroll = new ScrollSettings(),          // uses records’ defaults
                System = new SystemSetpoints(
                    WheelLines: WinSystem.GetWheelScrollLines(),
                    PointerSpeed: WinSystem.GetMouseSpeed()
                )
            };

            var cfg = new AppConfigV3
            {
                App = new AppSection
                {
                    Mode = "basic",
                    UseProfiles = false,
                    SelectedProfile = "Default",
                    StartWithWindows = new StartWithWindows(false, "Normal"),
                    Global = global
                },
                Profiles = new() { ["Default"] = profile }
            };

            Save(cfg);
            WriteEngineConfig(profile);
            return cfg;
        }

        /// <summary>
        /// Scroll fields are copied from the old flat settings. System setpoints are read from
        /// current Windows values rather than from the old file. The filter mode is fixed to
        /// Excluded and other-app lines to 3, so the engine file written at the end keeps the old
        /// excluded list.
        /// </summary>
        private static AppConfigV3 MigrateFromV12(Settings oldFlat)
        {
            var global = new Global
            {
                Baseline = new Baseline(
                    wheelLines: WinSystem.GetWheelScrollLines(),
                    pointerSpeed: WinSystem.GetMouseSpeed(),
                    whenUtc: DateTime.UtcNow
                )
            };

            var profile = new Profile{ IsDefault = true };

            // Scroll group
            profile.Scroll = new ScrollSettings
            {
                Enabled     = oldFlat.EnableButterScroll,
                SpeedPx     = oldFlat.ScrollSpeed,
                DownAccel   = oldFlat.ScrollDownAcceleration,
                UpAccel     = oldFlat.ScrollUpAcceleration,
                AccelDelta  = oldFlat.AccelerationDelta,
                AccelMax    = oldFlat.AccelerationMax,
                DurationMs  = oldFlat.ScrollDuration,
                EasingTail  = oldFlat.EasingTail,
                EasingName  = oldFlat.EasingName,
                Reverse     = oldFlat.ReverseScroll,
                Horizontal  = oldFlat.HorizontalScroll
            };

            // System group
            profile.System = new SystemSetpoints(
                WheelLines: WinSystem.GetWheelScrollLines(),
                PointerSpeed: WinSystem.GetMouseSpeed()
            );

            profile.AppFilterMode = "Excluded";
            profile.OtherAppsLinesToScroll = 3;

            // ToList gives the profile its own list; a null old list becomes an empty one.
            profile.ExcludedApps = oldFlat.ExcludedApps?.ToList() ?? new List<string>();
            // leave IncludedApps unset (null) for a clean profile

            var cfg = new AppConfigV3
            {
                App = new AppSection
                {
                    Mode = "basic",
                    UseProfiles = false,
                    StartWithWindows = new StartWithWindows(oldFlat.AutoStart, oldFlat.StartupMode ?? "Normal"),
                    SelectedProfile = "Default",
                    Global = global
                },
                Profiles = new() { ["Default"] = profile }
            };

            // Saving both files here means the next LoadOrCreate finds a valid v3 file and skips
            // migration.
            Save(cfg);
            WriteEngineConfig(profile);
            return cfg;
        }

        /// <summary>Delete app and engine configs (full reset on next run).</summary>
        public static void DeleteAllConfigFiles()
        {
            // The .bak copies are not deleted. LoadOrCreate only consults them when the main app
            // file exists, and with both main files gone the next run goes straight to
            // CreateFresh.
            try { if (File.Exists(AppConfigPath)) File.Delete(AppConfigPath); } catch { }
            try { if (File.Exists(EngineConfigPath)) File.Delete(EngineConfigPath); } catch { }
        }
    }
}
