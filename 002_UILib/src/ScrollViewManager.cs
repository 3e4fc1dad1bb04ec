using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UI_Lib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Virtualized list: only enough buttons to fill the viewport exist, and their texts are rewritten
/// as the content scrolls.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ScrollViewManager : MonoBehaviour
{
    // References (Transforms)
    [Header("References (Transforms)")]
    public RectTransform ListItem; // List item template
    /// <summary>
    /// Shifted each frame so the few pooled buttons stay in view while ContentRT carries the full
    /// list height.
    /// </summary>
    public RectTransform VisibleContentRT; // Container that holds visible items
    public RectTransform ViewportRT;
    public RectTransform ContentRT; // Container that holds all list items (accounting for scrolled items)
    public Text ResultsText;
    public Scrollbar Scrollbar;

    // Info (Texts)
    [Header("Info (Texts)")]
    public Text IdText;
    public Text CategoryText;

    [Header("Error message panel")]
    [SerializeField] private GameObject ErrorMessagePanel;

    // Category Filters
    [Header("Category Filters")]
    [SerializeField] private Transform Categories_ContentTransform;
    [SerializeField] private Toggle ToggleTemplate;
    [SerializeField] private Text TextFilter;

    // Variables
    private bool designTimeButton_Removed = false;
    private float itemHeight = 0;
    private List<SearchWindowListItem> items = new List<SearchWindowListItem>();
    private readonly List<SearchWindowListItem> allItems = new List<SearchWindowListItem>();
    private readonly List<Button> buttons = new List<Button>();
    private readonly List<Text> buttonTexts = new List<Text>();
    /// <summary>
    /// Returns false when selection fails, which shows the error panel; null means clicks do
    /// nothing.
    /// </summary>
    private Func<SearchWindowListItem, bool> PerformSelectActionF = null;
    private readonly Dictionary<int, string>  CategoryDict = new Dictionary<int, string>();
    /// <summary>
    /// Maps each generated toggle to its category id; PopulateItems looks up every child toggle
    /// here, so untracked toggles would throw.
    /// </summary>
    private readonly Dictionary<Toggle, int> CategorySelections = new Dictionary<Toggle, int>();
    private GameObject btnObjResource = null;
    /// <summary>
    /// Pooled button index under the pointer, or -1 when none, so UpdateDescription can refresh or
    /// clear details.
    /// </summary>
    private int highlightedButtonIndex = -1;

    /// <summary>
    /// Stays true unless SetupList runs first, in which case Start builds sample data instead.
    /// </summary>
    private bool testing = true;

    /// <summary>
    /// Must be called before Start, because Start builds toggles from CategoryDict and the first
    /// population reads allItems.
    /// </summary>
    public void SetupList(GameObject buttonResource, List<SearchWindowListItem> itemList = null, Dictionary<int, string> groupDictionary = null, Func<SearchWindowListItem, bool> selectActionF = null) {
        testing = false;

        btnObjResource = buttonResource;
        PerformSelectActionF = selectActionF;

        CategoryDict.Clear();
        if (groupDictionary != null) {
            // Add throws on a duplicate key, but copying from a dictionary cannot yield
            // duplicates.
            foreach (KeyValuePair<int, string> kvp in groupDictionary) CategoryDict.Add(kvp.Key, kvp.Value);
        }

        allItems.Clear();
        if (itemList != null) allItems.AddRange(itemList);
    }

    // Use this for initialization
    void Start() {
        // Calculate item height
        itemHeight = ListItem.GetComponent<LayoutElement>().minHeight;

        // Adjust height of window (fixes an issue where using the unity default 800 height makes the list cut off)
        RectTransform rt = gameObject.transform.parent.GetComponent<RectTransform>();
        // Grows the parent by 40%, e.g. 800 becomes 1120; this runs again on every Start.
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.height * 1.4f);

        if (testing) {
            try {
                btnObjResource = ListItem.gameObject;

                // Simulate set of all items to display
                if (allItems.Count < 1) {
                    allItems.Clear();
                    for (int i = 0; i < 100; i++) {
                        // Random.Range with ints excludes the max, so this gives 65 to 90, one of
                        // 26 categories.
                        int LetterNum = 65 + UnityEngine.Random.Range(0, 25 + 1);
                        SearchWindowListItem itm = new SearchWindowListItem() {
                            id = i, // id for getting list item data
                            categoryId = LetterNum, // Category = Character (for testing)
                            name = "Item " + i.ToString(),
                            info = ((char)(LetterNum)).ToString()
                        };

                        allItems.Add(itm);
                    }
                }

                // Adds 27 keys (65 to 91), one more than the sample items use, so one toggle never
                // matches anything.
                for (int i = 0; i < 26 + 1; i++) {
                    int LetterNum = i + 65;
                    CategoryDict.Add(LetterNum, ((char)(LetterNum)).ToString());
                }
            }
            catch (Exception e) {
                Debug.Log("failed to get button reference!\r\n" + e.Message);
            }
        }

        // Delete all pre-existing toggles in the toggle category
        foreach (Toggle toggle in Categories_ContentTransform.gameObject.GetComponentsInChildren<Toggle>()) {
            // Somewhat hacky fix for when undeleted placholder list items clamp are interactible and mess up index clicking...
            // When undeleted placeholder buttons do get leftover/deleted, they had idnex 0, which then triggers loading the first item in the list when opening the item selection window.
            try {
                // Listeners are cleared before destruction so a stale toggle cannot fire a click
                // during the same frame.
                toggle.gameObject.GetComponent<EventTrigger>()?.triggers?.ForEach(entry => entry.callback.RemoveAllListeners());
                DestroyImmediate(toggle.gameObject);
            }
            catch {
                Debug.Log("No default toggles to delete.");
            }
        }

        CategorySelections.Clear();
        foreach (KeyValuePair<int, string> cat in CategoryDict) {
            // Populate category filters from category dictionary
            Toggle toggle = Instantiate(ToggleTemplate);
            toggle.transform.SetParent(Categories_ContentTransform, false);
            toggle.isOn = true; // Everything is on by default
            toggle.GetComponentInChildren<Text>().text = cat.Value;

            // The entry must exist before any click callback runs, since PopulateItems indexes
            // this dictionary for each toggle.
            CategorySelections.Add(toggle, cat.Key); // DONT FURGING CHANGE THE ORDER OF THIS OR ELSE THE EVENTID CALLBACK MAY BREAK (ie clicking category filters doesn't update the items anymore....)

            // Add middle click callback
            EventTrigger eventTrigger = toggle.GetComponent<EventTrigger>();
            if (eventTrigger == null) eventTrigger = toggle.gameObject.AddComponent<EventTrigger>();

            EventTrigger.Entry entry = new EventTrigger.Entry() {
                eventID = EventTriggerType.PointerClick
            };
            entry.callback.AddListener((data) => {
                // Assumes the toggle template carries IgnoreScrollEvents; without it this line
                // throws on click.
                IgnoreScrollEvents ignoreScroll = toggle.gameObject.GetComponent<IgnoreScrollEvents>();

                if (!ignoreScroll.IsDragging) {
                    switch ((data as PointerEventData).button) {
                        case PointerEventData.InputButton.Right:
                            foreach (Toggle t in Categories_ContentTransform.GetComponentsInChildren<Toggle>()) {
                                // Single right click to only select a specific category
                                t.isOn = (t == toggle);
                            }
                            break;
                        case PointerEventData.InputButton.Middle:
                            Toggle[] toggles = Categories_ContentTransform.GetComponentsInChildren<Toggle>();
                            // Turns all on only when none are on; otherwise turns all off.
                            bool val = toggles.Where(t => t.isOn).Count() == 0;

                            foreach (Toggle t in toggles) {
                                // Middle click to select or deselect all
                                t.isOn = val;
                            }
                            break;
                    }

                    PopulateItems(TextFilter.text);
                }
                else {
                    // F free-floating window... why tf would you drag a checkbox.
                    // But, just in case...
                    toggle.isOn = !toggle.isOn;

                    // Handles the case were you drag the toggle checkbox somewhere else, which would bring the window focus away from the ScrollWindow and break it.
                    StartCoroutine(ignoreScroll.DelayedEndDrag());
                }
            });
            eventTrigger.triggers.Add(entry);
        }

        StartCoroutine(PopulateItemsRoutine());
    }

    // Update is called once per frame
    void Update() {
        // Float workaround for rounding errors
        float contentLocalPos = ContentRT.localPosition.y;
        // Returns early when the visible content already matches the snapped scroll offset, or
        // when every item fits in the viewport.
        if (contentLocalPos - contentLocalPos % itemHeight == -VisibleContentRT.localPosition.y || items.Count + 1 < ViewportRT.rect.height / itemHeight) // do nothing if no change
            return;

        // Move visible content to simulate having all items
        float bottomY = ContentRT.rect.height - (buttons.Count - 1) * itemHeight;

        if (contentLocalPos <= 0.001f) // Scrolled to top
        {
            contentLocalPos = 0;
        }
        else if (contentLocalPos >= bottomY - 0.001f) // Scrolled to bottom
        {
            contentLocalPos = -bottomY;
        }
        else {
            // Keeps the visible block aligned to item boundaries, e.g. scrolled 130 with height 50
            // gives 30 - 130 = -100, two rows.
            contentLocalPos = (contentLocalPos % itemHeight) - ContentRT.localPosition.y;
        }

        VisibleContentRT.localPosition = new Vector3(VisibleContentRT.localPosition.x, contentLocalPos, VisibleContentRT.localPosition.z);

        // Update buttons with list item text
        if (buttons.Count > 0) // update only if at least one item
        {
            UpdateButtonsTexts();
        }
    }

    // Iterate through all buttons and set their item information
    private void UpdateButtonsTexts() {
        // Item index shown by the first button, e.g. y = -100 with height 50 gives 2.
        int firstIndex = -(int)(VisibleContentRT.localPosition.y / itemHeight);

        // Stops at the list end so the last buttons are not indexed past items.
        for (int i = 0, count = Math.Min(buttonTexts.Count, items.Count - firstIndex); i < count; i++) {
            buttonTexts[i].text = items[firstIndex + i].name;
        }
    }

    IEnumerator PopulateItemsRoutine(string filter = "") {
        // Delay by one frame so data is ready. Else the 'items' variable may be empty and this would break.
        yield return new WaitForEndOfFrame();
        PopulateItems(filter);
    }

    // Initialize all the buttons and their item data
    private void PopulateItems(string filter = "") {
        // Get all the selected categories
        List<int> selectedCategories = Categories_ContentTransform.GetComponentsInChildren<Toggle>().Where(tog => tog.isOn).Select(t => CategorySelections[t]).ToList();

        // Apply search and categories filter to all items
        string[] searchTerms = filter.ToLower().Split(new [] {' '}, StringSplitOptions.RemoveEmptyEntries);
        // Every space-separated term must appear in the name, ignoring case, accents, kana type
        // and width; the category must also be selected.
        if (!string.IsNullOrEmpty(filter)) items = allItems.Where(itm => searchTerms.All(searchItm => compareInfo.IndexOf(itm.name, searchItm, options) > -1) && selectedCategories.IndexOf(itm.categoryId) > -1).ToList();
        else items = allItems.Where(itm => selectedCategories.IndexOf(itm.categoryId) > -1).ToList();

        // Update results
        ResultsText.text = $"  Results: {items.Count.ToString()}";

        // initialize/update if buttonHeight was changed in button resource
        itemHeight = ListItem.GetComponent<LayoutElement>().preferredHeight;
        // Each wheel step scrolls exactly one row.
        GetComponent<ScrollRect>().scrollSensitivity = itemHeight;

        // Remove all design time buttons if present
        if (!designTimeButton_Removed) {
            foreach (Button button in VisibleContentRT.GetComponentsInChildren<Button>()) {
                // Somewhat hacky fix for when undeleted placholder list items clamp are interactible and mess up index clicking...
                // When undeleted placeholder buttons do get leftover/deleted, they had idnex 0, which then triggers loading the first item in the list when opening the item selection window.
                try {
                    Destroy(button.gameObject);
                }
                catch {
                    Debug.Log("No default buttons to delete.");
                }
            }
        }

        // One extra button covers a partially shown row, e.g. viewport 300, height 50 gives 7
        // buttons, capped at the item count.
        int buttonCount = Math.Min((int)Math.Ceiling(ViewportRT.rect.height / itemHeight) + 1, items.Count);

        // Add enough buttons to fill up window
        for (int i = buttons.Count; i < buttonCount; i++) {
            RectTransform listItem = Instantiate(ListItem);
            listItem.transform.SetParent(VisibleContentRT.gameObject.transform, false);

            Button b = listItem.GetComponent<Button>();

            // Add onClick event
            int index = i; // dont want closure of i
            // Captures a copy, so every button gets its own index rather than the final loop
            // value.
            b.onClick.AddListener(() => ListItemButtonClick(index));

            // Add pointer events
            PointerEventsController pointerController = b.gameObject.GetComponent<PointerEventsController>();
            if (pointerController == null) pointerController = b.gameObject.AddComponent<PointerEventsController>();

            pointerController.onPointerEnter.AddListener(() => ShowDetails(index));
            pointerController.onPointerExit.AddListener(() => HideDetails());

            buttons.Add(b);

            // Update text
            Text t = b.GetComponentInChildren<Text>();
            t.text = items[i].name;
            buttonTexts.Add(t);
        }

        // Walks backwards so removal by index does not shift the unvisited entries.
        for (int i = buttons.Count - 1; i >= buttonCount; i--) {
            buttons[i].onClick.RemoveAllListeners();

            PointerEventsController pointerController = buttons[i].GetComponent<PointerEventsController>();
            pointerController?.onPointerEnter.RemoveAllListeners();
            pointerController?.onPointerExit.RemoveAllListeners();

            Destroy(buttons[i].gameObject);
            buttons.Remove(buttons[i]);
            buttonTexts.Remove(buttonTexts[i]);
        }

        // Resize content
        ContentRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, items.Count * itemHeight);

        // Put visible content in view
        VisibleContentRT.localPosition = new Vector3(VisibleContentRT.localPosition.x, 0, VisibleContentRT.localPosition.z);

        // Update buttons
        UpdateButtonsTexts();

        // Force scroll to top
        Scrollbar.value = 1;

        // (placeholder items set in the desing time are removed once)
        designTimeButton_Removed = true;
    }

    private void ListItemButtonClick(int buttonIndex) {
        // A button index is relative to the first visible item, so the offset converts it to an
        // item index.
        int firstIndex = -(int)(VisibleContentRT.localPosition.y / itemHeight);

        try {
            // Only an explicit false shows the error panel; a null action yields null, which is
            // not false.
            if (PerformSelectActionF?.Invoke(items[buttonIndex + firstIndex]) == false) ErrorMessagePanel?.SetActive(true);
        }
        catch (System.Exception e) {
            Debug.Log($"Error when selecting item:\r\n{e.Message}");
            ErrorMessagePanel?.SetActive(true);
        }
    }

    public void ShowDetails(int buttonIndex) {
        // Uses the same offset as clicks so hover details match the item under the pointer.
        int firstIndex = -(int)(VisibleContentRT.localPosition.y / itemHeight);
        SearchWindowListItem itm = items[buttonIndex + firstIndex];

        string currentId = itm.id.ToString();
        string currentCategory = itm.GetCategory(CategoryDict);

        if (IdText != null && IdText.text != currentId) IdText.text = itm.id.ToString();
        if (CategoryText != null && CategoryText.text != currentCategory) CategoryText.text = itm.GetCategory(CategoryDict);

        highlightedButtonIndex = buttonIndex;
    }

    public void HideDetails() {
        if (!string.IsNullOrEmpty(IdText.text)) IdText.text = "";
        if (!string.IsNullOrEmpty(CategoryText.text)) CategoryText.text = "";

        highlightedButtonIndex = -1;
    }

    public void UpdateDescription() {
        if (highlightedButtonIndex == -1) HideDetails();
        else ShowDetails(highlightedButtonIndex);
    }

    public void DebugTest(bool val) { Debug.Log("Test:\t\t" + val.ToString()); }

    public void UpdateFilter(string filter) {
        PopulateItems(filter);
    }

    public void CloseWindow() {
        // The window root is two levels up; this flips its active state rather than always closing
        // it.
        GameObject objToClose = gameObject.transform.parent.parent.gameObject;
        objToClose?.SetActive(!objToClose.activeSelf);
    }

    public void ToggleItemVisibility(GameObject itm) {
        itm?.SetActive(!itm.activeSelf);

        // Hack fix for content of Category_Content not updating correctly unless exact sequence is followed:
        // Toggle category_area toggle off, select an item in item iser, close and re-open item list, activate category area again.
        if (itm.activeSelf) {
            // A forced layout rebuild makes the category list lay out when the panel reappears.
            ScrollRect scrollRect = Categories_ContentTransform.parent.parent.GetComponent<ScrollRect>();
            RectTransform rt = scrollRect.gameObject.GetComponent<RectTransform>();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }
    }

    public void ToggleAllCategories() {
        Toggle[] toggles = Categories_ContentTransform.GetComponentsInChildren<Toggle>();
        // Turns all on only when none are on; otherwise turns all off.
        bool val = toggles.Where(t => t.isOn).Count() == 0;

        foreach (Toggle t in toggles) {
            t.isOn = val;
        }

        PopulateItems(TextFilter.text);
    }

    // Culture-insensitive comparison settings for the search filter
    private static readonly CompareInfo compareInfo = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>
    /// Matching ignores case, diacritics, kana type and character width.
    /// </summary>
    private static CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
}
