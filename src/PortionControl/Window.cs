using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using DrareVex.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortionControl
{
    /// <summary>
    /// Extra buttons and a typed amount box on the game's stack split dialog:
    /// slider steps, percentages, fixed amounts, all but one, and max weight.
    /// They sit in rows under the game's own buttons, or in a panel beside the
    /// window.
    /// </summary>
    internal static class Window
    {
        /// <summary>How tall a row of the extra buttons is.</summary>
        private const float RowHeight = 32f;
        private const float Gap = 6f;
        private const float SideInner = 196f;
        private const float SidePadding = 10f;
        private const float FrameOverhang = 20f;

        private static InventoryGui gui;
        private static SplitDialog dialog;

        /// <summary>What the window is, the first time: the panel, and its starting places.</summary>
        private static RectTransform panel;
        private static RectTransform amountRect;
        private static Button template;
        private static Vector2 panelSize;
        /// <summary>Where the top of the game's own OK button is, up from the bottom of the panel.</summary>
        private static float okTopFromBottom;
        /// <summary>Where the bottom of the game's own middle-anchored parts is, from the panel's middle.</summary>
        private static float liftedBottomFromMiddle;
        /// <summary>How far the panel has grown to make room for our rows.</summary>
        private static float grownBy;

        private static GameObject root;
        private static RectTransform rows;
        /// <summary>Beside the window: our own panel. Its pivot is the middle of its left edge.</summary>
        private static RectTransform side;
        private static RectTransform sideRows;

        private static InputField box;
        private static Button allButOne;
        private static Button maxWeight;

        private static ItemDrop.ItemData item;
        private static Inventory source;

        /// <summary>
        /// What the box holds, while it hasn't been applied yet. <c>null</c> once it
        /// has.
        /// </summary>
        private static string typed;
        private static string lastLayout;

        private static string percentText;
        private static string fixedText;
        private static AmountRules.Parsed rules;
        private static string rulesItems;
        private static string rulesCategories;
        private static string rulesSizes;

        /// <summary>Whether the log has been told once that right-click splitting can't work.</summary>
        private static bool toldCantSplit;
        private static int maxWeightAmount;
        private static bool maxWeightMine;

        private static readonly Color Faded = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>The panel's own children that are half-way up, on the game's anchors - lifted together when it grows.</summary>
        private static readonly List<RectTransform> lifted = new List<RectTransform>();
        private static readonly List<float> liftedY = new List<float>();

        private static readonly Button[] sliderButtons = new Button[5];
        private static readonly List<Button> percentButtons = new List<Button>();
        private static readonly List<Button> fixedButtons = new List<Button>();

        private static int typedValue = -1;

        /// <summary>
        /// <see cref="generalPercents"/> and <see cref="generalFixeds"/> are the
        /// lists from the settings, <see cref="percents"/> and <see cref="fixeds"/>
        /// what they become once the rules by kind have had their say.
        /// </summary>
        private static List<int> generalPercents = new List<int>();
        private static List<int> generalFixeds = new List<int>();
        private static List<int> percents = new List<int>();
        private static List<int> fixeds = new List<int>();

        /// <summary>Which percent buttons are shown, and each one's amount.</summary>
        private static readonly List<KeyValuePair<int, int>> percentShown = new List<KeyValuePair<int, int>>();

        private static int boxFrame = -10;
        private static int enterFrame = -10;

        internal static void Opened(InventoryGui opener, ItemDrop.ItemData stack, Inventory from)
        {
            gui = opener;
            item = stack;
            source = from;
            typed = null;
            typedValue = -1;

            if (!Build(opener.m_splitDialog)) return;

            // A clean box: A number typed at one stack has no business in the
            // next dialog you open.
            if (box != null) box.SetTextWithoutNotify(string.Empty);

            Refresh();

            // Straight to typing, when that is the mode.
            if (box != null && Settings.AmountBox.Value && Settings.TypeAtOnce.Value)
            {
                box.Select();
                box.ActivateInputField();
            }
        }

        /// <summary>Every frame, because the game doesn't tell a mod when it's open, and the amount changes by the game's own controls too: Keep up.</summary>
        internal static void Update()
        {
            if (!Module.IsOn || Module.SplitWindowStandsAside)
            {
                PutBack();
                return;
            }

            InventoryGui window = InventoryGui.instance;
            SplitDialog splitDialog = window != null ? window.m_splitDialog : null;
            if (splitDialog == null || !splitDialog.IsActive) return;

            // The window, the item, and where it came from, read each frame, so
            // an opening we weren't part of is one we can pick up now. Nothing
            // there and we do nothing.
            ItemDrop.ItemData takenItem = GameHooks.SplitItem(window);
            Inventory takenFrom = GameHooks.SplitInventory(window);
            if (takenItem == null || takenFrom == null) return;

            if (window != gui || takenItem != item || takenFrom != source)
            {
                gui = window;
                item = takenItem;
                source = takenFrom;
                typed = null;
                typedValue = -1;
                if (box != null) box.SetTextWithoutNotify(string.Empty);
            }

            if (!Build(splitDialog)) return;

            ApplyTyped();
            Refresh();
            Keys();
        }

        /// <summary>
        /// Whether the game's handler may read the keys. Enter in the box takes
        /// the typed amount: on the next frame when the box still has the
        /// keyboard, at once when it has just lost it.
        /// </summary>
        internal static bool BeforeGameKeys(InventoryGui reading)
        {
            if (Module.SplitWindowStandsAside) return true;

            ApplyTyped();
            if (box == null || reading != gui) return true;

            // Enter pressed while the box had focus was only noted on the frame before; the input
            // field has had that frame to finish its own edit, so box.text now holds the whole
            // number. Returning false keeps the game's handler from reading the same key.
            if (enterFrame == Time.frameCount - 1)
            {
                enterFrame = -10;
                SetSlider(box.text);
                if (Valid()) GameHooks.SplitOk(gui);
                return false;
            }

            // The frame before counts too, because the input field can give up focus on the same
            // frame Enter is pressed. Without that, the key would pass to the game's handler as
            // well.
            if (!HadKeyboard()) return true;

            if (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
            {
                if (box.isFocused)
                {
                    // The box still has the keyboard, so its text may not be final yet. The amount
                    // is taken on the next frame, by the check above.
                    enterFrame = Time.frameCount;
                    return false;
                }

                SetSlider(box.text);
                if (Valid()) GameHooks.SplitOk(gui);
                return false;
            }

            // While the box has the keyboard, the game's handler doesn't read the keys, so typed
            // digits don't also work as the game's shortcuts.
            return !box.isFocused;
        }

        /// <summary>
        /// Whether the keyboard was in the box this frame - or the frame before.
        /// </summary>
        private static bool HadKeyboard()
        {
            if (box == null) return false;
            if (box.isFocused) { boxFrame = Time.frameCount; return true; }
            // boxFrame starts at -10, so before the box has ever had focus this is false.
            return Time.frameCount - boxFrame <= 1;
        }

        internal static void Remove()
        {
            PutBack();
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            box = null;
            allButOne = null;
            maxWeight = null;
            Array.Clear(sliderButtons, 0, sliderButtons.Length);
            percentButtons.Clear();
            fixedButtons.Clear();
            lastLayout = null;
        }

        /// <summary>The dialog closes, and when it opens again, it can be a different one.</summary>
        private static void PutBack()
        {
            if (root != null && root.activeSelf) root.SetActive(false);
            Grow(0f);
            lastLayout = null;
        }

        /// <summary>Ours is built once per dialog. What can change since is the panel under us, and that is checked first, so a window we were never part of gets built then.</summary>
        private static bool Build(SplitDialog window)
        {
            if (window == null) return false;
            // The same dialog already built gets only its root made visible again. Everything else
            // is kept, including buttons made on demand.
            if (root != null && dialog == window && panel != null) { if (!root.activeSelf) root.SetActive(true); return true; }

            RectTransform givenPanel = GameHooks.Panel(window);
            Button givenOk = GameHooks.OkButton(window);
            TMP_Text givenAmount = GameHooks.AmountText(window);
            if (givenPanel == null || givenOk == null || givenAmount == null) return false;

            // A different dialog: the old root goes, and the measurements are taken again before
            // anything of ours is added.
            if (root != null) UnityEngine.Object.Destroy(root);
            dialog = window; panel = givenPanel; template = givenOk; amountRect = givenAmount.rectTransform;
            grownBy = 0f; lastLayout = null;
            Measure();

            root = new GameObject("PortionControl_Root", typeof(RectTransform));
            root.transform.SetParent(panel, false);
            Stretch((RectTransform)root.transform);

            // The rows under the game's own buttons, centred, from the bottom.
            rows = Container("PortionControl_Rows", root.transform);
            rows.anchorMin = rows.anchorMax = new Vector2(0.5f, 0f);
            rows.pivot = new Vector2(0.5f, 0f);

            // The panel beside the window, off its right edge.
            side = Container("PortionControl_Side", root.transform);
            side.anchorMin = side.anchorMax = new Vector2(1f, 0.5f);
            side.pivot = new Vector2(0f, 0.5f);
            Frame(side);
            sideRows = Container("PortionControl_SideRows", side);
            Stretch(sideRows);

            string[] sliderLabels = { "Min", "-1", "50%", "+1", "Max" };
            for (int i = 0; i < sliderButtons.Length; i++)
            {
                int which = i;
                sliderButtons[i] = MakeButton("Slider" + i, rows, () => MoveSlider(which));
                SetLabel(sliderButtons[i], sliderLabels[i]);
            }

            // The percent and fixed buttons are made as Refresh needs them.
            percentButtons.Clear();
            fixedButtons.Clear();

            allButOne = MakeButton("AllButOne", rows, () => Take(Amounts.AllButOne(item.m_stack)));
            SetLabel(allButOne, "All -1");

            maxWeight = MakeButton("MaxWeight", rows, TakeMaxWeight);

            box = MakeBox(root.transform);
            return true;
        }

        /// <summary>Reads the panel's size, and what's on it - while everything of ours is still out of it, so nothing of ours counts as the game's.</summary>
        private static void Measure()
        {
            panelSize = panel.sizeDelta;
            lifted.Clear();
            liftedY.Clear();
            var bottom = float.MaxValue;
            foreach (Transform child in panel)
            {
                var rect = child as RectTransform;
                // Our own children are skipped by name, so a second Build on the same panel
                // doesn't count our root among the game's parts.
                if (rect == null || child.name.StartsWith("PortionControl_", StringComparison.Ordinal)) continue;
                // Only parts anchored at the vertical middle move when the panel grows.
                // Bottom-anchored ones stay with the bottom edge, and the rows go there.
                if (!Mathf.Approximately(rect.anchorMin.y, 0.5f) || !Mathf.Approximately(rect.anchorMax.y, 0.5f)) continue;
                lifted.Add(rect);
                liftedY.Add(rect.anchoredPosition.y);
                // Inactive parts still move with the panel, but they don't decide where the free
                // room ends.
                if (child.gameObject.activeSelf) bottom = Mathf.Min(bottom, rect.anchoredPosition.y - rect.sizeDelta.y * rect.pivot.y);
            }
            // With no active middle-anchored part, a quarter of the panel's height below the
            // middle is taken as the bottom, for example -75 for a 300-tall panel.
            liftedBottomFromMiddle = bottom == float.MaxValue ? -panelSize.y / 4f : bottom;

            var ok = (RectTransform)template.transform;
            // The top of the OK button counts only when it is bottom-anchored. Otherwise 60 is
            // assumed.
            okTopFromBottom = Mathf.Approximately(ok.anchorMin.y, 0f) && Mathf.Approximately(ok.anchorMax.y, 0f)
                ? ok.anchoredPosition.y + ok.sizeDelta.y * (1f - ok.pivot.y)
                : 60f;
        }

        /// <summary>Grows the panel by as much as our rows need. The game's own middle-anchored parts move up with it by half, since it grows out of the middle.</summary>
        private static void Grow(float by)
        {
            // Measured sizes are always the ones from Measure. Grow(0) puts the panel back to its
            // original size.
            if (panel == null || Mathf.Approximately(by, grownBy)) return;
            panel.sizeDelta = new Vector2(panelSize.x, panelSize.y + by);
            for (var i = 0; i < lifted.Count; i++)
                if (lifted[i] != null) { var p = lifted[i].anchoredPosition; lifted[i].anchoredPosition = new Vector2(p.x, liftedY[i] + by / 2f); }
            grownBy = by;
        }

        private static void Refresh()
        {
            if (item == null || root == null) return;
            int stack = item.m_stack;

            // The slider is kept to the current stack size, so it stays right when the stack
            // changes while the dialog is open.
            if (stack >= 1 && !Mathf.Approximately(dialog.m_splitSlider.maxValue, stack))
                dialog.UpdateLimits(stack, true);

            bool onlyTheAmount = Module.CurrencyPocketLoaded
                && Settings.CurrencyPocket.Value == WithCurrencyPocket.OneClickButtonsHidden;
            bool beside = Settings.Layout.Value == SplitLayout.BesideTheWindow;
            Transform column = beside ? (Transform)sideRows : rows;

            // The slider buttons, each usable only where the slider can still
            // move that way.
            var sliderRow = new List<Placed>();
            Slider slider = dialog.m_splitSlider;
            bool canGoDown = slider.value > slider.minValue;
            bool canGoUp = slider.value < slider.maxValue;
            // 50% stays usable at any slider value. Min and -1 are greyed at the minimum, and +1
            // and Max at the maximum.
            bool[] sliderSays = { canGoDown, canGoDown, true, canGoUp, canGoUp };
            for (var i = 0; i < sliderButtons.Length; i++)
            {
                bool onTheSlider = Settings.SliderButtons.Value;
                Show(sliderButtons[i], onTheSlider, sliderSays[i], rows);
                if (onTheSlider) sliderRow.Add(new Placed(sliderButtons[i], 58f));
            }

            Lists();
            bool up = Settings.Rounding.Value == PercentRounding.Up;
            percentShown.Clear();
            if (!onlyTheAmount) percentShown.AddRange(Amounts.PercentAmounts(stack, percents, up));

            var percentPlaced = new List<Placed>();
            // The buttons are only ever added, never removed. Ones beyond what is shown this frame
            // are hidden, so a shorter list later reuses them.
            for (var i = 0; i < Math.Max(percentShown.Count, percentButtons.Count); i++)
            {
                if (i >= percentButtons.Count)
                {
                    var which = i;
                    var added = MakeButton("Percent" + i, column, () => TakePercent(which));

                    // Right-click splits the stack into stacks of this size.
                    RightClick.On(added, () => Module.Guard("splitting the stack", () => SplitPercent(which)));
                    percentButtons.Add(added);
                }
                var button = percentButtons[i];
                bool shown = i < percentShown.Count;
                Show(button, shown, true, column);
                if (shown)
                {
                    var percent = percentShown[i];
                    SetLabel(button, Settings.PercentShowsAmount.Value ? $"{percent.Key}% ({percent.Value})" : $"{percent.Key}%");
                    percentPlaced.Add(new Placed(button, beside ? 95f : 76f));
                }
            }

            // The fixed amounts: one that doesn't fit the stack is hidden or
            // greyed out, as the settings say.
            var fixedPlaced = new List<Placed>();
            for (var i = 0; i < Math.Max(fixeds.Count, fixedButtons.Count); i++)
            {
                if (i >= fixedButtons.Count)
                {
                    var which = i;
                    var added = MakeButton("Fixed" + i, column, () => TakeFixed(which));
                    RightClick.On(added, () => Module.Guard("splitting the stack", () => SplitFixed(which)));
                    fixedButtons.Add(added);
                }
                var button = fixedButtons[i];
                // Fixed amounts show only while their list entry exists. A button past the end is
                // hidden.
                bool listed = !onlyTheAmount && i < fixeds.Count;
                bool fits = listed && Amounts.Fits(fixeds[i], stack);
                // An amount too big for the stack is hidden, unless the setting says to grey it
                // out.
                bool willShow = listed && (fits || Settings.TooBig.Value == WhenUnusable.GreyedOut);
                Show(button, willShow, fits, column);
                if (willShow)
                {
                    SetLabel(button, fixeds[i].ToString());
                    fixedPlaced.Add(new Placed(button, beside ? 61.333332f : 50f));
                }
            }

            // The two that are each one button.
            var specialPlaced = new List<Placed>();
            var allButOneGoes = !onlyTheAmount && Settings.AllButOne.Value;
            Show(allButOne, allButOneGoes, true, column);
            if (allButOneGoes) specialPlaced.Add(new Placed(allButOne, beside ? SideInner : 110f));

            var maxWeightWillTake = false;
            string maxWeightLabel = null;
            // MaxWeightState also sets maxWeightAmount, which TakeMaxWeight reads.
            var maxWeightGoes = !onlyTheAmount && Settings.MaxWeight.Value && MaxWeightState(out maxWeightWillTake, out maxWeightLabel);

            Show(maxWeight, maxWeightGoes, maxWeightGoes && maxWeightWillTake, column);
            if (maxWeightGoes)
            {
                SetLabel(maxWeight, maxWeightLabel);
                specialPlaced.Add(new Placed(maxWeight, beside ? SideInner : 200f));
            }

            Lay(beside, sliderRow, percentPlaced, fixedPlaced, specialPlaced);

            bool includeAmount = Settings.AmountBox.Value && box != null;
            if (box != null)
            {
                if (box.gameObject.activeSelf != includeAmount) box.gameObject.SetActive(includeAmount);
                if (includeAmount)
                {
                    // To the count's right.
                    var at = (RectTransform)box.transform;
                    var want = new Vector2(amountRect.anchoredPosition.x + 118f, amountRect.anchoredPosition.y);
                    if (at.anchoredPosition != want) at.anchoredPosition = want;

                    // The amount moved from somewhere else - the game's own
                    // controls: The box empties. Not while the keyboard is in it.
                    if (!box.isFocused && typedValue >= 0 && (int)dialog.m_splitSlider.value != typedValue)
                    {
                        box.SetTextWithoutNotify(string.Empty);
                        typedValue = -1;
                    }
                    else if (!box.isFocused && typedValue >= 0 && box.text != typedValue.ToString())
                        box.SetTextWithoutNotify(typedValue.ToString());
                }
            }
        }

        /// <summary>
        /// Where this frame's buttons go: In rows under the game's own buttons -
        /// four percents or six fixeds to a row - or, beside the window, two
        /// percents or three fixeds to a row and each of the two specials on its
        /// own. The panel grows by as much as the rows need. Nothing is moved
        /// when the layout is the same as last time.
        /// </summary>
        private static void Lay(bool beside, List<Placed> sliderRow, List<Placed> percentPlaced, List<Placed> fixedPlaced, List<Placed> specialPlaced)
        {
            var inWindow = new List<List<Placed>>();
            var inSide = new List<List<Placed>>();
            if (sliderRow.Count > 0) inWindow.Add(sliderRow);

            var listRows = beside ? inSide : inWindow;
            Chunk(listRows, percentPlaced, beside ? 2 : 4);
            Chunk(listRows, fixedPlaced, beside ? 3 : 6);

            if (beside)
            {
                foreach (Placed special in specialPlaced) inSide.Add(new List<Placed> { special });
            }
            else if (specialPlaced.Count > 0)
            {
                inWindow.Add(specialPlaced);
            }

            string layout = Describe(beside, inWindow, inSide);
            // The same layout as last frame moves nothing. This check runs every frame, so the
            // rects and panel size are not rewritten each time.
            if (layout == lastLayout) return;
            lastLayout = layout;

            float height = Place(rows, inWindow);
            // The room between the top of the OK button and the lowest of the game's
            // middle-anchored parts, measured from the panel's bottom. For example, a 300-tall
            // panel with the lowest part at -40 and the OK top at 60 gives -40 + 150 - 60 = 50.
            float room = liftedBottomFromMiddle + panelSize.y / 2f - okTopFromBottom;
            // A 12 pixel margin on top of the rows' height. With 50 of room, two rows are 32 + 6 +
            // 32 = 70 tall, so the panel grows by 70 + 12 - 50 = 32. With no rows it grows by
            // nothing, and Grow(0) puts it back.
            float grow = height > 0f ? Mathf.Max(0f, height + 12f - room) : 0f;
            Grow(grow);
            rows.sizeDelta = new Vector2(360f, height);
            float space = room + grow;
            // The rows are centred in the space above the OK button, and never sink below its top.
            rows.anchoredPosition = new Vector2(0f, okTopFromBottom + Mathf.Max(0f, (space - height) / 2f));

            bool showSide = inSide.Count > 0;
            if (side.gameObject.activeSelf != showSide) side.gameObject.SetActive(showSide);
            if (showSide)
            {
                float sideHeight = Place(sideRows, inSide);
                // Padding is added on both sides. The height also covers the frame's overhang.
                side.sizeDelta = new Vector2(SideInner + 2f * SidePadding, sideHeight + FrameOverhang);
                // The pivot is on the panel's left edge, so it starts 46 right of the window.
                side.anchoredPosition = new Vector2(46f, 0f);
                sideRows.offsetMin = new Vector2(SidePadding, SidePadding);
                sideRows.offsetMax = new Vector2(-SidePadding, -SidePadding);
            }
        }

        private static void Chunk(List<List<Placed>> into, List<Placed> buttons, int perRow)
        {
            for (int start = 0; start < buttons.Count; start += perRow)
                into.Add(buttons.GetRange(start, Math.Min(perRow, buttons.Count - start)));
        }

        /// <summary>Puts the rows into the container, each centred, from the top. Returns how tall they are.</summary>
        private static float Place(RectTransform container, List<List<Placed>> placedRows)
        {
            float top = 0f;
            foreach (List<Placed> row in placedRows)
            {
                // Starts at minus one gap, so a row of n buttons has n - 1 gaps between them.
                float width = -Gap;
                foreach (Placed placed in row) width += placed.Width + Gap;

                float x = -width / 2f;
                foreach (Placed placed in row)
                {
                    var rect = (RectTransform)placed.Button.transform;
                    if (rect.parent != container) rect.SetParent(container, false);
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.sizeDelta = new Vector2(placed.Width, RowHeight);
                    rect.anchoredPosition = new Vector2(x + placed.Width / 2f, -(top + RowHeight / 2f));
                    x += placed.Width + Gap;
                }
                top += RowHeight + Gap;
            }
            // The gap after the last row isn't counted. Two rows are 32 + 6 + 32 = 70 tall.
            return placedRows.Count > 0 ? top - Gap : 0f;
        }

        /// <summary>A short text for the layout, so an unchanged one isn't placed again.</summary>
        private static string Describe(bool beside, List<List<Placed>> inWindow, List<List<Placed>> inSide)
        {
            var text = new StringBuilder(beside ? "B" : "A");
            foreach (List<List<Placed>> group in new[] { inWindow, inSide })
            {
                text.Append('|');
                foreach (List<Placed> row in group)
                {
                    text.Append('/');
                    foreach (Placed placed in row)
                        text.Append(placed.Button.GetInstanceID()).Append(':').Append(placed.Width).Append(',');
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Whether the max weight button shows, whether it can take anything, and
        /// its label. On a stack of your own it is "Just enough", or greyed, or
        /// hidden, as the settings say.
        /// </summary>
        private static bool MaxWeightState(out bool canTake, out string label)
        {
            canTake = false;
            label = "Max weight";
            maxWeightAmount = 0;

            Player player = Player.m_localPlayer;
            if (player == null) return false;

            Inventory mine = player.GetInventory();
            maxWeightMine = source == mine;
            float carry = player.GetMaxCarryWeight();
            float leaveFree = Settings.LeaveFree.Value;

            if (maxWeightMine)
            {
                OwnStack own = Settings.ForMyOwnStack.Value;
                // Greyed out on your own stack: it is shown, but canTake stays false.
                if (own == OwnStack.GreyedOut) return true;
                if (own == OwnStack.Hidden) return false;

                label = "Just enough";
                maxWeightAmount = Weights.JustEnough(mine.GetAllItems(), mine.GetTotalWeight(), item, carry, leaveFree);
            }
            else
            {
                maxWeightAmount = Weights.MaxTake(mine.GetAllItems(), mine.GetTotalWeight(), item, carry, leaveFree);
            }

            // Nothing can be taken: greyed or hidden, as WhenNone says.
            if (maxWeightAmount < 1) return Settings.WhenNone.Value == WhenUnusable.GreyedOut;

            canTake = true;
            if (Settings.MaxWeightShowsAmount.Value) label += $" ({maxWeightAmount})";
            return true;
        }

        /// <summary>The shortcuts for the two special buttons - not while the box is using the same key.</summary>
        private static void Keys()
        {
            bool hadKeyboard = HadKeyboard();

            KeyboardShortcut allButOneKey = Settings.AllButOneKey.Value;
            // A shortcut that the box also uses is skipped while the box has, or just had, the
            // keyboard, so typing a digit doesn't press the special button.
            if ((!hadKeyboard || !TheBoxUses(allButOneKey)) && Settings.Pressed(allButOneKey)) Press(allButOne);

            KeyboardShortcut maxWeightKey = Settings.MaxWeightKey.Value;
            if ((!hadKeyboard || !TheBoxUses(maxWeightKey)) && Settings.Pressed(maxWeightKey)) Press(maxWeight);
        }

        /// <summary>Whether typing in the box already uses this key: digits, editing and moving keys, and Ctrl with A, C, V or X.</summary>
        private static bool TheBoxUses(KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            bool control = false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                control |= modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl;

            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return true;
            // Keypad0 through KeypadEnter is a continuous range of Unity key codes, which also
            // covers the keypad's operators and period.
            if (key >= KeyCode.Keypad0 && key <= KeyCode.KeypadEnter) return true;
            if (key == KeyCode.Minus || key == KeyCode.Backspace || key == KeyCode.Delete || key == KeyCode.Return
                || key == KeyCode.LeftArrow || key == KeyCode.RightArrow || key == KeyCode.UpArrow || key == KeyCode.DownArrow
                || key == KeyCode.Home || key == KeyCode.End || key == KeyCode.Escape)
                return true;

            return control && (key == KeyCode.A || key == KeyCode.C || key == KeyCode.V || key == KeyCode.X);
        }

        private static void Press(Button button)
        {
            // The shortcut does nothing on a hidden or greyed button, the same as a click would.
            if (button != null && button.gameObject.activeInHierarchy && button.interactable) button.onClick.Invoke();
        }

        private static bool Valid()
        {
            return gui != null && dialog != null && dialog.IsActive && item != null && source != null
                && item.m_stack > 0 && source.ContainsItem(item) && GameHooks.SplitItem(gui) == item;
        }

        private static void Take(int amount)
        {
            if (!Valid()) return;
            // The amount is at least 1 and at most the whole stack.
            dialog.SliderValue = Mathf.Clamp(amount, 1, item.m_stack);
            GameHooks.SplitOk(gui);
        }

        private static void TakePercent(int index)
        {
            if (item != null && index < percentShown.Count)
                Take(Amounts.Percent(item.m_stack, percentShown[index].Key, Settings.Rounding.Value == PercentRounding.Up));
        }

        /// <summary>The lists from the settings, parsed again only when their text changed, then the rules by kind for this item.</summary>
        private static void Lists()
        {
            if (percentText != Settings.Percentages.Value)
            {
                percentText = Settings.Percentages.Value;
                generalPercents = Amounts.ParseList(percentText, 1, 100, Amounts.MostPercentages);
            }
            if (fixedText != Settings.FixedAmounts.Value)
            {
                fixedText = Settings.FixedAmounts.Value;
                generalFixeds = Amounts.ParseList(fixedText, 1, 99999, Amounts.MostFixed);
            }

            // Without rules by kind, or with no item, the general lists are used as they are.
            percents = generalPercents;
            fixeds = generalFixeds;
            if (!Settings.AmountsByKind.Value || item == null) return;

            // The rule text is compared by reference, not by content. A new string from the
            // settings makes the rules parse again, and the same instance never does.
            if (rules == null
                || !ReferenceEquals(rulesItems, Settings.ByItem.Value)
                || !ReferenceEquals(rulesCategories, Settings.ByCategory.Value)
                || !ReferenceEquals(rulesSizes, Settings.ByStackSize.Value))
            {
                rulesItems = Settings.ByItem.Value;
                rulesCategories = Settings.ByCategory.Value;
                rulesSizes = Settings.ByStackSize.Value;
                rules = new AmountRules.Parsed(rulesItems, rulesCategories, rulesSizes);
            }

            var (category, group) = KindList.HomeOf(item);
            var (kindFixeds, kindPercents) = AmountRules.For(rules, item.m_shared.m_name, category, group, item.m_shared.m_maxStackSize, generalFixeds, generalPercents);
            fixeds = kindFixeds;
            percents = kindPercents;
        }

        private static void SplitPercent(int index)
        {
            if (item != null && index < percentShown.Count)
                SplitIntoStacks(Amounts.Percent(item.m_stack, percentShown[index].Key, Settings.Rounding.Value == PercentRounding.Up));
        }

        private static void SplitFixed(int index)
        {
            if (item != null && index < fixeds.Count && Amounts.Fits(fixeds[index], item.m_stack))
                SplitIntoStacks(fixeds[index]);
        }

        /// <summary>
        /// The right-click split: the stack into stacks of this size, in the same
        /// inventory, or across between yours and the chest open beside it.
        /// </summary>
        private static void SplitIntoStacks(int amount)
        {
            if (!Settings.RightClickSplits.Value || !Valid() || amount < 1 || amount > item.m_stack) return;

            Player player = Player.m_localPlayer;
            if (player == null || !GameHooks.CanMoveAcross)
            {
                if (!toldCantSplit)
                {
                    toldCantSplit = true;
                    Module.Log.LogInfo("A right-click can't split stacks: the game's own members it needs weren't found.");
                }
                return;
            }

            if (item.m_equipped || item.m_shared.m_questItem)
            {
                Module.Log.LogInfo("A right-click doesn't split " + item.m_shared.m_name + ": "
                    + (item.m_equipped ? "it's equipped (unequip it first)." : "it's a quest item."));
                return;
            }

            Inventory mine = player.GetInventory();
            Container chest = GameHooks.CurrentContainer(gui);
            // The chest counts only while its window is open and can be touched. Otherwise a stack
            // in your inventory is split within it.
            Inventory chestInventory = chest != null && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy && GameHooks.ChestTouchable(gui)
                ? chest.GetInventory()
                : null;

            Inventory target;
            if (chestInventory != null && source == chestInventory)
            {
                target = mine;
            }
            else if (source == mine)
            {
                target = chestInventory ?? mine;
            }
            else
            {
                Module.Log.LogInfo("A right-click splits only a stack in your inventory or in the chest open beside it.");
                return;
            }

            // Moves into or out of a chest whose state is held by another player's game are
            // refused.
            if (chestInventory != null && (source == chestInventory || target == chestInventory) && !chest.IsOwner())
            {
                Module.Log.LogInfo("A right-click doesn't split into or out of a chest another player's game is looking after.");
                return;
            }

            var (full, rest) = Amounts.Split(item.m_stack, amount);
            var sizes = new List<int>();
            for (int n = 0; n < full; n++) sizes.Add(amount);
            // The leftover becomes a stack of its own only when it goes across and the setting
            // takes it. Within one inventory it stays as the old stack.
            if (rest > 0 && target != source && Settings.RightClickLeftover.Value == Leftover.TakeIt) sizes.Add(rest);

            // Within one inventory the old stack keeps one share, so an exact split makes one
            // fewer new stack. For example, 100 in stacks of 25 makes 3 new ones. With 110 the old
            // stack keeps the leftover 10, and 4 new ones are made.
            int expected = target == source ? (rest > 0 ? full : full - 1) : sizes.Count;

            // The stack and its inventory are copied before SplitCancel, which closes the dialog
            // this state belongs to.
            Inventory from = source;
            ItemDrop.ItemData splitting = item;
            GameHooks.SplitCancel(gui);

            int made = Mover.IntoStacks(from, splitting, sizes, target, GameHooks.EmptyCell);
            if (made > 0) gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            if (made < expected)
            {
                Say.Center("$msg_noroom");
                Module.Log.LogInfo($"Split {splitting.m_shared.m_name} into {made} of {expected} new stacks of {amount}: the rest had no room, and stays where it was.");
            }
        }

        private static void TakeFixed(int index)
        {
            if (item != null && index < fixeds.Count && Amounts.Fits(fixeds[index], item.m_stack))
                Take(fixeds[index]);
        }

        /// <summary>Takes what the carry budget allows - into the game's split, or straight across to the other inventory when that is the setting and it can.</summary>
        private static void TakeMaxWeight()
        {
            if (!Valid() || !MaxWeightState(out bool canTake, out _) || !canTake || maxWeightAmount < 1) return;

            int amount = maxWeightAmount;
            Inventory target = Settings.MaxWeightGoes.Value == MaxWeightTarget.StraightAcross ? StraightAcrossTo() : null;
            if (target == null)
            {
                Take(amount);
                return;
            }

            Inventory from = source;
            ItemDrop.ItemData moving = item;
            // Moving into your inventory is trimmed again by FitSpread, since the amount can be
            // spread over stacks already there.
            if (!maxWeightMine)
            {
                Inventory mine = Player.m_localPlayer.GetInventory();
                amount = Weights.FitSpread(mine.GetAllItems(), mine.GetTotalWeight(), moving, amount, Player.m_localPlayer.GetMaxCarryWeight(), Settings.LeaveFree.Value);
                if (amount < 1) return;
            }

            GameHooks.SplitCancel(gui);
            int moved = Mover.Across(from, moving, amount, target, GameHooks.EmptyCell);
            if (moved > 0) gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
            if (moved < amount)
                Module.Log.LogInfo($"Max weight moved {moved} of {amount} {moving.m_shared.m_name}: the rest had no room, and stays where it was.");
        }

        /// <summary>The other inventory - yours or the open chest's - when the stack can go straight there; else <c>null</c>.</summary>
        private static Inventory StraightAcrossTo()
        {
            if (!GameHooks.CanMoveAcross || item.m_equipped || item.m_shared.m_questItem) return null;

            Player player = Player.m_localPlayer;
            Container chest = GameHooks.CurrentContainer(gui);
            if (player == null || chest == null || !chest.IsOwner() || !GameHooks.ChestTouchable(gui)) return null;

            Inventory mine = player.GetInventory();
            Inventory chestInventory = chest.GetInventory();

            Inventory target;
            // From the chest into yours only on the plain max weight, and from yours into the
            // chest only on Just enough.
            if (source == chestInventory && !maxWeightMine) target = mine;
            else if (source == mine && maxWeightMine) target = chestInventory;
            else return null;

            // A partly filled stack of the same kind, or else an empty cell, means at least some
            // of it has somewhere to go.
            foreach (ItemDrop.ItemData other in target.GetAllItems())
                if (other.m_stack < other.m_shared.m_maxStackSize && other.IsSameType(item)) return target;

            if (GameHooks.EmptyCell(target, item).x < 0) return null;
            return target;
        }

        private static void MoveSlider(int which)
        {
            if (!Valid()) return;

            Slider slider = dialog.m_splitSlider;
            float value = slider.value;
            switch (which)
            {
                case 0:
                    value = slider.minValue;
                    break;
                case 1:
                    // -1 and +1 step from the current value. The clamp below keeps the result
                    // within the slider.
                    value--;
                    break;
                case 2:
                    value = Amounts.Half(item.m_stack);
                    break;
                case 3:
                    value++;
                    break;
                default:
                    value = slider.maxValue;
                    break;
            }
            dialog.SliderValue = Mathf.Clamp(value, slider.minValue, slider.maxValue);
        }

        private static void ApplyTyped()
        {
            // The box's text is taken once: typed is cleared before it is used, so each change
            // moves the slider only once.
            if (typed == null) return;
            string text = typed;
            typed = null;
            SetSlider(text);
        }

        private static void SetSlider(string text)
        {
            // Empty, non-numeric, zero or negative text leaves the slider as it is.
            if (dialog == null || !dialog.IsActive || !int.TryParse(text, out int wanted) || wanted < 1) return;

            int value = (int)Mathf.Clamp(wanted, dialog.m_splitSlider.minValue, dialog.m_splitSlider.maxValue);
            dialog.SliderValue = value;
            // Remembers what the typed text set the slider to, so Refresh can tell when the game's
            // own controls move it.
            typedValue = value;
        }

        private static RectTransform Container(string name, Transform parent)
        {
            var made = new GameObject(name, typeof(RectTransform));
            made.transform.SetParent(parent, false);
            return (RectTransform)made.transform;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>A copy of the game's panel background behind the target, without its children; a plain dark one if there is none.</summary>
        private static void Frame(RectTransform target)
        {
            foreach (Transform child in panel)
            {
                if (!child.gameObject.activeSelf) continue;

                var rect = child as RectTransform;
                // Only a child stretched to the whole panel, with a sprite, is taken as its
                // background.
                if (rect == null || rect.anchorMin != Vector2.zero || rect.anchorMax != Vector2.one) continue;

                Image image = child.GetComponent<Image>();
                if (image == null || image.sprite == null) continue;

                GameObject copy = UnityEngine.Object.Instantiate(child.gameObject, target, false);
                copy.name = "PortionControl_Frame";
                copy.transform.SetAsFirstSibling();
                // Only the background is kept, not the game's controls drawn on it.
                foreach (Transform inner in copy.transform) UnityEngine.Object.Destroy(inner.gameObject);
                return;
            }

            target.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.08f, 0.06f, 0.92f);
        }

        /// <summary>A copy of the game's OK button, with one label, no gamepad hint, and our own click.</summary>
        private static Button MakeButton(string name, Transform parent, Action onClick)
        {
            GameObject made = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            made.name = "PortionControl_" + name;

            // Copied gamepad hints would show the OK button's hint on every one of our buttons.
            foreach (UIGamePad pad in made.GetComponentsInChildren<UIGamePad>(true))
                UnityEngine.Object.DestroyImmediate(pad);

            TMP_Text label = null;
            foreach (Transform child in made.transform)
            {
                TMP_Text text = child.GetComponent<TMP_Text>();
                if (label == null && text != null)
                {
                    label = text;
                }
                else
                {
                    // Deactivated first, because Destroy only takes effect at the end of the
                    // frame.
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            if (label != null)
            {
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(4f, 2f);
                labelRect.offsetMax = new Vector2(-4f, -2f);
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 18f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.text = string.Empty;
            }

            Button button = made.GetComponent<Button>();
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // A new event drops the OK button's own listeners, so a click here doesn't also
            // confirm the game's split.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Module.Guard("taking an amount", onClick));
            made.SetActive(false);
            return button;
        }

        private static TMP_Text LabelOf(Button button)
        {
            foreach (Transform child in button.transform)
            {
                TMP_Text text = child.GetComponent<TMP_Text>();
                if (text != null) return text;
            }
            return null;
        }

        private static void SetLabel(Button button, string text)
        {
            TMP_Text label = LabelOf(button);
            if (label != null && label.text != text) label.text = text;
        }

        private static void Show(Button button, bool show, bool interactable, Transform parent)
        {
            if (button == null) return;
            if (show && button.transform.parent != parent) button.transform.SetParent(parent, false);
            if (button.gameObject.activeSelf != show) button.gameObject.SetActive(show);
            if (show) SetInteractable(button, interactable);
        }

        private static void SetInteractable(Button button, bool interactable)
        {
            if (button == null) return;
            if (button.interactable != interactable) button.interactable = interactable;

            TMP_Text label = LabelOf(button);
            if (label != null)
            {
                float alpha = interactable ? 1f : Faded.a;
                if (!Mathf.Approximately(label.alpha, alpha)) label.alpha = alpha;
            }
        }

        /// <summary>The box for a typed amount: whole numbers, six digits at most.</summary>
        private static InputField MakeBox(Transform parent)
        {
            GameObject made = GUIManager.Instance.CreateInputField(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                InputField.ContentType.IntegerNumber, "...", 18, 72f, 30f);
            made.name = "PortionControl_Box";
            made.transform.localScale = Vector3.one;
            made.transform.localRotation = Quaternion.identity;

            var rect = (RectTransform)made.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(72f, 30f);
            Vector3 at = rect.localPosition;
            rect.localPosition = new Vector3(at.x, at.y, 0f);

            InputField field = made.GetComponent<InputField>();
            // At most six characters, so 999999 is the largest a box of positive whole numbers can
            // take.
            field.characterLimit = 6;
            // Only notes the text here. Update and BeforeGameKeys apply it, while the dialog is
            // known to be open.
            field.onValueChanged.AddListener(text => typed = text);
            return field;
        }

        /// <summary>A button and the width it gets in its row.</summary>
        private struct Placed
        {
            internal Button Button;
            internal float Width;

            internal Placed(Button button, float width) { Button = button; Width = width; }
        }
    }
}
