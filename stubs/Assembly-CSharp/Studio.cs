// Stand-in for the game's studio (namespace Studio of Assembly-CSharp.dll): the item table read
// from the game folder, placing items, and their colours. Not the game; see README.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Studio
{
	public class Studio : Singleton<Studio>
	{
		/// <summary>The items placed in the scene.</summary>
		public readonly List<OCIItem> items = new List<OCIItem>();

		public void AddItem(int no) => items.Add(AddObjectItem.Add(no));
	}

	public class Info : Singleton<Info>
	{
		public class ItemLoadInfo
		{
			public int no, group;
			public string name, manifest, bundlePath, fileName, childRoot;
			public bool isAnime, isColor;
			public string[] colorTarget;
			public bool isColor2;
			public string[] color2Target;
			public bool isScale;
			public List<string> bones;
		}

		public Dictionary<int, ItemLoadInfo> dicItemLoadInfo = new Dictionary<int, ItemLoadInfo>();
		public Dictionary<int, string> dicItemGroup = new Dictionary<int, string>();

		/// <summary>Reads studio/groups.txt (id, label) and studio/items.txt (lines as AdditionalItems writes them).</summary>
		public void LoadItemTable()
		{
			foreach (var f in ListFile.Read("studio/groups.txt")) dicItemGroup[int.Parse(f[0])] = f[1];
			foreach (var f in ListFile.Read("studio/items.txt")) { var item = ParseItem(f); dicItemLoadInfo[item.no] = item; }
		}

		internal static ItemLoadInfo ParseItem(string[] f)
		{
			string[] Targets(string s) => s == "" ? null : s.Split('/');
			return new ItemLoadInfo
			{
				no = int.Parse(f[0]), group = int.Parse(f[1]), name = f[2], manifest = f[3], bundlePath = f[4], fileName = f[5], childRoot = f[6],
				isAnime = bool.Parse(f[7]), isColor = bool.Parse(f[8]), colorTarget = Targets(f[9]), isColor2 = bool.Parse(f[10]), color2Target = Targets(f[11]), isScale = bool.Parse(f[12])
			};
		}
	}

	public class ObjectInfo { }

	public class OIItemInfo : ObjectInfo
	{
		public class ColorInfo
		{
			public Color rgbaDiffuse = Color.white, rgbSpecular = new Color(0, 0, 0);
			public float specularIntensity, specularSharpness;

			public void SetDiffuseRGBA(Color color) => rgbaDiffuse = color;
			public void SetSpecularRGB(Color color) => rgbSpecular = new Color(color.r, color.g, color.b, rgbSpecular.a);
		}

		public int no;
		public ColorInfo color = new ColorInfo(), color2 = new ColorInfo();

		public OIItemInfo(int no) { this.no = no; }
	}

	public class OCIItem
	{
		public class ColorTargetInfo
		{
			public Material material;
			public bool isColor2, isColor2Only;

			public ColorTargetInfo(Renderer renderer) { material = renderer.material; }
		}

		public ObjectInfo objectInfo;
		public GameObject objectItem;
		public ColorTargetInfo[] colorTargets;
		public OIItemInfo itemInfo => objectInfo as OIItemInfo;

		/// <summary>Puts the item's colours on its colour targets' materials.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UpdateColor()
		{
			foreach (var t in colorTargets ?? new ColorTargetInfo[0])
			{
				if (!t.isColor2Only)
				{
					t.material.SetColor("_Color", itemInfo.color.rgbaDiffuse);
					t.material.SetColor("_SpecColor", itemInfo.color.rgbSpecular);
					t.material.SetFloat("_Metallic", itemInfo.color.specularIntensity);
					t.material.SetFloat("_Smoothness", itemInfo.color.specularSharpness);
				}
				if (t.isColor2)
				{
					t.material.SetColor("_Color_3", itemInfo.color2.rgbaDiffuse);
					t.material.SetColor("_SpecColor_3", itemInfo.color2.rgbSpecular);
				}
			}
		}
	}

	public static class AddObjectItem
	{
		public static OCIItem Add(int no) => Load(new OIItemInfo(no));

		public static OCIItem Load(OIItemInfo _info) => Load(_info, null);

		/// <summary>An unknown item number throws KeyNotFoundException, as the studio's table lookup does.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static OCIItem Load(OIItemInfo _info, Transform _parent)
		{
			var load = Info.Instance.dicItemLoadInfo[_info.no];
			var model = Models.Load(load.bundlePath, load.fileName);
			model.transform.SetParent(_parent, false);
			Renderer[] Find(bool use, string[] names) => use && names != null ? model.GetComponentsInChildren<Renderer>(true).Where(r => names.Contains(r.name)).ToArray() : new Renderer[0];
			var main = Find(load.isColor, load.colorTarget);
			var second = Find(load.isColor2, load.color2Target);
			var oci = new OCIItem
			{
				objectInfo = _info,
				objectItem = model,
				colorTargets = main.Concat(second.Except(main)).Select(r => new OCIItem.ColorTargetInfo(r) { isColor2 = second.Contains(r), isColor2Only = !main.Contains(r) }).ToArray()
			};
			oci.UpdateColor();
			return oci;
		}
	}
}
