/*
 * In-process tests of the two plug-ins running inside the studio host. StudioFixture starts the
 * host once for the class on a folder with UIScale 2, feeds it the info and tree commands, keeps
 * what it printed, and takes the search window from the engine's roots. All tests share that one
 * studio, its item table and its list file, and some of them change that shared state: placed
 * items, group labels and dumped files. Items are looked up by name in Info.Instance and placed
 * through ItemManagerPlugin.SelectActionF, as a click in the window would place them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HSResolveMoreSlotIDPlugin;
using ItemManager;
using Manager;
using Studio;
using UI_Lib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>The studio host started once in this process, on a sample folder of its own with UIScale 2.</summary>
public class StudioFixture
{
	/// <summary>
	/// Game.Make runs as the fixture is built, before the constructor sets the current directory to
	/// this folder.
	/// </summary>
	public readonly string Folder = Game.Make("[ItemManager]\nUIScale = 2\n");
	public readonly string Output;
	public readonly GameObject Window;

	public StudioFixture()
	{
		Directory.SetCurrentDirectory(Folder);
		// The reader holds no quit command, yet the output still ends with the quit line checked
		// below, so the host quits when its input runs out.
		Output = Capture(() => Program.Run(new StringReader("info\ntree\n")));
		// Last is used, so if several roots share the name, the most recent one is taken.
		Window = Engine.Roots.Last(r => r.name == "ItemListCanvas(Clone)");
	}

	public static string Capture(Action action)
	{
		// The old writer is restored in finally, so an action that throws does not leave the
		// console redirected.
		var console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try { action(); }
		finally { Console.SetOut(console); }
		return output.ToString();
	}
}

public class StudioTests : IClassFixture<StudioFixture>
{
	private readonly StudioFixture studio;
	private static Info Table => Info.Instance;
	private static Transform Menu => Studio.Studio.Instance.transform.Find("Canvas Main Menu/01_Add/Scroll View Add Group/Viewport/Content");

	public StudioTests(StudioFixture studio)
	{
		this.studio = studio;
		// Other tests change the process's current directory, so each test starts again from the
		// fixture folder, where relative paths like UserData and the list file resolve.
		Directory.SetCurrentDirectory(studio.Folder);
	}

	private static Info.ItemLoadInfo Item(string name) => Table.dicItemLoadInfo.Values.First(i => i.name == name);

	private static OCIItem Place(string name)
	{
		// The item's number and name are passed as a list entry, and the newly placed object is
		// the last in the studio's item list.
		Assert.True(ItemManagerPlugin.SelectActionF(new SearchWindowListItem { id = Item(name).no, name = name }));
		return Studio.Studio.Instance.items.Last();
	}

	[Fact]
	public void Host_loads_both_plugins_starts_the_studio_and_quits()
	{
		Assert.Contains("[Loader] HairToAccessoriesPlugin 1.0.0-Beta loaded", studio.Output);
		Assert.Contains("[Loader] ItemManager 1.0.0-Beta loaded", studio.Output);
		Assert.Contains("group 1: Furniture", studio.Output);
		Assert.Contains("item 3: Chair [group 1] studio/furniture.unity3d|p_chair colour Seat colour 2 Legs", studio.Output);
		Assert.Contains("ItemManagerGUI (button)", studio.Output);
		Assert.EndsWith("[Studio] quit\n", studio.Output);
		var prefs = File.ReadAllText("UserData/modprefs.ini");
		// Settings missing from the folder's modprefs.ini, which held only UIScale, are written
		// back with their defaults.
		Assert.Contains("Shortcut = shift+f", prefs);
		Assert.Contains("Reference = Default shortcut is Shift+F", prefs);
	}

	[Fact]
	public void Window_lists_the_item_table_by_name_with_group_labels()
	{
		var manager = studio.Window.GetComponentInChildren<ScrollViewManager>(true);
		// allItems is private, so it is read by reflection to get the full list rather than only
		// the visible rows.
		var items = (List<SearchWindowListItem>)typeof(ScrollViewManager).GetField("allItems", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
		var names = items.Select(i => i.name).ToList();
		Assert.DoesNotContain("Empty00000001", names);
		// Sorting skips leading brackets and spaces, so '[Old] Lamp' sorts as 'Old] Lamp' and
		// lands after Necklace.
		Assert.Equal(names.OrderBy(n => n.TrimStart('[', ']', ' ')), names);
		Assert.True(names.IndexOf("[Old] Lamp") > names.IndexOf("Necklace"));
		Assert.Equal("Furniture", items.Single(i => i.name == "Chair").info);
		// A category with no group label shows its number instead.
		Assert.Equal("unknown (category ID: 7)", items.Single(i => i.name == "Smoke").info);
		Assert.Contains("Top hat", names);
		var frame = (RectTransform)studio.Window.transform.GetChild(0);
		Assert.Equal((0.2f, 0.5f, 600f), (frame.anchorMin.x, frame.anchorMax.y, frame.rect.width));
		// UIScale 2 gives a reference width of 960, half the 1920 seen with UIScale 0 in the host
		// runs.
		Assert.Equal(960, studio.Window.GetComponent<CanvasScaler>().referenceResolution.x);
	}

	[Fact]
	public void Search_button_is_added_once_below_Background_and_toggles_the_window()
	{
		// Calling OnLevelWasInitialized a second time must not add a second button.
		new ItemManagerPlugin().OnLevelWasInitialized(3);
		Engine.Frame();
		var buttons = Menu.Cast<Transform>().Select(t => t.name).ToList();
		Assert.Equal(new[] { "Background", "ItemManagerGUI" }, buttons);
		var search = Menu.Find("ItemManagerGUI");
		// The button sits 30 units below Background.
		Assert.Equal(Menu.Find("Background").localPosition.y - 30, search.localPosition.y);
		var before = studio.Window.activeSelf;
		var log = StudioFixture.Capture(() => EventSystem.Click(search.gameObject));
		Assert.NotEqual(before, studio.Window.activeSelf);
		// The click reaches only the search button, not the Background entry it sits under.
		Assert.DoesNotContain("Background list", log);
		EventSystem.Click(search.gameObject);
		Assert.Equal(before, studio.Window.activeSelf);
	}

	[Fact]
	public void Selecting_places_the_item_and_a_failure_is_logged_and_answers_false()
	{
		var sphere = Place("Sphere");
		Assert.Equal("p_sphere(Clone)", sphere.objectItem.name);
		// The unknown id 99999 makes the lookup throw KeyNotFoundException, which SelectActionF
		// logs before answering false.
		var log = StudioFixture.Capture(() => Assert.False(ItemManagerPlugin.SelectActionF(new SearchWindowListItem { id = 99999, name = "Nothing" })));
		Assert.Contains("Error loading item: [ID 99999] Nothing", log);
		Assert.Contains("KeyNotFoundException", log);
	}

	[Fact]
	public void Hair_models_are_copied_once_into_the_head_accessories_with_custom_ids()
	{
		var head = Character.Instance.charaListInfo.GetAccessoryFbxList(CharaListInfo.TypeAccessoryFbx.ca_f_head, false);
		// Ids above 50000 are the copies made from the hair models.
		var copies = head.Values.Where(a => a.Id > 50000).ToList();
		Assert.Equal(new[] { "Short", "Long", "Bangs", "Sidelocks" }, copies.Select(a => a.Name));
		Assert.Equal(new[] { 50001, 50002, 50003, 50004 }, copies.Select(a => a.Id));
		// Every copy hangs on AP_Head in category 400 and uses the same prefab for both sexes.
		Assert.All(copies, a => Assert.Equal(("AP_Head", 400, 0, 0, a.PrefabF), (a.Parent, a.Category, a.Type, a.IsGet, a.PrefabM)));
		Assert.Equal("p_hair_short", copies[0].PrefabF);
		Assert.All(copies, a => Assert.Contains((400, a.Id), CharaListInfo.customIds));
		Character.Instance.charaListInfo.LoadListInfoAll();
		// Six entries remain after the reload, the four copies and two others, so the copies are
		// not added twice.
		Assert.Equal(6, head.Count);
	}

	[Fact]
	public void A_copied_hair_is_wrapped_and_made_colourable_when_a_character_loads_it()
	{
		var body = new GameObject("Chara").AddComponent<CharBody>();
		// Loading copy 50002, Long, wraps the hair's own children in N_chousei/N_move.
		var hair = body.LoadAccessory(50002);
		Assert.Equal(new[] { "N_chousei" }, hair.transform.Cast<Transform>().Select(t => t.name));
		var move = hair.transform.Find("N_chousei/N_move");
		Assert.Equal(new[] { "Hair", "Clip" }, move.Cast<Transform>().Select(t => t.name));
		var clip = move.Find("Clip").GetComponent<Renderer>();
		Assert.Equal(("ObjColor", "ObjColor"), (clip.tag, move.Find("Hair").tag));
		Assert.Equal("HSStandard (Two Colors)", clip.material.shader.name);
		Assert.Equal(new Color(0, 1, 0, 0), ((Texture2D)clip.material.GetTexture("_Colormask")).GetPixel(0, 0));
		Assert.Equal(new Color(0, 0.5f, 1, 1), clip.material.GetColor("_Color_3"));
		Assert.Equal(0, clip.material.GetFloat("_Smoothness"));
		// Only Clip gets the new material, and the Hair renderer's material shader stays null.
		Assert.Null(move.Find("Hair").GetComponent<Renderer>().material.shader);

		// An ordinary accessory, id 1, is loaded without the wrapper.
		var hat = body.LoadAccessory(1);
		Assert.Equal(new[] { "Hat", "Band" }, hat.transform.Cast<Transform>().Select(t => t.name));
	}

	[Fact]
	public void DumpData_writes_the_card_to_the_first_free_file()
	{
		var body = new GameObject("Dumped").AddComponent<CharBody>();
		body.LoadAccessory(2);
		// The first dump takes __chara0.xml and the second __chara1.xml, because the lower name is
		// already taken. The fixture folder started without these files, since Game.Make skips
		// them.
		HairToAccessoriesPlugin.DumpData(body);
		HairToAccessoriesPlugin.DumpData(body);
		Assert.Contains("<string>p_ribbon(Clone)</string>", File.ReadAllText("__chara1.xml"));
		Assert.Contains("<name>Dumped</name>", File.ReadAllText("__chara0.xml"));
	}

	[Fact]
	public void Accessories_and_maps_become_items_of_their_groups_and_are_written_to_the_list_file()
	{
		Assert.Equal(("Acc. (head)", "Acc. (neck)", "Maps"), (Table.dicItemGroup[81], Table.dicItemGroup[85], Table.dicItemGroup[93]));
		Assert.Equal((2345, 85), (Item("Scarf").no, Item("Scarf").group));
		Assert.Equal((1001, 81), (Item("Top hat").no, Item("Top hat").group));
		Assert.Equal(93, Item("Classroom").group);
		var lines = File.ReadAllLines(Game.ListFile);
		// The list file holds ten entries numbered from 100001, with the top hat first and the
		// classroom map last.
		Assert.Equal(10, lines.Length);
		Assert.StartsWith("<100001><81><Top hat><abdata><chara/acc_head.unity3d><p_tophat><>", lines[0]);
		Assert.StartsWith("<100010><93><Classroom>", lines[9]);
		Assert.Contains("custom id 50001 (category 400)", studio.Output);
	}

	[Fact]
	public void Group_labels_are_set_again_after_LoadNeoItems()
	{
		// The labels are overwritten to check that LoadNeoItems puts them back.
		Table.dicItemGroup[81] = "renamed";
		Table.dicItemGroup[93] = "renamed";
		NeoDataHandler.LoadNeoItems();
		Assert.Equal(("Acc. (head)", "Maps"), (Table.dicItemGroup[81], Table.dicItemGroup[93]));
	}

	[Fact]
	public void A_placed_accessory_takes_its_material_colours_and_the_list_file_keeps_them()
	{
		var hat = Place("Top hat");
		// The hat's second target takes colour 2 but not only colour 2, while the chair's second
		// target is colour 2 only.
		Assert.Equal(new[] { (false, false), (true, false) }, hat.colorTargets.Select(t => (t.isColor2, t.isColor2Only)));
		Assert.Equal(new Color(0.1f, 0.1f, 0.1f, 1), hat.itemInfo.color.rgbaDiffuse);
		Assert.Equal((0.2f, 0.7f), (hat.itemInfo.color.specularIntensity, hat.itemInfo.color.specularSharpness));
		Assert.Equal(new Color(1, 0.8f, 0, 1), hat.itemInfo.color2.rgbaDiffuse);
		Assert.Equal(0.4f, hat.itemInfo.color2.specularSharpness);
		Assert.Equal(new Color(1, 0.8f, 0, 1), hat.colorTargets[1].material.GetColor("_Color_3"));
		Assert.Equal(new[] { "Hat", "Band" }, Item("Top hat").colorTarget);
		Assert.Equal(new[] { "Band" }, Item("Top hat").color2Target);
		// The list line now records the colour targets joined with '/' and the colour 2 target.
		Assert.Equal("<100001><81><Top hat><abdata><chara/acc_head.unity3d><p_tophat><><False><True><Hat/Band><True><Band><True>", File.ReadAllLines(Game.ListFile)[0]);

		var chair = Place("Chair");
		Assert.Equal(new[] { (false, false), (true, true) }, chair.colorTargets.Select(t => (t.isColor2, t.isColor2Only)));
		Assert.Equal(new[] { "Seat" }, Item("Chair").colorTarget);
		// The chair's seat colour comes from its material's _Color.
		Assert.Equal(new Color(0.6f, 0.3f, 0.1f, 1), chair.colorTargets[0].material.GetColor("_Color"));
	}
}
