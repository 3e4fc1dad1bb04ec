/*
 * Turns character accessories and maps into Studio items and makes accessory items colorable once
 * they load. AddMapsAndAccessories picks the group ids, converts each accessory and map into an
 * Info.ItemLoadInfo, puts it into the shared item table under a free number and passes it to
 * AdditionalItems. DoPatches hooks item loading, color updates and a neo-item load, so group
 * labels are restored and color state is rebuilt. The two group fields are read by every later
 * step, so AddMapsAndAccessories and RenameGroups set them first.
 */
using Studio;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection;
using Harmony;
using IllusionPlugin;
using Unity.Linq;

namespace ItemManager
{
    internal static class StudioItemConversion
    {
		/// <summary>
		/// Read once when the class initialises, from the preference UseItemDefaultColor under the
		/// assembly name, defaulting to true. CopyColorFromMaterial does nothing while it is false.
		/// </summary>
		public static bool loadWithDefaultColor = ModPrefs.GetBool(Assembly.GetExecutingAssembly().GetName().Name, "UseItemDefaultColor", true, true);
		/// <summary>
		/// One-shot flag: the first UpdateColor_Patch call that sees it set clears it and copies
		/// material colors instead of rebuilding color state.
		/// </summary>
		public static bool useDefaultColor = false;
		/// <summary>
		/// Both group ids stay -1 until SetMapGroupId or SetAccessoryGroupId runs.
		/// </summary>
		public static int mapGroup = -1;
		public static int accessoryGroup = -1;

		/// <summary>
		/// With no saved id, the first unused key from 81 upward is taken and saved. If the table
		/// lists a saved id as "Unknown: id", the key carrying that label is reused. Otherwise the
		/// saved id is used as it is. In every case the "Maps" label is written last.
		/// </summary>
		private static void SetMapGroupId()
		{
			var name = Assembly.GetExecutingAssembly().GetName().Name;
			var id = ModPrefs.GetInt(name, "MapGroupId", -1, false);
			var groupDic = Singleton<Info>.Instance.dicItemGroup;
			if (id == -1)
			{
				mapGroup = 81;
				while (groupDic.ContainsKey(mapGroup))
					mapGroup++;
				ModPrefs.SetInt(name, "MapGroupId", mapGroup);
			}
			else if (groupDic.ContainsValue("Unknown: " + id))
				mapGroup = groupDic.FirstOrDefault(x => x.Value == "Unknown: " + id).Key;
			else
				mapGroup = id;
			groupDic[mapGroup] = "Maps";
		}

		/// <summary>
		/// Resolves the id the same way as SetMapGroupId, but reserves one consecutive id per
		/// accessory type, so a new id needs the whole range free. Example: with three types and
		/// key 82 taken, the ranges from 81 and from 82 fail, and 83 is chosen if 83 to 85 are
		/// free.
		/// </summary>
		private static void SetAccessoryGroupId()
		{
			var name = Assembly.GetExecutingAssembly().GetName().Name;
			var id = ModPrefs.GetInt(name, "AccessoryGroupId", -1, false);
			var groupDic = Singleton<Info>.Instance.dicItemGroup;

			if (id == -1)
			{
				var count = System.Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)).Length;
				accessoryGroup = 81;
				while (!GroupIdIsFree(accessoryGroup))
					accessoryGroup++;
				ModPrefs.SetInt(name, "AccessoryGroupId", accessoryGroup);

				bool GroupIdIsFree(int gId)
				{
					for (int i = gId; i < (gId + count); i++)
						if (groupDic.ContainsKey(i))
							return false;
					return true;
				}
			}
			else if (groupDic.ContainsValue("Unknown: " + id))
				accessoryGroup = groupDic.FirstOrDefault(x => x.Value == "Unknown: " + id).Key;
			else
				accessoryGroup = id;

			// Substring(5) drops the first five characters of each enum name, so every name needs
			// at least five characters.
			foreach (CharaListInfo.TypeAccessoryFbx type in System.Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)))
				groupDic[accessoryGroup + (int)type] = "Acc. (" + type.ToString().Substring(5) + ")";
		}

		public static void AddMapsAndAccessories()
		{
			var dicItem = Singleton<Info>.Instance.dicItemLoadInfo;
			SetAccessoryGroupId();
			SetMapGroupId();

			// Maps each existing bundlePath|fileName pair to the first item number that uses it. A
			// map whose asset is already an item can then replace that entry instead of being
			// added a second time.
			var paths = Singleton<Info>.Instance.dicItemLoadInfo.Select(x => new KeyValuePair<string, int>(x.Value.bundlePath + "|" + x.Value.fileName, x.Key)).GroupBy(x => x.Key).Select(g => g.First()).ToDictionary(x => x.Key, x => x.Value);

			Singleton<Manager.Character>.Instance.charaListInfo.GetAccessoryFbxList(0, false);
			// Entries whose names begin with '<' are skipped. ToList converts the type's whole
			// list before anything is inserted, so two accessories whose ids give the same
			// remainder mod 10000 get the same number. The loop below then moves the later one up
			// by 1000 at a time.
			foreach (CharaListInfo.TypeAccessoryFbx type in System.Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)))
				foreach (var acc in Singleton<Manager.Character>.Instance.charaListInfo.GetAccessoryFbxList(type, true).Where(x => !x.Value.Name.StartsWith("<")).Select(x => GetItemInfoFromAccessory(x.Value, type)).ToList())
				{
					acc.name = acc.name.Replace('<', '-').Replace('>', '-');
					if (dicItem.ContainsKey(acc.no))
						while (dicItem.ContainsKey(acc.no))
							acc.no += 1000;
					dicItem[acc.no] = acc;
					AdditionalItems.Add(acc);
				}

			foreach (KeyValuePair<int, Manager.Map.MapInfo> m in Singleton<Manager.Map>.Instance.MapInfoDic)
			{
				var map = GetItemInfoFromMap(m.Key, m.Value);
				var path = map.bundlePath + "|" + map.fileName;
				// A known asset path stores the map under the existing number and does not pass it
				// to AdditionalItems. The map's no field keeps the value computed for it.
				if (paths.TryGetValue(path, out var no))
					dicItem[no] = map;
				else
				{
					if (dicItem.ContainsKey(map.no))
					{
						while (dicItem.ContainsKey(map.no))
							map.no += 1000;
						dicItem[map.no] = map;
						AdditionalItems.Add(map);
					}
					else
					{
						dicItem[map.no] = map;
						AdditionalItems.Add(map);
					}
				}
			}
			AdditionalItems.Save();
			foreach (CharaListInfo.TypeAccessoryFbx type in System.Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)))
				Singleton<Info>.Instance.dicItemGroup[accessoryGroup + (int)type] = "Acc. (" + type.ToString().Substring(5) + ")";
			Singleton<Info>.Instance.dicItemGroup[mapGroup] = "Maps";

		}

		/// <summary>
		/// Targets are found by method name, so the patch methods must stay public and keep their
		/// names. OCIItem_Load_Patch runs after the last Load overload that reflection returns.
		/// UpdateColor_Patch runs before UpdateColor. RenameGroups runs after LoadNeoItems, so the
		/// group labels come back after that load.
		/// </summary>
		public static void DoPatches()
		{
			HarmonyInstance harmony = HarmonyInstance.Create("com.hs.itemseverywhere");

			harmony.Patch(typeof(AddObjectItem).GetMethods().Where(m => m.Name == "Load").Last(), null, new HarmonyMethod(typeof(StudioItemConversion).GetMethod("OCIItem_Load_Patch")));
			harmony.Patch(typeof(OCIItem).GetMethod("UpdateColor"), new HarmonyMethod(typeof(StudioItemConversion).GetMethod("UpdateColor_Patch")));
			harmony.Patch(typeof(HSResolveMoreSlotIDPlugin.NeoDataHandler).GetMethod("LoadNeoItems"), null, new HarmonyMethod(typeof(StudioItemConversion).GetMethod("RenameGroups")));
		}

		public static void RenameGroups()
		{
			SetAccessoryGroupId();
			SetMapGroupId();
			foreach (CharaListInfo.TypeAccessoryFbx type in System.Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)))
				Singleton<Info>.Instance.dicItemGroup[accessoryGroup + (int)type] = "Acc. (" + type.ToString().Substring(5) + ")";
			Singleton<Info>.Instance.dicItemGroup[mapGroup] = "Maps";

		}

		/// <summary>
		/// Builds a scalable, non-colorable item in the group for this accessory type. The number
		/// is the id mod 10000, raised by 1000 until it is free in the table. Example: id 12345
		/// gives 2345, or 3345 if 2345 is taken.
		/// </summary>
		static Info.ItemLoadInfo GetItemInfoFromAccessory(ListTypeFbx acc, CharaListInfo.TypeAccessoryFbx type)
		{
			var itemId = acc.Id % 10000;
			while (Info.Instance.dicItemLoadInfo.ContainsKey(itemId))
				itemId += 1000;
			Info.ItemLoadInfo item = new Info.ItemLoadInfo();
			item.no = itemId;
			item.group = accessoryGroup + (int)type;
			item.childRoot = null;
			item.isAnime = false;
			item.isColor = false;
			item.isColor2 = false;
			item.isScale = true;
			item.bones = null;
			item.manifest = acc.Manifest;
			item.bundlePath = acc.ABPath;
			item.fileName = acc.PrefabF;
			item.name = acc.Name.Trim('<', '>');
			return item;
		}
		/// <summary>
		/// Uses the same numbering and flags as the accessory version, but puts every map in the
		/// single map group.
		/// </summary>
		static Info.ItemLoadInfo GetItemInfoFromMap(int mapId, Manager.Map.MapInfo map)
		{
			mapId = mapId % 10000;
			while (Info.Instance.dicItemLoadInfo.ContainsKey(mapId))
				mapId += 1000;
			Info.ItemLoadInfo item = new Info.ItemLoadInfo();
			item.no = mapId;
			item.group = mapGroup;
			item.childRoot = null;
			item.isAnime = false;
			item.isColor = false;
			item.isColor2 = false;
			item.isScale = true;
			item.bones = null;
			item.manifest = map.manifest;
			item.bundlePath = map.assetPath;
			item.fileName = map.file;
			item.name = map.name.Trim('<', '>');
			return item;
		}

		/// <summary>
		/// A void Harmony prefix, so the original UpdateColor still runs afterwards.
		/// </summary>
		public static void UpdateColor_Patch(OCIItem __instance)
		{
			if (useDefaultColor)
			{
				useDefaultColor = false;
				CopyColorFromMaterial(__instance);
				return;
			}
			else
				SetupColorableState(((OIItemInfo)__instance.objectInfo).no, __instance, false);
		}

		/// <summary>
		/// After loading, builds the color targets and copies material colors into the item. It
		/// then applies them through UpdateColor, which passes through UpdateColor_Patch again.
		/// </summary>
		public static void OCIItem_Load_Patch(OIItemInfo _info, OCIItem __result)
		{
			SetupColorableState(_info.no, __result, true);
			__result.UpdateColor();
		}

		public static void SetupColorableState(int no, OCIItem __result, bool forceCopy)
		{
			if (!Info.Instance.dicItemLoadInfo.TryGetValue(no, out var itemInfo))
				return;
			// Only items that are not yet colorable continue, and only if their group lies from
			// accessoryGroup up to accessoryGroup plus the number of accessory types, minus one.
			// isColor is set on the shared load info, so this setup succeeds at most once per item
			// number.
			if (itemInfo.isColor || itemInfo.group < accessoryGroup || itemInfo.group >= (accessoryGroup + System.Enum.GetValues(typeof(CharaListInfo.TypeAccessoryFbx)).Length))
				return;
			HairToAccessoriesPlugin.MakeHairColorable(__result.objectItem);
			// Primary targets are the objects tagged ObjColor once hair is made colorable.
			// Second-color targets are the subset whose renderer material has the _Color_3
			// property.
			var colorList = __result.objectItem.GetComponentsInChildren<Transform>().Where(t => t.gameObject.tag == "ObjColor").Select(t => t.gameObject).ToList();
            if (colorList.Any())
            {
				itemInfo.isColor = true;
				itemInfo.colorTarget = colorList.Select(o => o.name).ToArray();
			}
			var colorList2 = colorList.Where(o => o.GetComponent<Renderer>()?.material?.HasProperty(Manager.Character.Instance._Color_3) ?? false).Select(o => o.name).ToArray();
			if (colorList2.Any())
			{
				itemInfo.isColor2 = true;
				itemInfo.color2Target = colorList2;
			}

			if (itemInfo.isColor)
			{
				List<KeyValuePair<string, OCIItem.ColorTargetInfo>> targets = GetTarget(__result.objectItem, itemInfo.colorTarget);

				if (itemInfo.isColor2)
				{
                    foreach (KeyValuePair<string, OCIItem.ColorTargetInfo> item in targets.Where(v => itemInfo.color2Target.Any(s => s == v.Key)))
                    {
                        item.Value.isColor2 = true;
                    }
                    // Second-color names not already matched as primary targets become
                    // second-color-only targets. GetTarget returns null for an empty name list,
                    // which the null check covers.
                    List<KeyValuePair<string, OCIItem.ColorTargetInfo>> secondaryOnly = GetTarget(__result.objectItem, itemInfo.color2Target.Where(s => !targets.Any(v => v.Key == s)).ToArray());
					if (!NullCheck.IsNullOrEmpty(secondaryOnly))
					{
						for (int j = 0; j < secondaryOnly.Count; j++)
						{
							secondaryOnly[j].Value.isColor2 = true;
							secondaryOnly[j].Value.isColor2Only = true;
						}
						targets.AddRange(secondaryOnly);
					}
				}
				__result.colorTargets = targets.Select(v => v.Value).ToArray();
				// Only the load hook asks for colors to be copied here.
				if (forceCopy)
					CopyColorFromMaterial(__result);
				AdditionalItems.Update(itemInfo);
			}
		}
		/// <summary>
		/// Copies the first target's material color, specular color, metallic and smoothness into
		/// the primary color. If any target is second-color, the first such target's _Color_3 and
		/// _SpecColor_3 go into color2, and the specular alpha becomes its sharpness.
		/// </summary>
		private static void CopyColorFromMaterial(OCIItem accessory)
		{
			if (!loadWithDefaultColor || NullCheck.IsNullOrEmpty(accessory.colorTargets))
			{
				return;
			}
			Material material = accessory.colorTargets[0].material;
			Color color = material.GetColor(Manager.Character.Instance._Color);
			Color specularColor = material.GetColor(Manager.Character.Instance._SpecColor);
			float metallic = material.GetFloat(Manager.Character.Instance._Metallic);
			float smoothness = material.GetFloat(Manager.Character.Instance._Smoothness);
			accessory.itemInfo.color.SetDiffuseRGBA(color);
			accessory.itemInfo.color.SetSpecularRGB(specularColor);
			accessory.itemInfo.color.specularIntensity = metallic;
			accessory.itemInfo.color.specularSharpness = smoothness;
			OCIItem.ColorTargetInfo colorTargetInfo = accessory.colorTargets.FirstOrDefault(c => c.isColor2);
			if (colorTargetInfo != null)
			{
				Material material2 = colorTargetInfo.material;
				Color color3 = material2.GetColor(Manager.Character.Instance._Color_3);
				accessory.itemInfo.color2.SetDiffuseRGBA(color3);
				color3 = material2.GetColor(Manager.Character.Instance._SpecColor_3);
				accessory.itemInfo.color2.SetSpecularRGB(color3);
				accessory.itemInfo.color2.specularSharpness = color3.a;
			}
		}

		/// <summary>
		/// Matches the object and its descendants by exact name and keeps those that have a
		/// Renderer, keyed by name. Duplicate names give one entry each. A null or empty name list
		/// returns null, not an empty list.
		/// </summary>
		private static List<KeyValuePair<string, OCIItem.ColorTargetInfo>> GetTarget(GameObject _obj, string[] _target)
		{
			if (NullCheck.IsNullOrEmpty(_target))
			{
				return null;
			}
			return _obj.DescendantsAndSelf().Where(g => _target.Any(s => s == g.name)).OfComponent<Renderer>().Select(v => new KeyValuePair<string, OCIItem.ColorTargetInfo>(v.name, new OCIItem.ColorTargetInfo(v))).ToList();
		}
	}
}
