// Stand-in for the studio game (StudioNEO_64.exe) and its plug-in loader, which cannot be had here:
// it loads the plug-ins from Plugins/ of the game folder (its working folder), starts the studio
// on the stand-in engine and game, and runs the commands a user types (README, "Host").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HSResolveMoreSlotIDPlugin;
using IllusionPlugin;
using Manager;
using Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
	private static List<IPlugin> plugins = new List<IPlugin>();
	private static CharBody chara;

	/// <summary>The optional argument is the game folder; else the working folder is.</summary>
	public static void Main(string[] args)
	{
		if (args.Length > 0) Directory.SetCurrentDirectory(args[0]);
		Run(Console.In);
	}

	/// <summary>Starts the studio in the working folder and runs commands until "quit" or the end of input.</summary>
	public static void Run(TextReader input)
	{
		plugins = LoadPlugins();
		Each(p => p.OnApplicationStart());
		var game = new GameObject("Game");
		game.AddComponent<Character>().charaListInfo.LoadListInfoAll();
		game.AddComponent<Info>().LoadItemTable();
		game.AddComponent<Map>().LoadMapInfo();
		NeoDataHandler.LoadNeoItems();
		NeoDataHandler.CreateCurrentItemList();
		BuildStudio();
		Each(p => p.OnLevelWasLoaded(3));
		Frame();
		Each(p => p.OnLevelWasInitialized(3));
		Frame();
		Debug.Log("[Studio] ready");
		string line;
		while ((line = input.ReadLine()) != null && line.Trim() != "quit")
		{
			try { Command(line.Trim()); }
			catch (Exception e) { Debug.Log($"Error: {e.Message}"); }
		}
		Each(p => p.OnApplicationQuit());
		Debug.Log("[Studio] quit");
	}

	private static List<IPlugin> LoadPlugins()
	{
		var list = new List<IPlugin>();
		var assemblies = Directory.Exists("Plugins") ? Directory.GetFiles("Plugins", "*.dll").OrderBy(f => f).Select(Load).ToList() : new List<Assembly>();
		foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsPublic && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t)))
		{
			var plugin = (IPlugin)Activator.CreateInstance(type);
			if (plugin is IEnhancedPlugin e && !e.Filter.Contains("StudioNEO_64")) continue;
			list.Add(plugin);
			Debug.Log($"[Loader] {plugin.Name} {plugin.Version} loaded");
		}
		return list;
	}

	// An assembly the process already knows by name is taken from there, so none is loaded twice.
	private static Assembly Load(string file)
	{
		try { return Assembly.Load(AssemblyName.GetAssemblyName(file)); }
		catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
	}

	private static void Each(Action<IPlugin> call)
	{
		foreach (var p in plugins)
		{
			try { call(p); }
			catch (Exception e) { Debug.LogWarning($"[Loader] {p.Name}: {e}"); }
		}
	}

	private static void Frame(params KeyCode[] keys) => Engine.Frame(() =>
	{
		Each(p => p.OnUpdate());
		Each(p => (p as IEnhancedPlugin)?.OnLateUpdate());
		Each(p => p.OnFixedUpdate());
	}, keys);

	// Only the part of the studio scene that the plug-ins look up: the Add menu.
	private static void BuildStudio()
	{
		Transform t = new GameObject("Studio").AddComponent<Studio.Studio>().transform;
		foreach (var name in "Canvas Main Menu/01_Add/Scroll View Add Group/Viewport/Content".Split('/'))
		{
			var child = new GameObject(name, typeof(RectTransform)).transform;
			child.SetParent(t, false);
			t = child;
		}
		AddButton(t, "Background", 0).onClick.AddListener(() => Debug.Log("[Studio] the Background list opens"));
		// The button an older item list plug-in left in the menu.
		AddButton(t, "ItemListGUI", -30).onClick.AddListener(() => Debug.Log("[Studio] the old item list opens"));
	}

	private static Button AddButton(Transform parent, string name, float y)
	{
		var button = new GameObject(name, typeof(RectTransform), typeof(Button));
		button.transform.SetParent(parent, false);
		button.transform.localPosition = new Vector3(0, y, 0);
		var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
		text.transform.SetParent(button.transform, false);
		text.GetComponent<Text>().text = name;
		return button.GetComponent<Button>();
	}

	private static void Command(string line)
	{
		var word = line.Split(' ')[0];
		var rest = line.Substring(word.Length).Trim();
		switch (word)
		{
			case "":
				return;
			case "press":
				var keys = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
				Debug.Log("pressed " + string.Join(" ", keys));
				Frame(keys);
				break;
			case "frames":
				for (int i = int.Parse(rest); i > 0; i--) Frame();
				Debug.Log($"{rest} frames");
				return;
			case "click":
				var (go, button) = Target(rest);
				EventSystem.Click(go, button == "" ? PointerEventData.InputButton.Left : Enum.Parse<PointerEventData.InputButton>(button, true));
				break;
			case "enter":
				EventSystem.Enter(Target(rest, false).go);
				break;
			case "exit":
				EventSystem.Exit(Target(rest, false).go);
				break;
			case "type":
				var (field, text) = Target(rest);
				field.GetComponent<InputField>().text = text;
				break;
			case "scroll":
				var (list, amount) = Target(rest);
				EventSystem.Scroll(list, float.Parse(amount));
				break;
			case "drag":
				var (dragged, delta) = Target(rest);
				var d = delta.Split(' ').Select(float.Parse).ToArray();
				EventSystem.Drag(dragged, new Vector2(d[0], d[1]));
				break;
			case "tree":
				Frame();
				foreach (var root in rest == "" ? Engine.Roots : new[] { Target(rest, false).go }) Tree(root, "");
				return;
			case "items":
				Frame();
				Items();
				return;
			case "info":
				Frame();
				ShowInfo();
				return;
			case "accessory":
				if (!chara) chara = new GameObject("Chara").AddComponent<CharBody>();
				var model = chara.LoadAccessory(int.Parse(rest));
				if (model) Tree(model, "");
				else Debug.Log($"No accessory has id {rest}");
				break;
			default:
				Debug.Log($"Unknown command: {word}");
				return;
		}
		Debug.Log($"{word} done");
		Frame();
	}

	// The longest leading part of the text that names an object, and what follows it.
	private static (GameObject go, string rest) Target(string text, bool more = true)
	{
		var words = text.Split(' ');
		for (int n = words.Length; n > 0; n--)
		{
			var go = Resolve(string.Join(" ", words.Take(n)));
			if (go && (more || n == words.Length)) return (go, string.Join(" ", words.Skip(n)));
		}
		throw new ArgumentException($"no object at {text}");
	}

	// A path from a root object; "Name[i]" is the i-th child of that name.
	private static GameObject Resolve(string path)
	{
		var level = Engine.Roots.Select(g => g.transform);
		Transform t = null;
		foreach (var part in path.Split('/'))
		{
			var m = Regex.Match(part, @"^(.*)\[(\d+)\]$");
			var name = m.Success ? m.Groups[1].Value : part;
			if ((t = level.Where(x => x.name == name).Skip(m.Success ? int.Parse(m.Groups[2].Value) : 0).FirstOrDefault()) == null) return null;
			level = t.Cast<Transform>();
		}
		return t.gameObject;
	}

	private static void Tree(GameObject go, string indent)
	{
		var line = indent + go.name + (go.activeSelf ? "" : " (inactive)") + (go.tag == "Untagged" ? "" : $" tag={go.tag}");
		foreach (var c in go.GetComponents<Component>())
			line += c switch
			{
				Text t => $" \"{t.text}\"",
				Toggle t => t.isOn ? " [x]" : " [ ]",
				Button _ => " (button)",
				Scrollbar s => $" scrollbar={s.value}",
				CanvasScaler s => $" scaler={s.referenceResolution}",
				Renderer r => $" renderer{Colors(r.material)}",
				_ => ""
			};
		Debug.Log(line);
		foreach (Transform child in go.transform) Tree(child.gameObject, indent + "  ");
	}

	private static string Colors(Material m)
		=> m == null ? "" : string.Concat(new[] { "_Color", "_Color_3" }.Where(n => m.HasProperty(Shader.PropertyToID(n))).Select(n => $" {n}={m.GetColor(n)}"));

	private static void Items()
	{
		var items = Studio.Studio.Instance.items;
		Debug.Log($"{items.Count} placed items");
		foreach (var item in items)
		{
			var info = item.itemInfo;
			Debug.Log($"item {info.no} {item.objectItem.name}: colour {info.color.rgbaDiffuse}, colour 2 {info.color2.rgbaDiffuse}");
			foreach (var t in item.colorTargets ?? new OCIItem.ColorTargetInfo[0])
				Debug.Log($"  target {t.material.name}{(t.isColor2 ? " (colour 2)" : "")}{(t.isColor2Only ? " (colour 2 only)" : "")}:{Colors(t.material)}");
		}
	}

	private static void ShowInfo()
	{
		var info = Info.Instance;
		foreach (var g in info.dicItemGroup.OrderBy(g => g.Key)) Debug.Log($"group {g.Key}: {g.Value}");
		foreach (var (no, i) in info.dicItemLoadInfo.OrderBy(i => i.Key))
			Debug.Log($"item {no}: {i.name} [group {i.group}] {i.bundlePath}|{i.fileName}" + (i.isColor ? $" colour {string.Join("/", i.colorTarget)}" : "") + (i.isColor2 ? $" colour 2 {string.Join("/", i.color2Target)}" : ""));
		foreach (CharaListInfo.TypeAccessoryFbx type in Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)))
			foreach (var a in Character.Instance.charaListInfo.GetAccessoryFbxList(type, false).Values)
				Debug.Log($"accessory {type} {a.Id}: {a.Name} {a.ABPath}|{a.PrefabF} parent {a.Parent} category {a.Category}");
		foreach (var (category, id) in CharaListInfo.customIds) Debug.Log($"custom id {id} (category {category})");
		foreach (var m in Map.Instance.MapInfoDic) Debug.Log($"map {m.Key}: {m.Value.name} {m.Value.assetPath}|{m.Value.file}");
	}
}
