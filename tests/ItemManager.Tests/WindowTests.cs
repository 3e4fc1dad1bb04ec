/*
 * Tests of the UI_Lib search window, built straight from SearchWindow.GetSearchWindow with made-up
 * items and three category labels. Items get ids from 100 and categories 0, 1 and 2 in turn, so
 * Numbered(9) puts Item 01, 04 and 07 in category 1. Open activates the new window and runs one
 * engine frame to lay it out, and the helpers find children by path under Window to read texts,
 * visible rows and category toggles. Events are sent through EventSystem, with an Engine.Frame
 * wherever the window updates on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UI_Lib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class WindowTests
{
	/// <summary>
	/// Category 2 has an empty label, which is used to show the fallback text on hover.
	/// </summary>
	private static readonly Dictionary<int, string> Groups = new Dictionary<int, string> { [0] = "Chairs", [1] = "Lamps", [2] = "" };

	private static List<SearchWindowListItem> Items(params string[] names)
		=> names.Select((n, i) => new SearchWindowListItem { id = 100 + i, categoryId = i % 3, name = n }).ToList();

	private static List<SearchWindowListItem> Numbered(int count) => Items(Enumerable.Range(0, count).Select(i => $"Item {i:00}").ToArray());

	private static GameObject Open(List<SearchWindowListItem> items, Func<SearchWindowListItem, bool> select = null)
	{
		// The window is created inactive and needs a frame after activation to fill its rows.
		var window = SearchWindow.GetSearchWindow(items, Groups, select);
		Assert.False(window.activeSelf);
		window.SetActive(true);
		Engine.Frame();
		return window;
	}

	private static Transform At(GameObject window, string path) => window.transform.Find("Window/" + path);
	private static string Text(GameObject window, string path) => At(window, path).GetComponent<Text>().text;
	private static Transform Button(GameObject window, int i) => At(window, "ScrollView/Viewport/Content/VisibleContent").GetChild(i);
	/// <summary>
	/// Returns only the rows currently built under VisibleContent, not the whole filtered list.
	/// </summary>
	private static string[] Shown(GameObject window) => At(window, "ScrollView/Viewport/Content/VisibleContent").GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
	private static Toggle[] Toggles(GameObject window) => At(window, "CategoryArea/Categories/Viewport/Content").GetComponentsInChildren<Toggle>();

	private static void Type(GameObject window, string text)
	{
		// The filter takes effect on the next frame, so Type runs one.
		At(window, "Filter").GetComponent<InputField>().text = text;
		Engine.Frame();
	}

	[Fact]
	public void Opens_with_results_toggles_and_enough_buttons_for_the_viewport()
	{
		var window = Open(Numbered(25));
		Assert.Equal("  Results: 25", Text(window, "Results"));
		Assert.Equal(new[] { "Chairs", "Lamps", "" }, Toggles(window).Select(t => t.GetComponentInChildren<Text>().text));
		Assert.All(Toggles(window), t => Assert.True(t.isOn));
		// a 300 high viewport of 30 high rows: ten rows and one more
		Assert.Equal(Enumerable.Range(0, 11).Select(i => $"Item {i:00}"), Shown(window));
		Assert.Equal(2, Shown(Open(Numbered(2))).Length);
	}

	[Fact]
	public void Scrolling_shows_later_items_down_to_the_last()
	{
		var window = Open(Numbered(25));
		// Scrolling by 2 over a row puts Item 02 at the top.
		EventSystem.Scroll(Button(window, 3).gameObject, 2);
		Engine.Frame();
		Assert.Equal("Item 02", Shown(window)[0]);
		// A scroll of 100 stops at the end: Item 24 is the tenth row, so Item 15 is on top, and
		// the scrollbar reads 0 at the bottom.
		EventSystem.Scroll(Button(window, 3).gameObject, 100);
		Engine.Frame();
		Assert.Equal("Item 24", Shown(window)[9]);
		Assert.Equal(0, At(window, "ScrollView/Scrollbar").GetComponent<Scrollbar>().value);
	}

	[Fact]
	public void Filter_needs_every_term_and_ignores_case_accents_kana_type_and_width()
	{
		// Five names: an accented one, a full-width one, one in katakana, one without the term,
		// and a plain one.
		var window = Open(Items("Café Chair", "ＣＡＦＥ table", "カフェ", "Lamp", "Cafe lamp"));
		Type(window, "cafe");
		Assert.Equal(new[] { "Café Chair", "ＣＡＦＥ table", "Cafe lamp" }, Shown(window));
		// Terms are split on spaces, repeated spaces included, and every term must be found, so
		// only Cafe lamp matches both.
		Type(window, "LAMP  cafe");
		Assert.Equal(new[] { "Cafe lamp" }, Shown(window));
		Assert.Equal("  Results: 1", Text(window, "Results"));
		// Hiragana input matches the katakana name.
		Type(window, "かふぇ");
		Assert.Equal(new[] { "カフェ" }, Shown(window));
		Type(window, "");
		Assert.Equal("  Results: 5", Text(window, "Results"));
	}

	[Fact]
	public void Category_toggles_filter_by_click_and_drag_leaves_them_as_they_were()
	{
		var window = Open(Numbered(9));
		var toggles = Toggles(window);
		// A left click turns one category off, so Items 00, 03 and 06 leave and 6 results remain.
		EventSystem.Click(toggles[0].gameObject);
		Assert.False(toggles[0].isOn);
		Assert.Equal("  Results: 6", Text(window, "Results"));
		// A right click keeps only that category on.
		EventSystem.Click(toggles[1].gameObject, PointerEventData.InputButton.Right);
		Engine.Frame();
		Assert.Equal(new[] { false, true, false }, toggles.Select(t => t.isOn));
		Assert.Equal(new[] { "Item 01", "Item 04", "Item 07" }, Shown(window));
		// A middle click turns every toggle off, whatever their state before, as the second middle
		// click confirms.
		EventSystem.Click(toggles[2].gameObject, PointerEventData.InputButton.Middle);
		Assert.All(toggles, t => Assert.False(t.isOn));
		Assert.Equal("  Results: 0", Text(window, "Results"));
		EventSystem.Click(At(window, "All").gameObject);
		Assert.All(toggles, t => Assert.True(t.isOn));
		EventSystem.Click(toggles[2].gameObject, PointerEventData.InputButton.Middle);
		Assert.All(toggles, t => Assert.False(t.isOn));
		EventSystem.Click(At(window, "All").gameObject);
		Assert.Equal("  Results: 9", Text(window, "Results"));

		var content = At(window, "CategoryArea/Categories/Viewport/Content");
		// A drag over a toggle scrolls the category list by 50 and leaves the toggle as it was.
		EventSystem.Drag(toggles[1].gameObject, new Vector2(0, 50));
		Engine.Frame();
		Assert.True(toggles[1].isOn);
		Assert.Equal(50, content.localPosition.y);
	}

	[Fact]
	public void Clicking_an_item_selects_it_and_a_failure_shows_the_error_panel_for_three_seconds()
	{
		var picked = new List<string>();
		var window = Open(Numbered(25), item => { picked.Add(item.name); return item.name != "Item 05"; });
		// Scrolling by 3 puts Item 03 on top, so row 1 is Item 04 and row 2 is Item 05, the one
		// the callback refuses.
		EventSystem.Scroll(Button(window, 0).gameObject, 3);
		Engine.Frame();
		EventSystem.Click(Button(window, 1).gameObject);
		Assert.Equal(new[] { "Item 04" }, picked);
		var panel = At(window, "ErrorPanel").gameObject;
		Assert.False(panel.activeSelf);
		EventSystem.Click(Button(window, 2).gameObject);
		Assert.True(panel.activeSelf);
		// The panel lasts 3 seconds: it is still up two frames short of 3 / FrameTime and gone two
		// frames later.
		for (int i = 0; i < 3 / Engine.FrameTime - 2; i++) Engine.Frame();
		Assert.True(panel.activeSelf);
		Engine.Frame();
		Engine.Frame();
		Assert.False(panel.activeSelf);

		// A callback that throws counts as a failure too.
		window = Open(Numbered(3), item => throw new InvalidOperationException());
		EventSystem.Click(Button(window, 0).gameObject);
		Assert.True(At(window, "ErrorPanel").gameObject.activeSelf);
	}

	[Fact]
	public void Hovering_shows_id_and_category_and_leaving_clears_them()
	{
		var window = Open(Numbered(6));
		EventSystem.Enter(Button(window, 1).gameObject);
		// Row 1 is item id 101 in category 1.
		Assert.Equal(("101", "Lamps"), (Text(window, "Id"), Text(window, "Category")));
		EventSystem.Enter(Button(window, 2).gameObject);
		// Category 2's label is empty, so the text falls back to Unknown with the category number.
		Assert.Equal("Unknown (2)", Text(window, "Category"));
		EventSystem.Exit(Button(window, 2).gameObject);
		Assert.Equal(("", ""), (Text(window, "Id"), Text(window, "Category")));
	}

	[Fact]
	public void Close_categories_and_dragging_the_window()
	{
		var window = Open(Numbered(3));
		var area = At(window, "CategoryArea").gameObject;
		EventSystem.Click(At(window, "CategoriesButton").gameObject);
		Assert.False(area.activeSelf);
		EventSystem.Click(At(window, "CategoriesButton").gameObject);
		Assert.True(area.activeSelf);
		var frame = window.transform.GetChild(0);
		var before = frame.position;
		// Dragging the results text moves the whole frame by exactly the drag amount.
		EventSystem.Drag(At(window, "Results").gameObject, new Vector2(15, -20));
		Assert.Equal((before.x + 15, before.y - 20), (frame.position.x, frame.position.y));
		EventSystem.Click(At(window, "Close").gameObject);
		Assert.False(window.activeSelf);
	}

	[Fact]
	public void The_window_asset_alone_fills_itself_with_sample_items()
	{
		// The window bundle from the library's embedded resource, instantiated without calling
		// GetSearchWindow, fills itself with 100 items and 27 category toggles, starting at Item
		// 0.
		using var stream = typeof(SearchWindow).Assembly.GetManifestResourceStream("UI_Lib.Resources.itemlistcanvas_resource");
		var bytes = new byte[stream.Length];
		stream.ReadExactly(bytes);
		var bundle = AssetBundle.LoadFromMemory(bytes);
		var window = UnityEngine.Object.Instantiate(bundle.LoadAsset<GameObject>("ItemListCanvas"));
		bundle.Unload(false);
		Engine.Frame();
		Assert.Equal("  Results: 100", Text(window, "Results"));
		Assert.Equal(27, Toggles(window).Length);
		Assert.Equal("Item 0", Shown(window)[0]);
	}
}
