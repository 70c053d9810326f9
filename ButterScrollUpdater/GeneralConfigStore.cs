/*
 * Loads and saves GeneralConfig as indented JSON under the user's local application data. Both
 * methods swallow every exception, so loading always returns a config and a failed save is silent.
 */
using System.Text.Json;

namespace ButterScrollUpdater;
public static class GeneralConfigStore
{
	private const string FolderName = "ButterScroll";
	private const string FileName = "generalconfig.json";

	public static string GetFolderPath()
	{
		var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		return Path.Combine(lad, FolderName);
	}

	public static string GetFilePath()
	{
		return Path.Combine(GetFolderPath(), FileName);
	}

	/// <summary>
	/// A missing file or a JSON null yields defaults that are saved at once; a read or parse error
	/// returns defaults without saving.
	/// </summary>
	public static GeneralConfig LoadOrCreate()
	{
		try
		{
			Directory.CreateDirectory(GetFolderPath());
			var path = GetFilePath();
			if (!File.Exists(path))
			{
				var cfg = new GeneralConfig();
				Save(cfg);
				return cfg;
			}
			var json = File.ReadAllText(path);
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
			return new GeneralConfig();
		}
	}

	public static void Save(GeneralConfig cfg)
	{
		try
		{
			Directory.CreateDirectory(GetFolderPath());
			var path = GetFilePath();
			var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions
			{
				WriteIndented = true
			});
			// Writing a .tmp file and then swapping it in keeps the real file from being
			// half-written; File.Replace keeps the old contents as .bak.
			var tmp = path + ".tmp";
			File.WriteAllText(tmp, json);
			if (File.Exists(path))
			{
				var bak = path + ".bak";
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
