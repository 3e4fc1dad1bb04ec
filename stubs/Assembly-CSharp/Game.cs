// Stand-in for the game's code (Assembly-CSharp.dll), which cannot be had here: singletons, the
// character lists and bodies, maps, and the extra-item loader the item manager patches. Game data
// are plain files of the game folder (README, "Game folder"). Not the game; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Studio;
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
	public static T Instance { get; private set; }

	protected void Awake() => Instance = (T)this;
}

public static class NullCheck
{
	public static bool IsNullOrEmpty<T>(IList<T> list) => list == null || list.Count == 0;
}

/// <summary>The game's data files: one record a line, each field in angle brackets.</summary>
internal static class ListFile
{
	public static IEnumerable<string[]> Read(string path)
		=> File.Exists(path)
			? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.StartsWith("<") && l.EndsWith(">")).Select(l => l.Substring(1, l.Length - 2).Split("><"))
			: Enumerable.Empty<string[]>();
}

public class ListTypeFbx
{
	public int Id;
	public string Name, ABPath, PrefabF, PrefabM, Parent;
	public int Category, Type, IsGet;
	public string Manifest;

	public ListTypeFbx Clone() => (ListTypeFbx)MemberwiseClone();
}

public class CharaListInfo
{
	public enum TypeAccessoryFbx { ca_f_head, ca_f_ear, ca_f_glasses, ca_f_face, ca_f_neck, ca_f_shoulder, ca_f_chest, ca_f_waist, ca_f_back, ca_f_arm, ca_f_hand, ca_f_leg }
	public enum TypeMaleFbx { cm_f_hair }
	public enum TypeFemaleFbx { cf_f_hairB, cf_f_hairF, cf_f_hairS }

	/// <summary>(category, id) of every custom id registered.</summary>
	public static readonly List<(int category, int id)> customIds = new List<(int, int)>();
	private readonly Dictionary<string, Dictionary<int, ListTypeFbx>> lists = new Dictionary<string, Dictionary<int, ListTypeFbx>>();

	public static void AddCustomID(int category, int id, int kind) => customIds.Add((category, id));

	private Dictionary<int, ListTypeFbx> Get(string type, bool copy)
	{
		if (!lists.TryGetValue(type, out var list)) lists[type] = list = new Dictionary<int, ListTypeFbx>();
		return copy ? new Dictionary<int, ListTypeFbx>(list) : list;
	}

	/// <summary>With copy false, the list itself: what is added to it stays.</summary>
	public Dictionary<int, ListTypeFbx> GetAccessoryFbxList(TypeAccessoryFbx type, bool copy) => Get(type.ToString(), copy);
	public Dictionary<int, ListTypeFbx> GetMaleFbxList(TypeMaleFbx type, bool copy) => Get(type.ToString(), copy);
	public Dictionary<int, ListTypeFbx> GetFemaleFbxList(TypeFemaleFbx type, bool copy) => Get(type.ToString(), copy);

	/// <summary>Reads list/TYPE.txt for every type: Id, Name, ABPath, PrefabF, PrefabM, Parent, Category, Type, IsGet, Manifest.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LoadListInfoAll()
	{
		foreach (var type in Enum.GetNames(typeof(TypeAccessoryFbx)).Concat(Enum.GetNames(typeof(TypeMaleFbx))).Concat(Enum.GetNames(typeof(TypeFemaleFbx))))
			foreach (var f in ListFile.Read($"list/{type}.txt"))
				Get(type, false)[int.Parse(f[0])] = new ListTypeFbx
				{
					Id = int.Parse(f[0]), Name = f[1], ABPath = f[2], PrefabF = f[3], PrefabM = f[4], Parent = f[5],
					Category = int.Parse(f[6]), Type = int.Parse(f[7]), IsGet = int.Parse(f[8]), Manifest = f[9]
				};
	}
}

[Serializable]
public class CardInfo
{
	public string name;
	public List<string> accessories = new List<string>();
}

/// <summary>A character: it loads accessories from their bundles onto itself.</summary>
public class CharBody : MonoBehaviour
{
	private readonly List<GameObject> accessories = new List<GameObject>();

	/// <summary>Loads the accessory with this id, of whichever type lists it; null when none does.</summary>
	public GameObject LoadAccessory(int id)
	{
		var lists = Manager.Character.Instance.charaListInfo;
		foreach (CharaListInfo.TypeAccessoryFbx type in Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)))
			if (lists.GetAccessoryFbxList(type, false).ContainsKey(id))
			{
				var model = LoadCharaFbxData(type, id, transform);
				accessories.Add(model);
				return model;
			}
		return null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private GameObject LoadCharaFbxData(CharaListInfo.TypeAccessoryFbx type, int id, Transform parent)
	{
		var info = Manager.Character.Instance.charaListInfo.GetAccessoryFbxList(type, false)[id];
		var model = Models.Load(info.ABPath, info.PrefabF == "0" || string.IsNullOrEmpty(info.PrefabF) ? info.PrefabM : info.PrefabF);
		model.transform.SetParent(parent, false);
		return model;
	}

	public CardInfo CreateCardInfo() => new CardInfo { name = name, accessories = accessories.Where(a => a).Select(a => a.name).ToList() };
}

internal static class Models
{
	/// <summary>A copy of the asset from the bundle file abdata/BUNDLE, else a blank placeholder object.</summary>
	public static GameObject Load(string bundlePath, string asset)
	{
		var bundle = AssetBundle.LoadFromFile(Path.Combine("abdata", bundlePath ?? ""));
		var prefab = bundle?.LoadAsset<GameObject>(asset);
		var model = prefab ? UnityEngine.Object.Instantiate(prefab) : new GameObject(asset ?? "placeholder");
		bundle?.Unload(false);
		return model;
	}
}

namespace Illusion.Extensions
{
	public static class Extensions { }
}

namespace Manager
{
	public class Character : Singleton<Character>
	{
		public CharaListInfo charaListInfo = new CharaListInfo();
		public readonly int _Color = Shader.PropertyToID("_Color"), _Color_3 = Shader.PropertyToID("_Color_3"),
			_SpecColor = Shader.PropertyToID("_SpecColor"), _SpecColor_3 = Shader.PropertyToID("_SpecColor_3"),
			_Metallic = Shader.PropertyToID("_Metallic"), _Smoothness = Shader.PropertyToID("_Smoothness");
	}

	public class Map : Singleton<Map>
	{
		public class MapInfo
		{
			public string name, manifest, assetPath, file;
		}

		public Dictionary<int, MapInfo> MapInfoDic = new Dictionary<int, MapInfo>();

		/// <summary>Reads map/maps.txt: id, name, manifest, assetPath, file.</summary>
		public void LoadMapInfo()
		{
			foreach (var f in ListFile.Read("map/maps.txt"))
				MapInfoDic[int.Parse(f[0])] = new MapInfo { name = f[1], manifest = f[2], assetPath = f[3], file = f[4] };
		}
	}
}

namespace HSResolveMoreSlotIDPlugin
{
	public static class NeoDataHandler
	{
		/// <summary>Adds the items of every list file in abdata/studioneo/HoneyselectItemResolver (lines
		/// as AdditionalItems writes them); a taken number moves to the next free one, and a group with
		/// no label gets "Unknown: id".</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LoadNeoItems()
		{
			var info = Info.Instance;
			// Windows writes into the folder; elsewhere the same path is one file name with backslashes.
			foreach (var file in Directory.GetFiles(".", "*.txt", SearchOption.AllDirectories).Where(p => p.Replace('\\', '/').Contains("abdata/studioneo/HoneyselectItemResolver/")).OrderBy(p => p))
				foreach (var f in ListFile.Read(file))
				{
					var item = Info.ParseItem(f);
					while (info.dicItemLoadInfo.ContainsKey(item.no)) item.no++;
					info.dicItemLoadInfo[item.no] = item;
					if (!info.dicItemGroup.ContainsKey(item.group)) info.dicItemGroup[item.group] = "Unknown: " + item.group;
				}
		}

		/// <summary>The studio's item list is made from the table as it now stands.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void CreateCurrentItemList()
			=> Debug.Log($"[Studio] item list: {Info.Instance.dicItemLoadInfo.Count} items in {Info.Instance.dicItemGroup.Count} groups");
	}
}
