/*
 * Holds the data record shown in the search window, a relay that passes drag and scroll input from
 * child controls to their scroll view, a factory for the search window, and an optional
 * translation hook. GetSearchWindow loads the window prefab from an asset bundle embedded in this
 * assembly. It hands the items, category names and select callback to the window's
 * ScrollViewManager, then returns the window inactive. Translation looks up an external static
 * Translate method once through reflection and calls it on strings by reference.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI_Lib
{
    /// <summary>
    /// An item to be displayed in the search window
    /// </summary>
    public class SearchWindowListItem
    {
        /// <summary>
        /// Returns category name from Dictionary if it exists. Otherwise, return Unknown category string
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public string GetCategory(System.Collections.Generic.Dictionary<int, string> group)
        {
            // A missing key and an empty name both fall back to the id, so categoryId 7 with no
            // entry gives "Unknown (7)".
            if (group.TryGetValue(categoryId, out string cat) && !string.IsNullOrEmpty(cat)) return cat;
            else return $"Unknown ({categoryId})";
        }

        public int id = -1;
        public int categoryId = -1;
        public string name = "???";
        public string info = "???";
    }

    /// <summary>
    /// A child that handles drag or scroll events itself would keep them from reaching the
    /// ScrollRect, so each event is forwarded, and IsDragging is exposed for ScrollViewManager's
    /// click handler.
    /// </summary>
    internal class IgnoreScrollEvents : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public ScrollRect MainScroll;
        public bool IsDragging { get; set; } = false;

        private void Start()
        {
            IsDragging = false;
            // Searches this object and its ancestors; when none has a ScrollRect, MainScroll stays
            // null and the ?. calls forward nothing.
            MainScroll = GetComponentInParent<ScrollRect>();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Only left-button drags set the flag, so right and middle clicks during other drags
            // still count as clicks.
            if (eventData.button == PointerEventData.InputButton.Left) IsDragging = true;
            MainScroll?.OnBeginDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            MainScroll?.OnDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) IsDragging = false;
            MainScroll?.OnEndDrag(eventData);
        }

        public void OnScroll(PointerEventData data)
        {
            MainScroll?.OnScroll(data);
        }

        /// <summary>
        /// The flag is cleared at end of frame rather than at once, so the click handler that
        /// started this coroutine still sees the drag state for the rest of that frame.
        /// </summary>
        public IEnumerator DelayedEndDrag()
        {
            yield return new WaitForEndOfFrame();
            IsDragging = false;
            yield return null;
        }
    }

    public static class SearchWindow
    {
        static AssetBundle bundle;

        /// <summary>
        /// Returns a prefab of the search window with the given data
        /// </summary>
        /// <param name="itemList"></param>
        /// <param name="groupDictionary"></param>
        /// <param name="selectAction"></param>
        /// <returns></returns>
        public static GameObject GetSearchWindow (System.Collections.Generic.List<SearchWindowListItem> itemList, System.Collections.Generic.Dictionary<int, string> groupDictionary = null, Func<SearchWindowListItem, bool> selectAction = null)
        {
            // Unity's null check treats a bundle freed by the Unload below as absent, so the
            // embedded resource is read again on the next call.
            if (!bundle)
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("UI_Lib.Resources.itemlistcanvas_resource"))
                {
                    byte[] buffer = new byte[s.Length];
                    s.Read(buffer, 0, buffer.Length);
                    bundle = AssetBundle.LoadFromMemory(buffer);
                }
            }

            GameObject prefab = bundle.LoadAsset<GameObject>("ItemListCanvas");
            GameObject buttonResource = null;

            GameObject searchWindow = UnityEngine.Object.Instantiate(prefab);
            // SetupList runs before the window is deactivated and before its Start, so Start
            // builds the list from this data instead of test data.
            searchWindow.GetComponentInChildren<ScrollViewManager>().SetupList(buttonResource, itemList, groupDictionary, selectAction);
            searchWindow.SetActive(false);

            // Unload(false) frees the bundle but keeps objects already loaded from it, so the
            // returned window stays usable.
            bundle.Unload(false);

            return searchWindow;
        }
    }

    public static class Translation
    {
        private static readonly bool useTranslations = true;

        private static TranslationDelegate _translationMethod = null;
        private static bool init = false;

        public static void InitTranslation()
        {
            if (_translationMethod != null) return;

            // With an assembly-qualified name, GetType returns null when that assembly is not
            // loaded, which leaves translation off.
            Type textTranslator = Type.GetType("UnityEngine.UI.Translation.TextTranslator,UnityEngine.UI.Translation");
            if (textTranslator != null)
            {
                MethodInfo method = textTranslator.GetMethod("Translate",
                BindingFlags.Static | BindingFlags.Public);

                if (method != null)
                {
                    // CreateDelegate requires the method to match TranslationDelegate (one ref
                    // string parameter, bool return) and throws otherwise.
                    _translationMethod = (TranslationDelegate)Delegate.CreateDelegate(typeof(TranslationDelegate), method);
                }
            }

            init = true;
        }

        /// <summary>
        /// Translates the text in place if the UI translator dll is linked in the project
        /// </summary>
        /// <param name="text"></param>
        public static void Translate(ref string text)
        {
            if (!init) InitTranslation();           
            // With no delegate found, text is left unchanged; the translator's bool result is
            // ignored.
            if (useTranslations) _translationMethod?.Invoke(ref text);
        }

        private delegate bool TranslationDelegate(ref string text);
    }
}
