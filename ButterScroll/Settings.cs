using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ButterScroll
{
    /// <summary>
    /// The flat v1.2 config, kept in the engine config file, read once to migrate it to the app config.
    /// </summary>
    public class Settings
    {
        public bool EnableButterScroll { get; set; } = true;
        public int ScrollSpeed { get; set; }
        public int ScrollDownAcceleration { get; set; }
        public int ScrollUpAcceleration { get; set; }
        public int AccelerationDelta { get; set; }
        public int AccelerationMax { get; set; }
        public int ScrollDuration { get; set; }
        public int EasingTail { get; set; }
        public string EasingName { get; set; }
        public bool ReverseScroll { get; set; }
        public bool HorizontalScroll { get; set; }
        public List<string> ExcludedApps { get; set; }
        public bool AutoStart { get; set; }
        public string StartupMode { get; set; }

        /// <summary>Throws when the file is missing or does not read as a config.</summary>
        public static Settings Load()
        {
            var json = File.ReadAllText(ConfigStore.GetEngineConfigPath());
            return JsonSerializer.Deserialize<Settings>(json) ?? throw new InvalidDataException("Empty v1.2 config.");
        }
    }
}
