/*
 * Builds Studio items into bracketed text lines and keeps them in two dictionaries. One is keyed
 * by item number. The other is keyed by bundle path plus file name, and its lines carry newly
 * generated ids; Save writes these lines out as the list file. Update only touches items that Add
 * registered before, and Save writes nothing until some Add has happened.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

#pragma warning disable 4014

namespace ItemManager
{
	public static class AdditionalItems
	{

		private static readonly Dictionary<int, string /*listItem*/> listItemDic = new Dictionary<int, string>();
		private static bool newItemsAdded = false;

		public static void Add(Studio.Info.ItemLoadInfo item)
		{
			listItemDic[item.no] = item.ToListItem();
			listFileDic[item.GetPathId()] = item.ToListItem(true);
			newItemsAdded = true;
		}

		public static void Update(Studio.Info.ItemLoadInfo item)
		{
			if (!listItemDic.TryGetValue(item.no, out var prevListItem))
				return;
			var listItem = item.ToListItem();
			if (prevListItem.Equals(listItem, System.StringComparison.Ordinal))
				return;
			// Example: a stored list line "<100001><a>..." and new text "<7><b>..." combine into
			// "<100001" plus "><b>...", giving "<100001><b>...".
			listItemDic[item.no] = listItem;
			// The list file keeps the line's own id.
			listFileDic[item.GetPathId()] = listFileDic[item.GetPathId()].Split('>')[0] + listItem.Substring(listItem.IndexOf('>'));
			Save();
		}

		public static string ToListItem(this Studio.Info.ItemLoadInfo item, bool defaultId = false)
		{
			// Thirteen fields, each wrapped in angle brackets, with bools printed as True or
			// False; with defaultId the item number is replaced by a fresh id from IdTool.
			return $"<{(defaultId ? IdTool.GenerateId() : item.no)}>"
				+ $"<{item.group}>"
				+ $"<{item.name}>"
				+ $"<{item.manifest}>"
				+ $"<{item.bundlePath}>"
				+ $"<{item.fileName}>"
				+ $"<{item.childRoot}>"
				+ $"<{item.isAnime}>"
				+ $"<{item.isColor}>"
				+ $"<{JoinStr(item.colorTarget)}>"
				+ $"<{item.isColor2}>"
				+ $"<{JoinStr(item.color2Target)}>"
				+ $"<{item.isScale}>";
		}

		private static string GetPathId(this Studio.Info.ItemLoadInfo x)
		{
			return x.bundlePath + "|" + x.fileName;
		}

		private static string JoinStr(string[] strings) => NullCheck.IsNullOrEmpty(strings) ? "" : string.Join("/", strings);

		private static class IdTool
		{
			private static int lastUsedId = 100000;

			public static int GenerateId()
			{
				// Counts up from the last id handed out, so the first call tries 100001. It skips
				// every number the Studio item table already holds: if 100001 and 100002 are
				// taken, it returns 100003.
				var id = lastUsedId + 1;
				while (Singleton<Studio.Info>.Instance.dicItemLoadInfo.ContainsKey(id))
					id++;
				lastUsedId = id;
				return id;
			}
		}

		private static readonly Dictionary<string, string /*listItem*/> listFileDic = new Dictionary<string, string>();

		public static void Save()
		{
			if (newItemsAdded)
			{
				//rewrite the list file (existing line stay in the same order, new ones are added at the end)
				File.WriteAllLines("abdata\\studioneo\\HoneyselectItemResolver\\_accessories and maps.txt", listFileDic.Values.ToArray());
			}
		}
	}
}
