/*
 * Starts the updater in two stages. A normal launch copies the updater's files into a temp folder,
 * starts that copy with the same arguments plus --tempMode=1, and exits. Only a temp-mode launch
 * opens UpdaterForm with the parsed install directory, setup URL, version, title and SHA-256
 * values.
 */
using System.Diagnostics;

namespace ButterScrollUpdater;
internal static class Program
{
	[STAThread]
	private static void Main(string[] args)
	{
		ApplicationConfiguration.Initialize();
		var info = ParseLaunchArgs(args);
		if (!info.IsTempMode)
		{
			RelaunchFromTempAndExit(args);
			return;
		}
		Application.Run(new UpdaterForm(info));
	}

	/// <summary>
	/// Keys match by case-insensitive prefix, unknown arguments are ignored, and a repeated key
	/// overwrites the earlier value. --tempMode=TRUE or =1 enables temp mode; =0 or =yes does not.
	/// </summary>
	private static UpdaterLaunchInfo ParseLaunchArgs(string[] args)
	{
		var info = new UpdaterLaunchInfo();
		foreach (var arg in args)
		{
			if (arg.StartsWith("--installDir=", StringComparison.OrdinalIgnoreCase))
			{
				info.InstallDir = arg.Substring("--installDir=".Length).Trim('"');
			}
			else if (arg.StartsWith("--setupUrl=", StringComparison.OrdinalIgnoreCase))
			{
				info.SetupUrl = arg.Substring("--setupUrl=".Length).Trim('"');
			}
			else if (arg.StartsWith("--version=", StringComparison.OrdinalIgnoreCase))
			{
				info.Version = arg.Substring("--version=".Length).Trim('"');
			}
			else if (arg.StartsWith("--title=", StringComparison.OrdinalIgnoreCase))
			{
				info.Title = arg.Substring("--title=".Length).Trim('"');
			}
			else if (arg.StartsWith("--sha256=", StringComparison.OrdinalIgnoreCase))
			{
				info.Sha256 = arg.Substring("--sha256=".Length).Trim('"');
			}
			else if (arg.StartsWith("--tempMode=", StringComparison.OrdinalIgnoreCase))
			{
				var v = arg.Substring("--tempMode=".Length).Trim('"');
				info.IsTempMode = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
			}
		}

		return info;
	}

	private static void RelaunchFromTempAndExit(string[] originalArgs)
	{
		try
		{
			var baseDir = AppContext.BaseDirectory;
			var tempRoot = Path.Combine(Path.GetTempPath(), "ButterScrollUpdater", "SelfCopy");
			Directory.CreateDirectory(tempRoot);
			// Each file overwrites an older copy and missing sources are skipped, but the exe must
			// exist afterwards.
			var names = new[]
			{
				"ButterScrollUpdater.exe",
				"ButterScrollUpdater.dll",
				"ButterScrollUpdater.deps.json",
				"ButterScrollUpdater.runtimeconfig.json"
			};
			foreach (var n in names)
			{
				var src = Path.Combine(baseDir, n);
				var dst = Path.Combine(tempRoot, n);
				if (File.Exists(src))
				{
					File.Copy(src, dst, overwrite: true);
				}
			}
			var targetExe = Path.Combine(tempRoot, "ButterScrollUpdater.exe");
			if (!File.Exists(targetExe))
			{
				throw new FileNotFoundException("Temp updater EXE was not created.", targetExe);
			}
			var outgoingArgs = new List<string>(originalArgs);
			// Added only when no --tempMode argument exists, so an existing one passes through
			// unchanged.
			if (!outgoingArgs.Any(a => a.StartsWith("--tempMode=", StringComparison.OrdinalIgnoreCase)))
			{
				outgoingArgs.Add("--tempMode=1");
			}
			var psi = new ProcessStartInfo
			{
				FileName = targetExe,
				UseShellExecute = false
			};
			// Each argument is quoted, so values containing spaces stay one argument.
			psi.Arguments = string.Join(" ", outgoingArgs.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
			Process.Start(psi);
		}
		catch (Exception ex)
		{
			// Main returns after this in every case, so this process never shows the updater
			// itself.
			MessageBox.Show(
				"Failed to prepare updater.\n\n" + ex.Message,
				"ButterScroll Updater",
				MessageBoxButtons.OK,
				MessageBoxIcon.Error);
		}
	}
}
