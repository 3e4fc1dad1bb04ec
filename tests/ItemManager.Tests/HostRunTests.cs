/*
 * End-to-end tests that start the host program as a separate process on a fresh folder from
 * Game.Make, type commands into it, and check what it prints and the files it leaves behind.
 * Settings go in as modprefs.ini text, and extra data is appended to the folder's item and list
 * files before the run. The state of the window is read by printing its tree, which adds
 * '(inactive)' while the canvas is hidden.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The host program run as a user runs it, on game folders with other settings and data.</summary>
public class HostRunTests
{
	/// <summary>
	/// Printing this tree after each step shows whether the window is active at that point.
	/// </summary>
	private const string Window = "tree ItemListCanvas(Clone)";
	private const string SearchButton = "click Studio/Canvas Main Menu/01_Add/Scroll View Add Group/Viewport/Content/ItemManagerGUI";

	[Fact]
	public void Shortcut_from_the_settings_toggles_the_window_only_with_exactly_its_modifiers()
	{
		// With UIScale = 0, every printed tree shows scaler=(1920, 1080).
		var output = Game.Run(Game.Make("[ItemManager]\nShortcut = ctrl+shift+g\nUIScale = 0\n"),
			"press leftcontrol leftshift leftalt g", Window, "press leftshift g", Window, "press rightcontrol leftshift g", Window, SearchButton, Window);
		// There is one entry per Window command. An extra Alt blocks the shortcut, a missing Ctrl
		// blocks it, right Ctrl with left Shift opens the window, and the search button closes it
		// again.
		Assert.Equal(new[] { " (inactive)", " (inactive)", "", " (inactive)" },
			System.Text.RegularExpressions.Regex.Matches(output, @"ItemListCanvas\(Clone\)( \(inactive\))? scaler=\(1920, 1080\)\n").Select(m => m.Groups[1].Value));

		// An unknown key name leaves a shortcut of modifiers alone, which fires as a modifier goes down.
		output = Game.Run(Game.Make("[ItemManager]\nShortcut = ctrl+nosuchkey\n"), "press f", Window, "press leftcontrol", Window);
		// The first tree, printed after f, is hidden, and the second, printed after left Ctrl
		// alone, is shown.
		Assert.Contains("ItemListCanvas(Clone) (inactive) scaler=(1920, 1080)\n  Window", output);
		Assert.Contains("ItemListCanvas(Clone) scaler=(1920, 1080)\n  Window", output);

		// With no plain key and no modifiers the shortcut never fires, not on every frame.
		output = Game.Run(Game.Make("[ItemManager]\nShortcut = nosuchkey\n"), "frames 1", Window, "press f", Window);
		// No tree without '(inactive)' appears, so the window stayed hidden through an idle frame
		// and a keypress.
		Assert.DoesNotContain("ItemListCanvas(Clone) scaler=", output);
	}

	[Fact]
	public void With_HSUncensor2_the_hair_is_copied_after_its_Install()
	{
		var dir = Game.Make();
		// The configuration folder comes from the test's own base directory. For
		// …/bin/Debug/net10.0/, the first GetDirectoryName only drops the trailing slash, the
		// second gives …/bin/Debug, and GetFileName gives Debug.
		File.Copy(Path.Combine(Game.Repo, "stubs/HSUncensor2/bin", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(System.AppContext.BaseDirectory))), "net10.0/HSUncensor2.dll"), Path.Combine(dir, "Plugins/HSUncensor2.dll"));
		var output = Game.Run(dir, "info");
		Assert.Contains("[Loader] HSUncensor2 stand-in loaded", output);
		var install = output.IndexOf("[HSUncensor2] character overrides installed");
		// The install line falls after the item list and before the first copied hair accessory,
		// so the copying waits for the Install.
		Assert.True(install > output.IndexOf("[Studio] item list"));
		Assert.True(install < output.IndexOf("accessory ca_f_head 50002: Long chara/hair_f.unity3d|p_hair_long parent AP_Head category 400"));
		Assert.Contains("custom id 50004 (category 400)", output);
	}

	[Fact]
	public void Saved_group_ids_item_numbers_and_the_list_file_in_a_folder_of_its_own()
	{
		// Group ids move to 200 and 300, and UseItemDefaultColor = false is checked through the
		// placed hat's colour below.
		var dir = Game.Make("[ItemManager]\nAccessoryGroupId = 200\nMapGroupId = 300\nUseItemDefaultColor = false\n");
		File.AppendAllText(Path.Combine(dir, "studio/items.txt"),
			"<7><0><Beach hut><abdata><map/beach.unity3d><p_beach><><False><False><><False><><True>\n<100001><0><Stool><abdata><><p_stool><><False><False><><False><><True>\n");
		File.AppendAllText(Path.Combine(dir, "list/ca_f_neck.txt"),
			"<5><Pendant><chara/acc_neck.unity3d><p_pendant><0><AP_Neck><351><0><1><abdata>\n<10005><Choker><chara/acc_neck.unity3d><p_choker><0><AP_Neck><351><0><1><abdata>\n");
		Game.Write(dir, "abdata\\studioneo\\HoneyselectItemResolver\\older.txt", "<500><300><Old map><abdata><map/old.unity3d><p_old><><False><False><><False><><True>\n");
		// Opens the window with Shift+F, filters for the top hat, clicks the first result to place
		// it, then prints the placed items.
		var output = Game.Run(dir, "info", "press leftshift f", "type ItemListCanvas(Clone)/Window/Filter top hat",
			"click ItemListCanvas(Clone)/Window/ScrollView/Viewport/Content/VisibleContent/ListItem(Clone)[0]", "items");

		Assert.Contains("group 200: Acc. (head)\n", output);
		// Neck is four above head, 204 here with AccessoryGroupId 200, just as 85 is four above 81
		// in the in-process tests.
		Assert.Contains("group 204: Acc. (neck)\n", output);
		Assert.Contains("group 300: Maps\n", output);
		Assert.Contains("item 7: Beach [group 300] map/beach.unity3d|p_beach\n", output);
		Assert.Contains("item 1005: Pendant [group 204]", output);
		Assert.Contains("item 2005: Choker [group 204]", output);
		Assert.Contains("item 1001: Top hat [group 200]", output);
		// With default colours off, the hat stays white instead of taking the colours its material
		// carries in the in-process tests.
		Assert.Contains("item 1001 p_tophat(Clone): colour RGBA(1, 1, 1, 1)", output);
		var list = File.ReadAllLines(Path.Combine(dir, Game.ListFile));
		// The appended Stool already holds 100001 in the item table, so the top hat is written as
		// 100002 rather than 100001.
		Assert.StartsWith("<100002><200><Top hat>", list[0]);
		Assert.DoesNotContain(list, l => l.Contains("Beach"));
	}
}
