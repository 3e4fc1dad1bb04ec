using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Working folders, the console and the engine's scene are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Game folders made from the sample, and the studio host run on them.</summary>
public static class Game
{
	public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
	public const string ListFile = "abdata\\studioneo\\HoneyselectItemResolver\\_accessories and maps.txt";

	private static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "ItemManager.sln")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

	/// <summary>A folder of its own with the sample's data and plug-ins, and these settings.</summary>
	public static string Make(string prefs = null)
	{
		var sample = Path.Combine(Repo, "stubs/StudioNEO_64/sample");
		var dir = Directory.CreateTempSubdirectory("studio").FullName;
		foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
		{
			var rel = Path.GetRelativePath(sample, file);
			if (rel.StartsWith("UserData") || rel.StartsWith("abdata\\") || rel.StartsWith("__chara")) continue;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel)));
			File.Copy(file, Path.Combine(dir, rel));
		}
		if (prefs != null) Write(dir, "UserData/modprefs.ini", prefs);
		return dir;
	}

	public static void Write(string dir, string file, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
		File.WriteAllText(Path.Combine(dir, file), text);
	}

	/// <summary>Starts the host program on the folder, types the commands and "quit", and returns what it printed.</summary>
	public static string Run(string dir, params string[] commands)
	{
		var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "StudioNEO_64.dll"))
		{
			WorkingDirectory = dir,
			RedirectStandardInput = true,
			RedirectStandardOutput = true
		};
		using var host = Process.Start(start);
		host.StandardInput.Write(string.Join("\n", commands.Append("quit")) + "\n");
		host.StandardInput.Close();
		var output = host.StandardOutput.ReadToEnd();
		Assert.True(host.WaitForExit(60000));
		Assert.Contains("[Studio] quit", output);
		return output;
	}
}
