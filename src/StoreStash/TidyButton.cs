/*
 * Update decides whether the chest window should show a tidy button for the open chest, builds it
 * on first need by cloning the window's stack-all button, places it beside that button below any
 * other named buttons showing there, and rewrites its tooltip text only when marked stale. The
 * button and tooltip live in static fields shared by Update, Create, Hide and Remove. Remove
 * destroys the object and clears the fields, so the next Update builds a new one. A click runs the
 * tidy on whichever chest is open at that moment.
 */
using System.Linq;
using DrareVex.Chests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash
{
    // The chest window's own tidy button.
    //
    // It clones the "stack all" button and stands beside it. It hides with the window, and with the chest.
    internal static class TidyButton
    {
        private const string ObjectName = "StoreStash_TidyButton";
        private static Button button;
        private static UITooltip tooltip;
        /// <summary>
        /// Starts true so a freshly made button gets its text. TipChanged sets it again so the next
        /// Update rewrites the text.
        /// </summary>
        private static bool tipStale = true;
        /// <summary>
        /// Remove never resets this, so the missing-tooltip note is logged at most once however
        /// often the button is rebuilt.
        /// </summary>
        private static bool toldNoTooltip;
        private const string PadlockName = "ReserveStock_Button";
        private const string SetupName = "StoreStash_SetupButton";

        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Container chest = OverflowSettings.Active && OverflowSettings.ShowButton.Value &&
                              gui != null && InventoryGui.IsVisible()
                ? GameHooks.OpenChest(gui)
                : null;
            // Hide only deactivates the button and keeps the object for reuse.
            if (chest == null || !Shows(chest) || !ChestAccess.MayTouch(chest)) { Hide(); return; }

            if (button == null)
            {
                Create(gui);
                // Create can leave button null when there is no stack button, parent or Button
                // component. Update then retries on its next call.
                if (button == null) { return; }
            }

            RectTransform stack = (RectTransform)gui.m_stackAllButton.transform;
            // Each sibling button found showing adds one step down. For example, with the padlock
            // and setup buttons up, above is 2 and the button sits 80 units lower.
            int above = Showing(stack, PadlockName) + Showing(stack, "StoreStash_PersonalChestButton") +
                        Showing(stack, TidyButton.SetupName);
            Place((RectTransform)button.transform, stack, above, OverflowSettings.ButtonOffset.Value);
            if (!button.gameObject.activeSelf) { button.gameObject.SetActive(true); }

            // With no tooltip found, tipStale simply stays true and nothing is set.
            if (tipStale && tooltip != null)
            {
                tipStale = false;
                tooltip.Set("Tidy chests set up alike", Tip(Settings.KeyText(OverflowSettings.Key.Value),
                                                            OverflowSettings.Covers.Value));
            }
        }

        /// <summary>
        /// With covers set to every group in range and key text "F", this yields the first sentence
        /// ending "so each kind sits in as few of them as possible (F).".
        /// </summary>
        internal static string Tip(string key, TidyCovers covers) =>
            (covers == TidyCovers.EveryGroupInRange
                 ? "Moves things between the chests set up alike nearby, every group of them,"
                 : "Moves things between the chests set up like this one,") +
            " so each kind sits in as few of them as possible (" + key + ").";

        /// <summary>
        /// Unless the setting covers every group in range, the chest must also have an alike key,
        /// so a lone unmatched chest shows no button.
        /// </summary>
        internal static bool Shows(Container chest) =>
            Setups.Settable(chest) &&
            (OverflowSettings.Covers.Value == TidyCovers.EveryGroupInRange || Tidy.AlikeKey(chest) != null);

        internal static void TipChanged() { tipStale = true; }

        internal static void Remove()
        {
            // Destroy only takes effect later, but the fields are cleared now so the next Update
            // creates a fresh clone.
            if (button != null) { UnityEngine.Object.Destroy(button.gameObject); }
            button = null;
            tooltip = null;
            tipStale = true;
        }

        private static void Hide()
        {
            if (button != null && button.gameObject.activeSelf) { button.gameObject.SetActive(false); }
        }

        // 1 when the named button is up and showing, else 0.
        private static int Showing(RectTransform stack, string name)
        {
            // Find only searches direct children of the stack button's parent. activeInHierarchy
            // means a button under an inactive parent counts as not showing.
            Transform other = stack.parent != null ? stack.parent.Find(name) : null;
            return other != null && other.gameObject.activeInHierarchy ? 1 : 0;
        }

        private static void Create(InventoryGui gui)
        {
            Button source = gui.m_stackAllButton;
            if (source == null || source.transform.parent == null) { return; }

            // The clone shares the stack button's parent, so Place can copy that button's anchors
            // and position values directly.
            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            go.name = ObjectName;

            // The clone's gamepad hints and texts are not wanted.
            foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null) { UnityEngine.Object.Destroy(pad.m_hint); }
                // DestroyImmediate removes each pad at once, before the clone is ever activated.
                UnityEngine.Object.DestroyImmediate(pad);
            }
            foreach (TMP_Text text in go.GetComponentsInChildren<TMP_Text>(true))
            {
                text.gameObject.SetActive(false);
            }

            Button b = go.GetComponent<Button>();
            if (b == null) { UnityEngine.Object.Destroy(go); return; }

            // A new event drops the click listeners copied from the stack-all button, so clicking
            // does not also stack items.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(Clicked);
            b.interactable = true;
            Navigation nav = b.navigation;
            // No navigation keeps gamepad selection from moving onto this button.
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            // The clone stays hidden until Update has placed it.
            go.SetActive(false);

            // The clone's picture is the game's icon; draw our own over it instead.
            GameObject arrows = new GameObject("StoreStash_TidyArrows",
                                               typeof(RectTransform), typeof(Image));
            RectTransform icon = (RectTransform)arrows.transform;
            icon.SetParent(go.transform, false);
            icon.pivot = new Vector2(0.5f, 0.5f);
            icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
            icon.sizeDelta = new Vector2(26f, 26f);
            icon.anchoredPosition = Vector2.zero;
            Image picture = arrows.GetComponent<Image>();
            picture.sprite = TidyIcon.Sprite;
            picture.raycastTarget = false;
            picture.preserveAspect = true;
            picture.color = new Color(0.82f, 0.8f, 0.76f, 1f);

            // The tooltip prefab is borrowed from the repair or craft button, else from any tooltip in
            // the window that has one. Should none be found, the button goes without a tooltip.
            UITooltip initPrefab = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton) ??
                gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(each => each.m_tooltipPrefab != null);
            UITooltip tip = null;
            if (initPrefab != null)
            {
                tip = go.GetComponent<UITooltip>();
                if (tip == null) { tip = go.AddComponent<UITooltip>(); }
                // Only the prefab is borrowed here. The text is set later in Update through
                // tipStale.
                tip.m_tooltipPrefab = initPrefab.m_tooltipPrefab;
            }
            else if (!toldNoTooltip)
            {
                toldNoTooltip = true;
                Module.Log.LogInfo("The chest window's tidy button has no tooltip: no tooltip of the " +
                                   "game's was found in the window.");
            }

            button = b;
            tooltip = tip;
            tipStale = true;
        }

        private static UITooltip TooltipOf(Button of)
        {
            UITooltip tip = of != null ? of.GetComponent<UITooltip>() : null;
            // A tooltip without a prefab counts as none, so the ?? chain moves on to the next
            // source.
            return tip != null && tip.m_tooltipPrefab != null ? tip : null;
        }

        internal static void Place(RectTransform rect, RectTransform stack, int above, Vector2 offset)
        {
            rect.anchorMin = stack.anchorMin;
            rect.anchorMax = stack.anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(36f, 36f);
            // Example: stack at (100, 50) with size (40, 30), pivot (0.5, 0.5) and above 1 gives x
            // = 100 + 20 + 4 + 18 = 142 and y = 50 + 0 - 40 = 10, before the offset is added. The
            // 18 is half the 36 width, so the button's left edge sits 4 units past the stack
            // button's right edge.
            rect.anchoredPosition = Spot(stack.anchoredPosition, stack.rect.size, stack.pivot, above) + offset;
        }

        // Beside the stack button's middle, just outside its right edge, one step down for each button
        // already showing above it.
        internal static Vector2 Spot(Vector2 stackPosition, Vector2 stackSize, Vector2 stackPivot, int above) =>
            new Vector2(stackPosition.x + stackSize.x * (1f - stackPivot.x) + 4f + 18f,
                        stackPosition.y + stackSize.y * (.5f - stackPivot.y) -
                            Mathf.Max(0, above) * 40f);

        private static void Clicked()
        {
            Module.Guard("tidying chests set up alike from the chest window", () =>
            {
                // Active is checked again at click time, and the chest is looked up afresh rather
                // than taken from the last Update.
                if (OverflowSettings.Active) { Tidy.ButtonClicked(GameHooks.OpenChest(InventoryGui.instance)); }
            });
        }
    }
}
