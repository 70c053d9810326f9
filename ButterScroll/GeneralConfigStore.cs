/*
 * Stores general application settings as indented JSON in generalconfig.json under
 * LocalApplicationData\ButterScroll. LoadOrCreate writes a default file when none exists or when
 * the file deserializes to null. On any exception it returns defaults without writing. Save writes
 * to a .tmp file first and then swaps it in, keeping the previous file as .bak; any failure during
 * the save is silently ignored.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ButterScroll
{
    public class GeneralConfig
    {
        public bool StartMinimizedToTray { get; set; }
        public bool AutoRefreshSmoothScrolling { get; set; }
        public int AutoRefreshDelaySeconds { get; set; }
        public DateTime? LastUpdateCheckUtc { get; set; }
        public DateTime? SnoozeUntilUtc { get; set; }
        /// <summary>
        /// Property initializers act as defaults for keys absent from the JSON, because
        /// System.Text.Json leaves unset properties at their constructed values. The other fields
        /// default to false, 0 and null.
        /// </summary>
        public bool AutoCheckUpdates { get; set; } = true;
        public string Theme { get; set; } = "System";
    }

    public static class GeneralConfigStore
    {
        private const string FolderName = "ButterScroll";
        private const string FileName = "generalconfig.json";

        public static string GetFolderPath()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, FolderName);
        }

        public static string GetFilePath()
        {
            return Path.Combine(GetFolderPath(), FileName);
        }

        public static GeneralConfig LoadOrCreate()
        {
            try
            {
                Directory.CreateDirectory(GetFolderPath());
                string path = GetFilePath();

                if (!File.Exists(path))
                {
                    var cfg = new GeneralConfig();
                    Save(cfg);
                    return cfg;
                }

                string json = File.ReadAllText(path);
                // A file containing the JSON literal null returns null here. Malformed JSON throws
                // instead and lands in the catch.
                var loaded = JsonSerializer.Deserialize<GeneralConfig>(json);

                if (loaded == null)
                {
                    var cfg = new GeneralConfig();
                    Save(cfg);
                    return cfg;
                }

                return loaded;
            }
            catch
            {
                // On a read or parse error, the bad file is left on disk unchanged, and nothing is
                // saved until Save is called.
                return new GeneralConfig();
            }
        }

        public static void Save(GeneralConfig cfg)
        {
            try
            {
                Directory.CreateDirectory(GetFolderPath());
                string path = GetFilePath();

                string json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // Writing the full JSON to a side file first means the real file is only replaced
                // once the new content is completely written.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);

                if (File.Exists(path))
                {
                    string bak = path + ".bak";
                    // File.Replace swaps the temp file in and moves the old config to .bak in one
                    // call. File.Move covers the first save, when there is no file to replace.
                    File.Replace(tmp, path, bak, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch
            {
            }
        }
    }
}
