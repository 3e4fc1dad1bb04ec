/*
 * Unit tests for the shared helper libraries: logging, object dumps, keyboard shortcuts, assembly
 * lookup, number extensions, plug-in info and translation. Each test calls the helpers in this
 * process and reads what they print through StudioFixture.Capture. Tests that touch files run
 * inside InFolder, so relative paths such as Plugins\\0harmony.dll and UserData/translation.txt
 * land in a fresh temporary folder. Shortcut checks hold a set of keys down for one Engine.Frame.
 */
extern alias UtilLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using ItemManager;
using UnityEngine;
using UtilLib::Util;
using UtilStuff;
using Xunit;

public class HelperTests
{
	/// <summary>
	/// Returns the console text written while the action ran.
	/// </summary>
	private static string Log(Action action) => StudioFixture.Capture(action);

	private static void InFolder(Action action)
	{
		var old = Directory.GetCurrentDirectory();
		// The current directory is shared by the whole process, so the finally block puts it back
		// even when an assertion inside fails.
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("helper").FullName);
		try { action(); }
		finally { Directory.SetCurrentDirectory(old); }
	}

	[Fact]
	public void Log_prefixes_the_assembly_and_an_exception_forces_a_warning_with_its_details()
	{
		// Plain logs carry the [ItemManager] prefix and end in a bare \n, while the exception
		// report checked below separates its sections with \r\n.
		Assert.Equal("[ItemManager] hello\n", Log(() => UtilStuff.Util.Log("hello")));
		Assert.Equal("Warning: [ItemManager] careful\n", Log(() => UtilStuff.Util.LogWarning("careful")));
		// With console: true the same line appears twice in the captured text.
		Assert.Equal("[ItemManager] both\n[ItemManager] both\n", Log(() => UtilStuff.Util.Log("both", console: true)));
		Exception thrown;
		// The exception is really thrown and caught, so it gets a stack trace and a TargetSite
		// naming this test method, and Data gets one entry for the report's Data section.
		try { throw new InvalidOperationException("outer", new ArgumentException("inner")); }
		catch (Exception e) { thrown = e; thrown.Data["key"] = 7; }
		var text = Log(() => UtilStuff.Util.Log("failed", thrown));
		Assert.StartsWith("Warning: [ItemManager] failed\r\nFor more info", text);
		Assert.Contains("Type:\r\n System.InvalidOperationException", text);
		// The key is padded to a fixed width inside its quotes.
		Assert.Contains("Data:\r\n  Key: 'key                 '      Value: 7", text);
		// The inner exception's sections are indented by a tab.
		Assert.Contains("\r\n\tMessage:\r\n\t inner", text);
		Assert.Contains("TargetSite:\r\n HelperTests -> Void Log_prefixes", text);
		// An exception that was never thrown has fields with nothing to show, and these print as
		// N/A.
		Assert.Contains("N/A", Log(() => UtilStuff.Util.Log("inner", new Exception())));
		// LogTrace prints the current call stack, which contains this test's name.
		Assert.Contains(nameof(Log_prefixes_the_assembly_and_an_exception_forces_a_warning_with_its_details), Log(UtilStuff.Util.LogTrace));
	}

	[Fact]
	public void PrintPropertyAndFieldValues_logs_members_and_null_throws_after_logging()
	{
		// KeyValuePair exposes Key as a property and keeps value in a private field, so both
		// properties and private fields are listed with their type names.
		var text = Log(() => new KeyValuePair<string, int>("k", 3).PrintPropertyAndFieldValues());
		Assert.Contains("Key (String): k", text);
		Assert.Contains("value (Int32): 3", text);
		object nothing = null;
		string logged = null;
		// For a null receiver the error is logged first and the ArgumentNullException then
		// escapes, which is why Assert.Throws sits inside Log.
		logged = Log(() => Assert.Throws<ArgumentNullException>(() => nothing.PrintPropertyAndFieldValues()));
		Assert.Contains("Error when checking properties and values for object!", logged);
		// An empty dictionary reads as N/A, the same text the exception report uses.
		Assert.Equal("N/A", ((IDictionary)new Hashtable()).GetData());
	}

	/// <summary>
	/// Holds the given keys down for one engine frame and reads ShortcutPressed during that frame.
	/// </summary>
	private static bool Pressed(Shortcut shortcut, params KeyCode[] keys)
	{
		bool pressed = false;
		Engine.Frame(() => pressed = shortcut.ShortcutPressed(), keys);
		return pressed;
	}

	[Fact]
	public void Shortcut_text_sets_key_and_modifiers_that_must_match()
	{
		// The parser accepts 'Ctrl + G', 'shift-f5' and 'alt,ctrl' alike, in any letter case.
		var shortcut = new Shortcut("Ctrl + G");
		Assert.True(Pressed(shortcut, KeyCode.LeftControl, KeyCode.G));
		Assert.False(Pressed(shortcut, KeyCode.LeftControl));
		Assert.False(Pressed(shortcut, KeyCode.G));
		// An extra modifier also blocks it, so the modifiers must match exactly rather than merely
		// be included.
		Assert.False(Pressed(shortcut, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.G));
		// Right Shift counts as shift just as left Shift does.
		Assert.True(Pressed(new Shortcut("shift-f5"), KeyCode.RightShift, KeyCode.F5));
		shortcut.IsActive = false;
		Assert.False(Pressed(shortcut, KeyCode.LeftControl, KeyCode.G));

		// With no plain key, the shortcut fires once both modifiers are down.
		var modifiers = new Shortcut("alt,ctrl");
		Assert.True(Pressed(modifiers, KeyCode.LeftAlt, KeyCode.RightControl));
		Assert.False(Pressed(modifiers, KeyCode.LeftAlt));
		Assert.False(Pressed(new Shortcut("ctrl", _enabled: false), KeyCode.LeftControl));
		// Null text together with the constructor flags builds Shift+A.
		Assert.True(Pressed(new Shortcut(null, _useShift: true, _regularKey: KeyCode.A), KeyCode.LeftShift, KeyCode.A));
	}

	[Fact]
	public void Assembly_tools_find_assemblies_types_and_the_harmony_version()
	{
		// A null assembly gives null by default and throws when the second argument is true. The
		// AsmHelper version throws only when enumerated, which ToList forces.
		Assert.Null(AsmTools.GetLoadableTypes(null));
		Assert.Throws<ArgumentNullException>(() => AsmTools.GetLoadableTypes(null, true));
		Assert.Throws<ArgumentNullException>(() => AsmHelper.GetLoadableTypes(null).ToList());
		Assert.Contains(typeof(ItemManagerPlugin), AsmHelper.GetLoadableTypes(typeof(ItemManagerPlugin).Assembly));
		Assert.Same(typeof(Shortcut).Assembly, AsmTools.GetAssemblyByName("ItemManager"));
		Assert.Same(typeof(UI_Lib.SearchWindow).Assembly, AsmHelper.GetAssemblyByName("UI_Lib"));
		Assert.Same(typeof(Shortcut), AsmTools.GetTypeByName("UtilStuff.Shortcut"));
		// The second argument limits the search to the assembly of that name, so GameObject is not
		// found inside ItemManager.
		Assert.Same(typeof(Shortcut), AsmTools.GetTypeByName("Shortcut", "ItemManager"));
		Assert.Same(typeof(GameObject), AsmTools.GetTypeByName("GameObject"));
		Assert.Null(AsmTools.GetTypeByName("GameObject", "ItemManager"));
		Assert.Null(AsmTools.GetTypeByName("Shortcut", "NoSuchAssembly"));
		// No loaded assembly defines IArchiveEntry here, so the cached type is null.
		Assert.Null(AsmHelper.typeof_IArchiveEntry);
		Assert.Throws<ArgumentException>(() => AsmTools.GetTypeByName(""));
		// A request for UnityEngine at any version resolves to the UnityEngine already loaded, in
		// both helpers.
		Assert.Same(typeof(GameObject).Assembly, AsmTools.AssemblyResolver(new AssemblyName("UnityEngine, Version=9.9.9.9")));
		Assert.Same(typeof(GameObject).Assembly, AsmHelper.AssemblyResolver(new AssemblyName("UnityEngine, Version=9.9.9.9")));

		InFolder(() =>
		{
			const string file = "Plugins\\0harmony.dll";
			Assert.Contains("Failed to find the `0harmony.dll` file", Log(() => Assert.False(AsmTools.GetHarmonyVersionState())));
			File.Copy(typeof(ItemManagerPlugin).Assembly.Location, file);
			Assert.Contains("Harmony plugin version: 1.0.0.0 - this version is lower than '1.2.0.1'", Log(() => Assert.False(AsmTools.GetHarmonyVersionState())));
			File.Copy(typeof(HarmonyLib.Harmony).Assembly.Location, file, true);
			Assert.Contains("this version is not compatible with this plugin!", Log(() => Assert.False(AsmTools.GetHarmonyVersionState())));
			var harmony = new PersistedAssemblyBuilder(new AssemblyName("Harmony1201"), typeof(object).Assembly);
			harmony.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "1.2.0.1" }));
			harmony.DefineDynamicModule("Harmony1201");
			harmony.Save(file);
			Assert.Equal("[ItemManager] Harmony plugin version: 1.2.0.1\n", Log(() => Assert.True(AsmTools.GetHarmonyVersionState())));
		});
	}

	[Fact]
	public void Util_extensions_work_as_their_comments_say()
	{
		Assert.True(((List<int>)null).NullOrEmpty());
		Assert.True(new int[0].NullOrEmpty());
		Assert.False(new[] { 1 }.NullOrEmpty());
		Assert.True(new List<int> { 1 }.NotNullOrEmpty());
		Assert.False(((int[])null).NotNullOrEmpty());
		var flag = false;
		flag.Switch();
		Assert.True(flag);
		// ToPercentage multiplies by 100 and cuts rather than rounds, so 0.4599 gives 45, not 46.
		Assert.Equal(45f, 0.456f.ToPercentage());
		Assert.Equal(45f, 0.4599f.ToPercentage());
		Assert.Equal(0.45f, 45f.FromPercentage());
		// GetFloat keeps three decimals by default, or the given count, and cuts the rest: 1.23456
		// becomes 1.234, or 1.2 with a count of 1.
		Assert.Equal(1.234f, "1.23456".GetFloat());
		Assert.Equal(1.2f, "1.23456".GetFloat(1));
		// A negative angle is brought into the 0 to 360 range and cut to two decimals: -30.555 +
		// 360 = 329.445, kept as 329.44.
		Assert.Equal(329.44f, "-30.555".GetAngle());
		// Truncate cuts toward zero, so -1.23456 keeps -1.234.
		Assert.Equal(-1.234f, (-1.23456f).Truncate(3));
	}

	/// <summary>
	/// Sets both flags to show which suffix wins when both are true.
	/// </summary>
	private class AlphaPlugin : DefaultPluginUtil.PluginWithDefaultInfo
	{
		public override bool IsAlpha => true;
		public override bool IsBeta => true;
	}

	private class PlainPlugin : DefaultPluginUtil.PluginWithDefaultInfo { }

	[Fact]
	public void Plugin_info_is_the_assembly_name_and_product_version_with_alpha_or_beta()
	{
		var plugin = new ItemManagerPlugin();
		// The version is the product version plus -Beta or -Alpha. Alpha wins when both flags are
		// set, and with neither flag there is no suffix.
		Assert.Equal(("ItemManager", "1.0.0-Beta"), (plugin.Name, plugin.Version));
		Assert.Equal("1.0.0-Alpha", new AlphaPlugin().Version);
		Assert.Equal("1.0.0", new PlainPlugin().Version);
		Assert.Equal("HairToAccessoriesPlugin", ((IllusionPlugin.IPlugin)new HairToAccessoriesPlugin()).Name);
	}

	[Fact]
	public void Translate_goes_through_the_translator_only_when_it_is_there()
	{
		// The translation file is read from UserData under the current folder, here the temporary
		// one.
		InFolder(() =>
		{
			Directory.CreateDirectory("UserData");
			File.WriteAllText("UserData/translation.txt", "椅子=Chair\n");
			var text = "椅子";
			Translations.Translate(ref text);
			// While the translator assembly cannot be loaded, the text stays as it was even though
			// the file has an entry for it.
			Assert.Equal("椅子", text);

			var translator = Directory.GetFiles(Path.Combine(Game.Repo, "stubs/UnityEngine.UI.Translation/bin"), "UnityEngine.UI.Translation.dll", SearchOption.AllDirectories)[0];
			// The handler stays on the default load context for the rest of the process, so later
			// loads of UnityEngine.UI.Translation find the built library.
			AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "UnityEngine.UI.Translation" ? context.LoadFromAssemblyPath(translator) : null;
			// The same call now translates, so the earlier failed attempt to reach the translator
			// was not remembered.
			Translations.Translate(ref text);
			Assert.Equal("Chair", text);
			text = "椅子";
			UI_Lib.Translation.Translate(ref text);
			Assert.Equal("Chair", text);
			// A word with no entry in the file is left as it is.
			text = "机";
			UI_Lib.Translation.Translate(ref text);
			Assert.Equal("机", text);
		});
	}
}
