// Stand-in for the plug-in loader's library (IllusionPlugin.dll): the plug-in interfaces the host
// program calls, and ModPrefs, the plug-ins' settings in UserData/modprefs.ini of the game folder.
// Not the loader; see README.
using System.Globalization;
using System.IO;
using IniParser;
using IniParser.Model;

namespace IllusionPlugin
{
	public interface IPlugin
	{
		string Name { get; }
		string Version { get; }
		void OnApplicationStart();
		void OnApplicationQuit();
		void OnLevelWasLoaded(int level);
		void OnLevelWasInitialized(int level);
		void OnUpdate();
		void OnFixedUpdate();
	}

	public interface IEnhancedPlugin : IPlugin
	{
		/// <summary>The executables the plug-in runs in.</summary>
		string[] Filter { get; }
		void OnLateUpdate();
	}

	public static class ModPrefs
	{
		private const string File = "UserData/modprefs.ini";

		private static IniData Read() => System.IO.File.Exists(File) ? new FileIniDataParser().ReadFile(File) : new IniData();

		/// <summary>The value, else the default, which autoSave writes when the key is missing.</summary>
		public static string GetString(string section, string name, string defaultValue = "", bool autoSave = false)
		{
			var value = Read()[section][name];
			if (value != null) return value;
			if (autoSave) SetString(section, name, defaultValue);
			return defaultValue;
		}

		public static int GetInt(string section, string name, int defaultValue = 0, bool autoSave = false)
			=> int.TryParse(GetString(section, name, defaultValue.ToString(), autoSave), out var v) ? v : defaultValue;

		public static float GetFloat(string section, string name, float defaultValue = 0, bool autoSave = false)
			=> float.TryParse(GetString(section, name, defaultValue.ToString(CultureInfo.InvariantCulture), autoSave), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

		public static bool GetBool(string section, string name, bool defaultValue = false, bool autoSave = false)
		{
			var s = GetString(section, name, defaultValue ? "1" : "0", autoSave);
			return s == "1" || s.ToLower() == "true";
		}

		public static void SetString(string section, string name, string value)
		{
			var data = Read();
			data[section][name] = value;
			Directory.CreateDirectory(Path.GetDirectoryName(File));
			new FileIniDataParser().WriteFile(File, data);
		}

		public static void SetInt(string section, string name, int value) => SetString(section, name, value.ToString());
	}
}
