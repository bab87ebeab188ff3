using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

#nullable disable

namespace PortionControl
{
    /// <summary>
    /// The chest window's extra buttons, made lazily off the game's own and kept in statics, so
    /// only one window's worth lives at a time.
    /// </summary>
    internal static class ChestButtons
    {
        private const float MinusWidth = 40f;   // the -1 button's width: its height is that of "Take all"
        private const float MaxSide = 36f;      // the Max weight button: a square, so the carrying picture isn't distorted
        private const float Gap = 4f;
        private const int StateEvery = 6;       // frames between two recounts of the chest window's two buttons

        private static InventoryGui builtFor;
        private static Button minusOne;
        private static Button maxWeight;
        private static UITooltip minusTip;        // the game's own tooltip, copied onto the buttons
        private static UITooltip maxTip;
        private static string minusTipText;       // what either tooltip said last, redone only when a setting changes it
        private static string maxTipText;
        private static bool toldNoTooltip;        // one line of the log the first time no tooltip of the game's was found
        private static Container stateChest;      // the chest the last count looked at
        private static bool minusUsable;          // whether there was anything for the -1, at the last count
        private static bool maxUsable;            // whether there was anything for the Max weight, at the last count
        private static LeaveOneOf? minusTipFor;   // the setting the -1 tooltip's words were last made for
        private static string minusTipWords;
        private static MaxWeightClick? maxTipLeft;
        private static MaxWeightClick? maxTipRight;
        private static bool? maxTipGrave;
        private static string maxTipWords;
        /// <summary>
        /// Starts far in the past so the first shown frame always counts the chest straight away.
        /// </summary>
        private static int stateFrame = -100;
        /// <summary>
        /// The colour each graphic had before it was first greyed out, so a usable button gets
        /// exactly that colour back; cleared with the buttons.
        /// </summary>
        private static readonly Dictionary<Graphic, Color> ownColours = new Dictionary<Graphic, Color>();

        internal static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Container chest = Module.IsOn && gui != null && InventoryGui.IsVisible()
                                  ? GameHooks.CurrentContainer(gui) : null;
            bool shown = chest != null && GameHooks.CanUseChest && gui.m_container != null
                         && gui.m_container.gameObject.activeInHierarchy && chest.IsOwner();
            bool minusApplies = shown && Settings.ChestAllButOne.Value && gui.m_takeAllButton != null
                                && chest.GetComponent<TombStone>() == null;  // a grave takes everything: there's nothing to leave
            bool maxApplies = shown && Settings.ChestMaxWeight.Value && gui.m_stackAllButton != null
                              && gui.m_containerWeight != null;              // the game's own carrying bar is where it sits
            // nothing to show: the buttons are hidden rather than left where they were
            if (!minusApplies && !maxApplies) { Hide(); return; }

            // A new inventory window means the old buttons are parented to a gone window, so
            // everything is dropped and made again for this one.
            if (builtFor != gui) { Remove(); builtFor = gui; }
            if (minusApplies && minusOne == null) minusOne = MakeMinusOne(gui);
            if (maxApplies && maxWeight == null) maxWeight = MakeMaxWeight(gui);

            // Counting is throttled to every sixth frame, but a different chest is counted at once
            // so its buttons never show the last chest's state.
            if (Time.frameCount - stateFrame >= StateEvery || chest != stateChest)
            {
                stateFrame = Time.frameCount;
                stateChest = chest;
                WorkOutStates(chest);
            }

            // Touchable is asked every frame, unlike the counts, so greying follows it without the
            // six-frame delay.
            bool touchable = GameHooks.ChestTouchable(gui);
            Show(minusOne, minusApplies, minusUsable && touchable);
            Show(maxWeight, maxApplies, maxUsable && touchable);
            if (minusApplies && minusOne != null) { PlaceMinusOne(gui); Tip(minusTip, ref minusTipText, MinusTipWords()); }
            // A grave changes the Max weight tooltip's words, so that is passed in rather than
            // read from the settings.
            if (maxApplies && maxWeight != null) { PlaceMaxWeight(gui); Tip(maxTip, ref maxTipText, MaxTipWords(chest.GetComponent<TombStone>() != null)); }
        }

        // what the tooltip of the "take all but one" button says: made again only when the setting changes
        private static string MinusTipWords()
        {
            LeaveOneOf leave = Settings.ChestLeaveOneOf.Value;
            // Comparing against a nullable means the first call, with nothing remembered yet,
            // always makes the words.
            if (minusTipFor != leave)
            {
                minusTipFor = leave;
                minusTipWords = "Take all but one of each kind" + (Settings.ChestLeaveOneOf.Value == LeaveOneOf.StackableKindsOnly
                                    ? " that stacks" : string.Empty) + ": the one left stays in that kind's first stack.";
            }
            return minusTipWords;
        }

        // what the tooltip of the Max weight button says: taking all it can, or leaving one of each kind behind, whichever a click makes it do
        private static string MaxTipWords(bool grave)
        {
            MaxWeightClick left = Settings.ChestMaxWeightLeftClick.Value;
            MaxWeightClick right = Settings.ChestMaxWeightRightClick.Value;
            // Any of the two click settings or the grave flag changing remakes the words;
            // otherwise the cached string is handed back.
            if (maxTipLeft != left || maxTipRight != right || maxTipGrave != grave)
            {
                maxTipLeft = left;
                maxTipRight = right;
                maxTipGrave = grave;
                maxTipWords = grave ? "Max weight: take as much as you can carry without being encumbered."
                                      + " In a grave, either click takes all it can."
                    : "Max weight: take as much as you can carry without being encumbered."
                      + " Left click: " + Describe(Settings.ChestMaxWeightLeftClick.Value)
                      + ". Right click: " + Describe(Settings.ChestMaxWeightRightClick.Value) + ".";
            }
            return maxTipWords;
        }

        private static string Describe(MaxWeightClick click)
        {
            return click == MaxWeightClick.LeaveOneOfEachKind ? "leaves one of each kind" : "all it can";
        }

        // whether the taking leaves one of each kind behind: in a grave, or with the setting turned off, it doesn't
        private static bool LeavesOne(MaxWeightClick click, Container chest)
        {
            // A grave never leaves one behind, whatever the click's setting says.
            return click == MaxWeightClick.LeaveOneOfEachKind && chest.GetComponent<TombStone>() == null;
        }

        // the buttons belong to the inventory window, not to this module's gameobject
        internal static void Remove()
        {
            if (minusOne != null) Object.Destroy(minusOne.gameObject);
            if (maxWeight != null) Object.Destroy(maxWeight.gameObject);
            minusOne = null;
            maxWeight = null;
            minusTip = null;
            maxTip = null;
            minusTipText = null;
            maxTipText = null;
            builtFor = null;
            stateChest = null;
            // The remembered colours belong to graphics just destroyed, so they go too; a stale
            // entry would hand an old colour to nothing.
            ownColours.Clear();
        }

        private static void Hide()
        {
            Show(minusOne, false, false);
            Show(maxWeight, false, false);
            // the next shown frame counts again, whatever the state was left from
            stateChest = null;
        }

        // shown or hidden; and greyed out when there is nothing touchable for it to do
        private static void Show(Button button, bool show, bool usable)
        {
            if (button == null) return;
            if (button.gameObject.activeSelf != show) button.gameObject.SetActive(show);
            // Hidden buttons keep their last greying; the colours are only touched when usability
            // actually flips.
            if (!show || button.interactable == usable) return;

            button.interactable = usable;
            // every graphic on the button is greyed out too, and given its own colour back once it is usable again
            foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>(true))
            {
                // The button's own target graphic is left to the Button's colour transition.
                if (graphic.gameObject == button.gameObject) continue;

                if (!ownColours.TryGetValue(graphic, out Color colour)) { colour = graphic.color; ownColours[graphic] = colour; }
                // Greyed is 60% of each colour channel and half the alpha, e.g. white at full
                // alpha becomes (0.6, 0.6, 0.6, 0.5).
                graphic.color = usable ? colour : new Color(colour.r * 0.6f, colour.g * 0.6f, colour.b * 0.6f, colour.a * 0.5f);
            }
        }

        // the game's own tooltip: redone only when what it says changes
        private static void Tip(UITooltip tip, ref string shown, string text)
        {
            // Comparing against the last text keeps Set from being called every frame.
            if (tip == null || shown == text) return;
            shown = text;
            tip.Set("Portion Control", text);
        }

        // whether something would move if a button were pressed, worked out ahead of any press
        private static void WorkOutStates(Container chest)
        {
            minusUsable = false;
            maxUsable = false;
            Player player = Player.m_localPlayer;
            Inventory theirs = chest != null ? chest.GetInventory() : null;
            if (player == null || theirs == null) return;

            Inventory mine = player.GetInventory();
            Dictionary<ItemDrop.ItemData, int> left = Mover.OneOfEachKind(theirs,
                Settings.ChestLeaveOneOf.Value == LeaveOneOf.StackableKindsOnly);
            // If either click takes all it can, the Max weight button counts as usable whenever
            // anything at all is in the chest.
            bool takesAll = !LeavesOne(Settings.ChestMaxWeightLeftClick.Value, chest)
                            || !LeavesOne(Settings.ChestMaxWeightRightClick.Value, chest);
            float limit = player.GetMaxCarryWeight();
            float leaveFree = Settings.LeaveFree.Value;
            float current = mine.GetTotalWeight();
            foreach (ItemDrop.ItemData item in theirs.GetAllItems())
            {
                left.TryGetValue(item, out int keep);
                if (item.m_stack - keep > 0) minusUsable = true;

                // what a click could take of this: it needs room in the inventory, and weight to spare
                int wanted = takesAll ? item.m_stack : item.m_stack - keep;
                // One unit that fits by weight and by room is enough to call the button usable;
                // the rest of the chest isn't weighed once that is known.
                if (!maxUsable && wanted > 0 && HasRoom(mine, item)
                    && Weights.MostSpread(mine.GetAllItems(), current, item, 1, limit, leaveFree) >= 1) maxUsable = true;

                if (minusUsable && maxUsable) return;  // nothing more to find out
            }
        }

        // whether the inventory has anywhere at all for this item: a stack of its kind with room, or a free cell
        private static bool HasRoom(Inventory mine, ItemDrop.ItemData item)
        {
            foreach (ItemDrop.ItemData inventoryItem in mine.GetAllItems())
            {
                if (inventoryItem.m_stack < inventoryItem.m_shared.m_maxStackSize && inventoryItem.IsSameType(item)) return true;
            }
            // A negative x from EmptyCell means no free cell.
            return GameHooks.EmptyCell(mine, item).x >= 0;
        }

        private static void TakeAllButOne()
        {
            if (!Ready(out InventoryGui gui, out Container chest, out Player player)) return;

            // Whatever is on the cursor is cleared first, so the game's drag state doesn't hold an
            // item being moved.
            GameHooks.ClearCursor(gui);
            Inventory theirs = chest.GetInventory();
            Dictionary<ItemDrop.ItemData, int> left = Mover.OneOfEachKind(theirs,
                Settings.ChestLeaveOneOf.Value == LeaveOneOf.StackableKindsOnly);
            Mover.TakeAll(theirs, player.GetInventory(), left, (into, item) => GameHooks.EmptyCell(into, item));
            // Forces the next Update to count again straight away rather than wait up to six
            // frames.
            stateFrame = -100;  // count again, for what's left
        }

        // rightClick picks the right click's setting instead of the left click's
        private static void TakeMaxWeight(bool rightClick)
        {
            if (!Ready(out InventoryGui gui, out Container chest, out Player player)) return;

            MaxWeightClick click = rightClick ? Settings.ChestMaxWeightRightClick.Value : Settings.ChestMaxWeightLeftClick.Value;
            GameHooks.ClearCursor(gui);
            Inventory theirs = chest.GetInventory();
            Inventory mine = player.GetInventory();
            Dictionary<ItemDrop.ItemData, int> leave = LeavesOne(click, chest)
                ? Mover.OneOfEachKind(theirs, Settings.ChestLeaveOneOf.Value == LeaveOneOf.StackableKindsOnly) : null;

            float limit = player.GetMaxCarryWeight();
            // Someone already over the limit before the click isn't warned about; only a click
            // that pushed them over is.
            bool encumbered = mine.GetTotalWeight() > limit;
            int moved = Mover.TakeMaxWeight(theirs, mine, leave, limit, Settings.LeaveFree.Value,
                (into, item) => GameHooks.EmptyCell(into, item), into => into.GetTotalWeight());

            if (moved > 0) gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            if (!encumbered && mine.GetTotalWeight() > limit)
                Module.Log.LogWarning($"Max weight left you over your limit ({mine.GetTotalWeight()} of {limit}): please report this.");
            stateFrame = -100;  // count again, for what's left
        }

        // whether there is a chest window of the player's to act on, and whether the game itself would act there
        private static bool Ready(out InventoryGui gui, out Container chest, out Player player)
        {
            gui = InventoryGui.instance;
            chest = gui != null ? GameHooks.CurrentContainer(gui) : null;
            player = Player.m_localPlayer;
            // The same conditions as the buttons being shown, checked again at click time since
            // the window or chest may have changed since the last count.
            return gui != null && chest != null && player != null && chest.IsOwner() && !player.IsTeleporting()
                   && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy
                   && GameHooks.CanUseChest && GameHooks.ChestTouchable(gui);
        }

        // the -1 button: a copy of "take all" with "-1" for its words
        private static Button MakeMinusOne(InventoryGui gui)
        {
            // The out parameter fills the static tooltip field for this button.
            Button button = Copy(gui.m_takeAllButton, "PortionControl_ChestMinusOne", TakeAllButOne, gui, out minusTip);
            if (button == null) return null;

            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = "-1";
                label.gameObject.SetActive(true);
            }
            return button;
        }

        // the Max weight button, off "stack all"'s copy: a left click takes all it can carry, a right click is the game's
        // secondary button, which the button's own click handler never sees; and the game's own encumbered icon, with
        // "Max" as the fallback when that picture isn't there to put on
        private static Button MakeMaxWeight(InventoryGui gui)
        {
            Button button = Copy(gui.m_stackAllButton, "PortionControl_ChestMaxWeight", () => TakeMaxWeight(false), gui, out maxTip);
            if (button == null) return null;

            // Every copied label is hidden, since this button shows a picture instead of the
            // stack-all words.
            foreach (TMP_Text copiedLabel in button.GetComponentsInChildren<TMP_Text>(true)) copiedLabel.gameObject.SetActive(false);

            var picture = new GameObject("PortionControl_EncumberedIcon", typeof(RectTransform), typeof(Image));
            RectTransform pictures = (RectTransform)picture.transform;
            pictures.SetParent(button.transform, false);
            pictures.pivot = new Vector2(0.5f, 0.5f);
            pictures.anchorMin = pictures.anchorMax = new Vector2(0.5f, 0.5f);
            pictures.anchoredPosition = Vector2.zero;
            pictures.sizeDelta = new Vector2(28f, 28f);
            Image image = picture.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            var statusEffect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectEncumbered) : null;
            image.sprite = statusEffect != null ? statusEffect.m_icon : null;
            if (image.sprite == null)
            {
                // With no sprite the picture object would draw an empty box, so it is removed and
                // the hidden label brought back.
                Object.Destroy(picture);
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = "Max";
                    label.gameObject.SetActive(true);
                }
                Module.Log.LogInfo("The game's encumbered picture wasn't found: the chest window's Max weight button says \"Max\" instead.");
            }

            // the game's secondary button: taken by the same guard the button's own left click has, since this calls into the game too
            RightClick.On(button, () => Module.Guard("taking as much as you can carry", () => TakeMaxWeight(true)));
            return button;
        }

        // a copy of a button the game has already built and shaped: the controller hints it carries are taken off,
        // and the game's own tooltip is put on it
        private static Button Copy(Button template, string name, System.Action clicked, InventoryGui gui, out UITooltip tip)
        {
            tip = null;
            if (template == null || template.transform.parent == null) return null;

            // Made inactive right after copying so it doesn't show before Update places it.
            var copy = Object.Instantiate(template.gameObject, template.transform.parent, false);
            copy.name = name;
            copy.SetActive(false);
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null) Object.Destroy(pad.m_hint);
                // Removed immediately so the copy never runs the game's controller handling, even
                // for a frame.
                Object.DestroyImmediate(pad);
            }

            Button button = copy.GetComponent<Button>();
            if (button == null)
            {
                Object.Destroy(copy);
                return null;
            }

            // A fresh event drops the listeners copied from the template, so a click never also
            // runs the game's take all or stack all.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Module.Guard("using the chest window's buttons", clicked));
            // Navigation off keeps controller focus from landing on the copies.
            button.navigation = new Navigation { mode = Navigation.Mode.None };

            // the tooltip's look is taken from the "repair" button's, or else the "craft" button's
            UITooltip source = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton);
            if (source != null)
            {
                tip = copy.GetComponent<UITooltip>();
                if (tip == null) tip = copy.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = source.m_tooltipPrefab;
                // Cleared so the copied tooltip doesn't point at the template's focus object.
                tip.m_gamepadFocusObject = null;
            }
            else if (!toldNoTooltip)
            {
                toldNoTooltip = true;
                Module.Log.LogInfo("The chest window's buttons have no tooltip: no tooltip of the game's was found in the window.");
            }
            return button;
        }

        // a button's tooltip, or none when it has no prefab to show
        private static UITooltip TooltipOf(Button source)
        {
            UITooltip tip = source != null ? source.GetComponent<UITooltip>() : null;
            return tip != null && tip.m_tooltipPrefab != null ? tip : null;
        }

        // just right of "take all", as tall as it and at the same height
        private static void PlaceMinusOne(InventoryGui gui)
        {
            RectTransform target = (RectTransform)gui.m_takeAllButton.transform;
            RectTransform button = (RectTransform)minusOne.transform;
            float side = target.rect.height;
            Vector2 at = new Vector2(
                target.anchoredPosition.x + (1f - target.pivot.x) * target.rect.width + Gap + MinusWidth / 2f,
                target.anchoredPosition.y + (0.5f - target.pivot.y) * side);
            Set(button, target.anchorMin, target.anchorMax, at, new Vector2(MinusWidth, side));
        }

        // above the game's own carrying weight, clear of whatever is shown on top of it, raised by the setting
        private static void PlaceMaxWeight(InventoryGui gui)
        {
            // The bar's parent box is used when there is one, so the button sits above the whole
            // carrying display and not just its text.
            RectTransform denOfTheBar = gui.m_containerWeight.transform.parent as RectTransform ?? gui.m_containerWeight.rectTransform;
            RectTransform button = (RectTransform)maxWeight.transform;
            // Reparented once to sit beside that box, so the box's anchors and position mean the
            // same to the button.
            if (denOfTheBar.parent != null && button.parent != denOfTheBar.parent) button.SetParent(denOfTheBar.parent, false);

            Vector2 at = new Vector2(
                denOfTheBar.anchoredPosition.x + (0.5f - denOfTheBar.pivot.x) * denOfTheBar.rect.width,
                denOfTheBar.anchoredPosition.y + TopOf(denOfTheBar) + Gap + Settings.ChestMaxWeightRaise.Value + 18f);
            Set(button, denOfTheBar.anchorMin, denOfTheBar.anchorMax, at, new Vector2(MaxSide, MaxSide));
        }

        // the top edge of a box, counting the active children on it that draw something
        private static float TopOf(RectTransform box)
        {
            float top = box.rect.yMax;
            foreach (Transform each in box)
            {
                RectTransform child = each as RectTransform;
                if (child == null || !child.gameObject.activeSelf || child.GetComponentInChildren<Graphic>() == null) continue;

                // A child's top is measured in the box's own space, so its scale is applied before
                // comparing.
                top = Mathf.Max(top, child.localPosition.y + child.rect.yMax * child.localScale.y);
            }
            return top * box.localScale.y;
        }

        private static void Set(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 at, Vector2 size)
        {
            // Each field is written only when it differs, so the layout isn't dirtied every frame.
            if (rect.anchorMin != anchorMin || rect.anchorMax != anchorMax) { rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; }
            if (rect.pivot != new Vector2(0.5f, 0.5f)) rect.pivot = new Vector2(0.5f, 0.5f);
            if (rect.sizeDelta != size) rect.sizeDelta = size;
            if (rect.anchoredPosition != at) rect.anchoredPosition = at;
        }
    }
}
