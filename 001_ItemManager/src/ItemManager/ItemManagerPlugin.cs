/*
 * Adds an item search window to the Studio scene and lets the user open it with a configurable
 * keyboard shortcut or a "Search..." button. At startup the shortcut preference is parsed into
 * modifier flags and an optional key, which OnUpdate checks every frame. When level 3 loads,
 * InitNewUI waits two frames, builds a name-sorted list of items from the Studio info tables and
 * creates the window, whose selection callback adds the chosen item to the scene.
 * OnLevelWasInitialized clones an existing menu button to open that window and, one frame later,
 * removes a button named "ItemListGUI" if one exists. Both the shortcut and the button only toggle
 * the window, so nothing happens until InitNewUI has succeeded.
 */
using HSUncensor2;
using IllusionPlugin;
using Studio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UI_Lib;
using UnityEngine;
using UnityEngine.UI;
using UtilStuff;

namespace ItemManager
{
    public class ItemManagerPlugin : DefaultPluginUtil.PluginWithDefaultInfo, IEnhancedPlugin
    {
        /// <summary>
        /// Stays null until InitNewUI builds the window, and stays null if that fails.
        /// </summary>
        private GameObject searchWindow = null;
        private Studio.Studio studio = null;

        private bool useCtrl = false;
        private bool useAlt = false;
        private bool useShift = true;
        KeyCode key = KeyCode.F;
        /// <summary>
        /// False means the shortcut is made of modifiers only; OnUpdate then uses its modifier-only
        /// branch.
        /// </summary>
        private bool useNormalKey = true;

        public override bool IsBeta => true;

        public string[] Filter { get { return new[] { "StudioNEO_64", "StudioNEO_32" }; } }

        public void OnApplicationQuit() { }

        public void OnApplicationStart()
        {
            ModPrefs.SetString(Assembly.GetExecutingAssembly().GetName().Name, "Reference",
                "Default shortcut is Shift+F. Use this link for a list of all keys: https://docs.unity3d.com/ScriptReference/KeyCode.html");
            try
            {
                var altList = new[] { "alt", "rightalt", "leftalt", "altgr" };
                var ctrlList = new[] { "ctrl", "rightctrl", "leftctrl", "control", "command" };
                var shiftList = new[] { "shift", "rightshift", "leftshift" };

                // The preference is lowercased, split on '+' and deduplicated, so "Ctrl+Shift+F12"
                // becomes ctrl, shift and f12, which sets useCtrl and useShift and selects
                // KeyCode.F12.
                var keys = ModPrefs.GetString(Name, "Shortcut", "shift+f", true).ToLower().Split('+').Distinct().ToList();
                useAlt = keys.Where(o => altList.Contains(o)).Count() > 0;
                useCtrl = keys.Where(o => ctrlList.Contains(o)).Count() > 0;
                useShift = keys.Where(o => shiftList.Contains(o)).Count() > 0;
                // Only the first token that is not a modifier name is used; any further plain keys
                // are ignored.
                var keyName = keys.Where(o => !altList.Contains(o) && !ctrlList.Contains(o) && !shiftList.Contains(o)).FirstOrDefault();
                useNormalKey = !String.IsNullOrEmpty(keyName);
                if (useNormalKey)
                {
                    // Matches against enum member names, ignoring case. For "shift+foo" nothing
                    // matches, so key falls back to F but useNormalKey becomes false, leaving a
                    // Shift-only shortcut.
                    var matchingKeys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(v => v.ToString().ToLower() == keyName);
                    key = matchingKeys.Any() ? matchingKeys.First() : KeyCode.F;
                    useNormalKey = matchingKeys.Any();
                }
            }
            catch (Exception ex)
            {
                useAlt = false;
                useCtrl = false;
                useShift = true;
                key = KeyCode.F;
                Util.Log("Failed to read shortcut property from ModPrefs.ini, Shift+F will be used!", ex);
            }
        }

        public void OnFixedUpdate() { }
        public void OnLateUpdate() { }

        public void OnLevelWasInitialized(int level)
        {
            var studio = Singleton<Studio.Studio>.Instance;
            if (studio != null)
            {
                var content = studio.gameObject.transform.Find("Canvas Main Menu/01_Add/Scroll View Add Group/Viewport/Content");
                // The name check stops a second button being added when the level is initialized
                // again.
                if (content.Find("ItemManagerGUI") == null)
                {
                    var template = content.Find("Background");
                    var searchButton = GameObject.Instantiate(template.gameObject);
                    searchButton.name = "ItemManagerGUI";
                    var text = searchButton.transform.Find("Text").GetComponent<Text>();

                    text.text = "Search...";
                    text.SetLayoutDirty();
                    searchButton.transform.SetParent(template.transform.parent);

                    var button = searchButton.GetComponent<Button>();
                    // A fresh event replaces the listeners copied from the cloned button, so the
                    // clone only toggles the search window.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.onClick.AddListener(OnButtonClick);
                    // Places the new button 30 units below the button it was copied from.
                    searchButton.transform.localPosition = template.transform.localPosition - new Vector3(0f, 30f, 0f);
                    searchButton.transform.localScale = Vector3.one;
                }

                var routines = new GameObject("Routines", typeof(RoutinesComponentExtension.RoutinesComponent)).GetComponent<RoutinesComponentExtension.RoutinesComponent>();
                // Runs one frame later, once the content children exist, and removes the
                // "ItemListGUI" button; a failure is only logged.
                routines.ExecuteActionDelayed(
                    () =>
                    {
                        var button = content.Find("ItemListGUI")?.gameObject;
                        if (button != null)
                        {
                            try
                            {
                                button.GetComponent<Button>().onClick.RemoveAllListeners();
                                GameObject.DestroyImmediate(button);
                            }
                            catch (Exception ex)
                            {
                                Util.Log("Failed to remove old search button!", ex);
                            }
                        }
                    });
            }
        }

        public void OnLevelWasLoaded(int level)
        {
            // Only level 3 builds the window; the two-frame delay gives the Studio singletons time
            // to fill their tables.
            if (level != 3) return;
            studio = Singleton<Studio.Studio>.Instance;
            if (studio != null)
            {
                var routines = new GameObject("Routines", typeof(RoutinesComponentExtension.RoutinesComponent)).GetComponent<RoutinesComponentExtension.RoutinesComponent>();
                routines.ExecuteActionDelayed(() => InitNewUI(), 2);
            }
        }

        private void InitNewUI()
        {
            try
            {
                var info = Singleton<Info>.Instance;
                var dicItem = info.dicItemLoadInfo;
                var groupDic = info.dicItemGroup;
                // Collects every non-letter, non-digit character that appears in any item name, so
                // leading symbols can be ignored when sorting.
                var specialChars = dicItem.SelectMany(itm => itm.Value.name, (itm, chr) => new { itm, chr }).Where(a => !char.IsLetterOrDigit(a.chr)).Select(a => a.chr).OrderBy(ch => ch).Distinct().ToArray();
                // Placeholder spheres are dropped, and names sort with leading symbols trimmed, so
                // "[A] Box" sorts as "A] Box".
                var orderedList = dicItem.Where(itm => ItemIsNotPlaceholderSphere(itm)).OrderBy(o => o.Value.name.TrimStart(specialChars)).ToList();
                // using name sort
                List<SearchWindowListItem> items = new List<SearchWindowListItem>();
                foreach (var item in orderedList)
                {
                    var searchItem = new SearchWindowListItem()
                    {
                        id = item.Key,
                        categoryId = item.Value.group,
                        name = item.Value.name,
                        info = groupDic.TryGetValue(item.Value.group, out var value) ? value : $"unknown (category ID: {item.Value.group})"
                    };
                    items.Add(searchItem);
                }
                searchWindow = SearchWindow.GetSearchWindow(items, groupDic, SelectActionF);
                // The first child is resized: its anchors are set to 20% across and halfway down,
                // and it becomes 1.5 times as wide.
                var windowRect = searchWindow.transform.GetChild(0).GetComponent<RectTransform>();

                windowRect.anchorMin = new Vector2(0.2f, 0.5f);
                windowRect.anchorMax = new Vector2(0.2f, 0.5f);
                windowRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, windowRect.rect.width * 1.5f);

                // UI scaling
                var scale = ModPrefs.GetFloat(Name, "UIScale", 1, true);
                // A scale of 0 would make the division below invalid, so it falls back to 1.
                if (scale == 0) scale = 1;
                // Dividing the reference resolution enlarges the UI under a screen-size scaler,
                // for example a width of 1200 at scale 1.5 becomes 800.
                searchWindow.GetComponent<CanvasScaler>().referenceResolution /= scale;
            }
            catch (Exception ex)
            {
                Util.Log("Failed to get Search window!", ex);
            }
        }
        /// <summary>
        /// Callback for a chosen search entry; returns true if the item was added and false after
        /// logging any exception.
        /// </summary>
        public static bool SelectActionF(SearchWindowListItem itm)
        {
            Util.Log($"Loading item: [ID: {itm.id}]\t{itm.name}");
            try
            {
                // The flag is set before every AddItem call.
                StudioItemConversion.useDefaultColor = true;
                Singleton<Studio.Studio>.Instance.AddItem(itm.id);
                return true;
            }
            catch (Exception ex)
            {
                Util.Log($"Error loading item: [ID {itm.id}] {itm.name}", ex);
            }
            return false;
        }
        public void OnUpdate()
        {
            // With no plain key, the shortcut is modifiers only and fires on the frame a required
            // modifier goes down while the others are held. Each flag must match, so an unwanted
            // held modifier blocks it, and with no modifiers at all it never fires.
            if (!useNormalKey)
            {
                var alt = useAlt == (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
                var ctrl = useCtrl == (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
                var shift = useShift == (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                if (alt && ctrl && shift && (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt) || Input.GetKeyDown(KeyCode.LeftControl)
                    || Input.GetKeyDown(KeyCode.RightControl) || Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift)))
                    OnButtonClick();
            }
            else
            {
                // Each modifier must match its flag exactly, so with Shift+F configured,
                // Ctrl+Shift+F does not fire.
                var alt = useAlt == (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
                var ctrl = useCtrl == (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
                var shift = useShift == (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                // GetKeyDown fires only on the frame the key goes down, so holding the shortcut
                // toggles the window once.
                if (alt && ctrl && shift && Input.GetKeyDown(key))
                    OnButtonClick();
            }
        }
        private void OnButtonClick()
        {
            // Does nothing when the window failed to build, because searchWindow stays null in
            // that case.
            searchWindow?.SetActive(!searchWindow.activeSelf);
        }

        public static bool ItemIsNotPlaceholderSphere(KeyValuePair<int, Info.ItemLoadInfo> x)
        {
            // Excludes names that are exactly 13 characters long, start with "Empty" and whose
            // last eight characters parse as an int, such as "Empty00000012".
            return !(x.Value.name.Length == 13 && x.Value.name.StartsWith("Empty") && int.TryParse(x.Value.name.Substring(5), out _));
        }
    }

    /// <summary>
    /// Looks up an optional text translator by reflection and binds its static Translate method to
    /// a delegate that takes a ref string.
    /// </summary>
    public static class Translations
    {
        public delegate bool TranslationDelegate(ref string text);
        public static TranslationDelegate _translationMethod;

        public static void InitTranslation()
        {
            // Binding happens only once; after success, later calls return at once.
            if (_translationMethod != null) return;

            var unityTranslationType = Type.GetType("UnityEngine.UI.Translation.TextTranslator,UnityEngine.UI.Translation");
            if (unityTranslationType != null)
            {
                var translateMethod = unityTranslationType.GetMethod("Translate", BindingFlags.Static | BindingFlags.Public);
                if (translateMethod != null)
                {
                    // CreateDelegate throws if the found method's signature does not fit
                    // TranslationDelegate.
                    _translationMethod = (TranslationDelegate)Delegate.CreateDelegate(typeof(TranslationDelegate), translateMethod);
                }
            }
        }

        /// <summary>
        /// Translates the text in place when a translator is bound; otherwise it logs and leaves
        /// the text unchanged, trying the lookup again on each call.
        /// </summary>
        public static void Translate(ref string txt)
        {
            if (_translationMethod == null)
                InitTranslation();

            if (_translationMethod == null)
                UtilStuff.Util.Log(":(");

            _translationMethod?.Invoke(ref txt);
        }
    }

    internal static class RoutinesComponentExtension
    {
        // Delayed execution of actions
        public static Coroutine ExecuteActionDelayed(this MonoBehaviour self, Action action, int frameCount = 1)
        {
            // The coroutine runs on self, so it stops if that component's GameObject is destroyed.
            return self.StartCoroutine(ExecuteDelayed_Routine(action, frameCount));
        }
        /// <summary>
        /// Yields once per frame, frameCount times, then runs the action. With frameCount of 0 or
        /// less the loop is skipped and the action runs straight away inside StartCoroutine.
        /// </summary>
        private static IEnumerator ExecuteDelayed_Routine(Action action, int frameCount = 1)
        {
            for (var i = 0; i < frameCount; i++)
                yield return null;
            action.Invoke();
        }

        // For coroutines

        public class RoutinesComponent : MonoBehaviour { }
    }
}
