/*
 * Shows a panel of the items found in containers near the local player, with a rail of grouping
 * rows on the left and a grid of item thumbnails on the right. Build creates every widget once and
 * leaves the panel hidden, and SetShown opens or closes it. While it is open, Refresh runs per
 * tick: it handles keys, applies typed filter words after a short pause, and rescans the chests
 * once a second or whenever the settings change. A scan that finds different kinds, or different
 * counts while sorting by count, rebuilds the lists; otherwise it only repaints the counts and
 * stars already shown. A click or drag on a cell builds a DragItem from the latest survey and
 * hands it to Drag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using DrareVex.Catalogue;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    // The drawer: everything in chests nearby, each thumbnail carrying its
    // count. A click or a drag hands the item on to the loadout.
    internal static class Drawer
    {
        /// <summary>
        /// Panel size in pixels. Build passes both values to CreateWoodpanel and to Ui.Place.
        /// </summary>
        internal const float Width = 640f;
        internal const float Height = 760f;

        /// <summary>
        /// Pixel positions measured from the panel's top left. The rail runs from y 88 and the grid
        /// from GridY, both down to GridBottom, so the grid's scroll view is 670 − 126 = 544 high.
        /// </summary>
        private const float Left = 20f, Top = 54f, RailWidth = 170f, RailRowHeight = 24f,
            ResultsX = 198f, ResultsWidth = 422f,
            ControlsY = 90f, GridY = 126f, GridBottom = 670f,
            CellSize = 60f, CellGap = 6f;
        /// <summary>
        /// Six 60-pixel cells with five 6-pixel gaps take 390 pixels, which fits inside the
        /// 422-pixel ResultsWidth.
        /// </summary>
        private const int Columns = 6;
        /// <summary>
        /// SearchPause is the number of seconds after the last keystroke before a filter word
        /// applies, and ScanEvery is the number of seconds between periodic scans. RowsPerNotch
        /// makes the wheel step (60 + 6) × 2 = 132, which Keys passes to DrawerUi.Wheel.
        /// </summary>
        private const float SearchPause = 0.25f, ScanEvery = 1f,
            RowsPerNotch = 2f;

        /// <summary>
        /// Handed to DrawerItems.Read so that each kind can be marked as a favourite by name.
        /// </summary>
        private static readonly Func<string, bool> Favourite = name => Favorites.List.Has(name);
        /// <summary>
        /// Both colours are turned into hex once, for the rich-text colour tags in the count line
        /// and the section headings.
        /// </summary>
        private static readonly string PlainHex = ColorUtility.ToHtmlStringRGB(Ui.Plain);
        private static readonly string QuietHex = ColorUtility.ToHtmlStringRGB(Ui.Quiet);

        /// <summary>
        /// The grid's and the rail's scroll views, which the wheel drives together. The array is
        /// empty until Build runs, so a wheel notch before then has nothing to move.
        /// </summary>
        private static ScrollRect[] scrolls = new ScrollRect[0];
        /// <summary>
        /// One entry per cell in the grid now shown. RenderGrid rebuilds the list, and the
        /// count-only Paint walks it.
        /// </summary>
        private static readonly List<Thumb> Thumbs = new List<Thumb>();
        /// <summary>
        /// Passed to DrawerUi.SetChoices together with the new labels each time the grid is drawn.
        /// Build empties both lists.
        /// </summary>
        private static readonly List<string> GroupShown = new List<string>();
        private static readonly List<string> SortShown = new List<string>();
        /// <summary>
        /// The options behind the dropdown entries last shown. GroupPicked and SortPicked map a
        /// dropdown index back to an id through them.
        /// </summary>
        private static List<GroupOption> groupOptions = new List<GroupOption>();
        private static List<SortOption> sortOptions = new List<SortOption>();
        /// <summary>
        /// The sort id of the last grid drawn. Scan checks it for "count", because with that sort a
        /// change in counts can reorder the cells.
        /// </summary>
        private static string sortShownId = "progression";
        /// <summary>
        /// The latest result of DrawerItems.Read. Rendering, painting, hovering and dragging all
        /// look kinds up in it by key.
        /// </summary>
        private static DrawerSurvey survey = new DrawerSurvey();
        /// <summary>
        /// The Settings.Version at the last scan. Starting at -1 makes the first Refresh scan.
        /// </summary>
        private static int shownSettings = -1;
        /// <summary>
        /// The unscaled time at which the typed filter takes effect, or -1 when nothing is waiting.
        /// </summary>
        private static float searchDue = -1;

        /// <summary>
        /// Holds one cell's changeable parts so a repaint can update the count, star and fading
        /// without rebuilding the cell.
        /// </summary>
        private sealed class Thumb
        {
            /// <summary>
            /// The survey key used to find this cell's kind again at paint time.
            /// </summary>
            internal string Key;
            internal Text Count;
            internal GameObject Star;
            internal Image Icon;
            /// <summary>
            /// Whether the icon is currently faded out for a zero count, so its colour is only
            /// written when that changes.
            /// </summary>
            internal bool Grey;
            // -1, so the first paint always writes.
            internal int CountShown = -1;
        }

        /// <summary>
        /// Null until Build runs. Shown, SetShown and Refresh all return early without it.
        /// </summary>
        private static GameObject panel;
        private static RectTransform rail, grid;
        private static ScrollRect gridScroll;
        private static InputField searchBox;
        private static Text whereText;
        private static UnityEngine.UI.Button clearChip, allChip;
        private static Dropdown groupList, sortList;
        private static Toggle firstBox;
        private static Image hoverIcon;
        private static Text hoverName, hoverWhere, chestsText;
        private static GameObject trueSwitch;
        private static Toggle trueBox;
        private static Text trueLabel;

        // Nothing changed since it was drawn, so a tick has nothing to redo.
        private static string shownKeys;
        // Redrawn on the next Update whatever the tick finds changed.
        private static bool renderDue, scanDue;
        /// <summary>
        /// The unscaled time at which Refresh next scans, even when nothing asked for a scan.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Set when F is pressed. The next call to Keys then selects and activates the search box.
        /// </summary>
        private static bool focusSearch;
        /// <summary>
        /// The key of the cell under the pointer, and whether that cell was drawn from the player's
        /// own items. Scan and RenderGrid use these to refresh or clear the hover line.
        /// </summary>
        private static string hovered;
        private static bool hoveredOwn;
        // The view shown now and the character it belongs to.
        private static object viewFor;
        /// <summary>
        /// Created lazily by ViewNow, and replaced whenever the profile or player changes.
        /// </summary>
        private static DrawerView view;

        internal static bool Shown => panel != null && panel.activeSelf;

        /// <summary>
        /// Tears down any earlier panel, resets all pending state, then lays out the title, the
        /// true-counts switch, the search box, the rail, the chips, the dropdowns, the grid and the
        /// bottom lines. It finishes with the panel hidden.
        /// </summary>
        internal static void Build(Transform windowRoot, float x, float y)
        {
            // Destroying the old panel keeps a second Build from leaving a duplicate panel under
            // the window.
            if (panel != null) UnityEngine.Object.Destroy(panel);
            Thumbs.Clear();
            GroupShown.Clear();
            SortShown.Clear();
            survey = new DrawerSurvey();
            shownKeys = null;
            focusSearch = scanDue = renderDue = false;
            searchDue = -1;
            hovered = null;
            // -1 makes the next Refresh scan, whatever the settings version is.
            shownSettings = -1;

            var manager = GUIManager.Instance;
            // Anchored at the top left, so the x and y handed to Ui.Place count from the window's
            // top-left corner.
            panel = manager.CreateWoodpanel(windowRoot,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Width, Height, false);
            panel.name = "Outfitter_Drawer";
            Ui.Place(panel, x, y, Width, Height);
            Transform p = panel.transform;

            Ui.Label(p, "Nearby items", Left, 12f, 300f, 34f, 22, TextAnchor.MiddleLeft, Ui.Orange, true);
            // Top right, beside the title.
            trueSwitch = Ui.Box("Outfitter_TrueCounts", p, Width - Left - 140f, 14f, 140f, 30f);
            trueBox = DrawerUi.Checkbox(trueSwitch.transform, 0f, 4f);
            trueBox.onValueChanged.AddListener(on => Module.Guard("switching true counts",
                () => TrueCountsSwitched(on)));
            trueLabel = Ui.Label(trueSwitch.transform, "True counts", 28f, 0f, 112f, 30f, 15,
                TextAnchor.MiddleLeft, Ui.Plain);
            // The label is made clickable so that clicking the word flips the box the same way
            // clicking the box does. Setting isOn fires the box's listener and reaches
            // TrueCountsSwitched.
            trueLabel.raycastTarget = true;
            Clicks trueSwitchClicks = trueLabel.gameObject.AddComponent<Clicks>();
            trueSwitchClicks.Lights = false;
            trueSwitchClicks.OnLeft = () =>
            {
                // Checking interactable keeps the word from flipping the box while ShowTrueSwitch
                // has it disabled, which is the case when chests do not leave one behind.
                if (trueBox.interactable) trueBox.isOn = !trueBox.isOn;
            };
            // Hovering the word explains the switch in the hover line.
            trueSwitchClicks.OnEnter = ShowTrueHint;
            trueSwitchClicks.OnExit = () =>
            {
                // When the pointer leaves the word, the plain hint comes back, unless a cell has
                // taken the hover line in the meantime.
                if (hovered == null) ShowHint();
            };

            GameObject input = manager.CreateInputField(p, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.Standard, "Filter", 16, 142f, 30f);
            Ui.Place(input, Left, Top, 142f, 30f);
            searchBox = input.GetComponent<InputField>();
            // Filter words are capped at 40 characters.
            searchBox.characterLimit = 40;
            searchBox.lineType = InputField.LineType.SingleLine;
            // Each keystroke only stores the word and pushes the apply time back. Refresh draws
            // the result once typing pauses.
            searchBox.onValueChanged.AddListener(text => Module.Guard("filtering the nearby items",
                () => Typed(text)));
            // A marker for the F key, which Keys uses to focus the search box.
            Ui.Label(p, "F", Left + RailWidth - 26f, Top, 24f, 30f, 14, TextAnchor.MiddleCenter, Ui.Quiet, true);

            // The rail's scroll view runs from y 88 down to GridBottom, a height of 670 − 88 =
            // 582.
            rail = DrawerUi.Scroll("Outfitter_DrawerList", p,
                Left, 88f, RailWidth, GridBottom - 88f, out ScrollRect railScroll);
            DrawerUi.List(rail, 0f);
            // The chip words are measured rather than picked, so the count
            // line is kept clear of both chips.
            float chipWidth = Controls.ClusterWidth(Ui.Room, new[] { "Show All ×", "\"abcdefgh…\" ×" }, 13, 0f);
            // The count line gets whatever width the two chips leave. With chips 90 wide, for
            // example, it gets 422 − 180 − 14 = 228.
            whereText = Ui.Label(p, string.Empty, ResultsX, 56f, ResultsWidth - 2f * chipWidth - 14f, 26f, 18,
                TextAnchor.MiddleLeft, Ui.Quiet);
            whereText.supportRichText = true;
            whereText.resizeTextForBestFit = true;
            whereText.resizeTextMinSize = 12;
            whereText.resizeTextMaxSize = 18;
            // Chips that clear the filter and show every item.
            clearChip = DrawerUi.Chip(p, Width - Left - 2f * chipWidth - 4f, Top, chipWidth, 28f,
                () => Module.Guard("clearing the drawer's filter", ClearQuery));
            // The Show All chip sits flush with the right margin, and the filter chip sits left of
            // it with a 4-pixel gap.
            allChip = DrawerUi.Chip(p, Width - Left - chipWidth, Top, chipWidth, 28f,
                () => Module.Guard("showing every nearby item", ShowAll));
            DrawerUi.SetChip(allChip, "Show All ×");
            // Both chips start hidden. RenderGrid shows the filter chip only when a filter is set,
            // and the Show All chip only when the results are narrowed.
            clearChip.gameObject.SetActive(false);
            allChip.gameObject.SetActive(false);

            // The group and sort dropdowns.
            Ui.Label(p, "Group", ResultsX, ControlsY, 46f, 30f, 15, TextAnchor.MiddleLeft, Ui.Quiet);
            groupList = DrawerUi.Dropdown(p, ResultsX + 46f, ControlsY, 128f, 30f, rowsHigh: 220f);
            groupList.onValueChanged.AddListener(index => Module.Guard(
                "grouping the nearby items", () => GroupPicked(index)));
            Ui.Label(p, "Sort", ResultsX + 46f + 128f + 8f, ControlsY, 36f, 30f, 15,
                TextAnchor.MiddleLeft, Ui.Quiet);
            sortList = DrawerUi.Dropdown(p, ResultsX + 46f + 128f + 8f + 36f, ControlsY, 110f, 30f,
                rowsHigh: 200f);
            sortList.onValueChanged.AddListener(index => Module.Guard(
                "sorting the nearby items", () => SortPicked(index)));
            // Favourites first, to the right of the sort box.
            firstBox = DrawerUi.Checkbox(p, 534f, 94f);
            // Setting the box without notify keeps Build from calling FirstSwitched. RenderGrid
            // later sets the box from the view.
            firstBox.SetIsOnWithoutNotify(true);
            firstBox.onValueChanged.AddListener(on => Module.Guard(
                "switching favorites first", () => FirstSwitched(on)));
            // The star, when there is one, before the word.
            Sprite starSprite = DrawerUi.Star();
            // With the star sprite, the icon sits at x 560 and the word starts 20 pixels later at
            // 580. Without the sprite, a text "*" inside the word stands in for it.
            float firstWordAt = 560f;
            if (starSprite != null) { DrawerUi.Icon(p, starSprite, firstWordAt, 96f, 18f); firstWordAt += Left; }
            Text firstWord = Ui.Label(p, starSprite != null ? "First" : "* First", firstWordAt, ControlsY,
                Width - Left - firstWordAt, 30f, 15, TextAnchor.MiddleLeft, Ui.Plain);
            firstWord.raycastTarget = true;
            Clicks firstWordClicks = firstWord.gameObject.AddComponent<Clicks>();
            firstWordClicks.Lights = false;
            // Clicking the word flips the box, which fires its listener and so reaches
            // FirstSwitched.
            firstWordClicks.OnLeft = () => { firstBox.isOn = !firstBox.isOn; };

            grid = DrawerUi.Scroll("Outfitter_DrawerItems", p,
                ResultsX, GridY, ResultsWidth, GridBottom - GridY, out gridScroll);
            DrawerUi.List(grid, 4f);
            // The wheel scrolls these two scroll views, the grid and the rail.
            scrolls = new[] { gridScroll, railScroll };

            // The hover line and the chests line along the bottom.
            hoverIcon = DrawerUi.Icon(p, null, Left, 676f, 40f);
            hoverName = Ui.Label(p, string.Empty, 68f, 674f, Width - 68f - Left, 22f, 15,
                TextAnchor.MiddleLeft, Ui.Plain);
            hoverName.resizeTextForBestFit = true;
            hoverName.resizeTextMinSize = 11;
            hoverName.resizeTextMaxSize = 15;
            hoverWhere = Ui.Label(p, string.Empty, 68f, 696f, Width - 68f - Left, 20f, 13,
                TextAnchor.MiddleLeft, Ui.Quiet);
            chestsText = Ui.Label(p, string.Empty, Left, 722f, Width - 2f * Left, 22f, 13,
                TextAnchor.MiddleLeft, Ui.Quiet);
            chestsText.resizeTextForBestFit = true;
            chestsText.resizeTextMinSize = 10;
            chestsText.resizeTextMaxSize = 13;

            // A fresh filter each run, as the catalogue's own.
            ViewNow().Query = string.Empty;
            // The panel stays hidden until SetShown(true), so Build alone never puts it on screen.
            panel.SetActive(false);
        }

        /// <summary>
        /// Showing is limited by Settings.Drawer, so the panel never opens while that setting is
        /// off.
        /// </summary>
        internal static void SetShown(bool shown)
        {
            if (panel == null) return;
            shown &= Settings.Drawer.Value;
            // A request for the state the panel is already in changes nothing, except that asking
            // to show an open panel marks a scan as due.
            if (panel.activeSelf == shown) { scanDue |= shown; return; }
            panel.SetActive(shown);
            // Any hover that was held is dropped, because the cells under the pointer are about to
            // appear or disappear.
            hovered = null;
            // A search box must not keep typing about chests nobody opened.
            focusSearch = false;
            if (!shown) return;
            Player player = Player.m_localPlayer;
            // With no local player the scan is only marked as due. Refresh also waits for a player
            // before it does anything.
            if (player == null) { scanDue = true; return; }
            // Opening the panel scans and draws at once, so it never shows stale contents for the
            // first second.
            Scan(player, Time.unscaledTime);
            Render();
            ScrollToTop();
        }

        /// <summary>
        /// Per-tick driver. It handles keys, applies a paused filter word, rescans when due, and
        /// then performs any draw that a scan or drag left pending. It does nothing while the panel
        /// is hidden, there is no player, or a popup is showing.
        /// </summary>
        internal static void Refresh(Player player)
        {
            if (panel == null || !panel.activeSelf || player == null || Popup.Showing) return;
            // Switching the drawer setting off hides the open panel on the next tick.
            if (!Settings.Drawer.Value) { SetShown(false); return; }
            Keys();
            float now = Time.unscaledTime;
            // Each keystroke moves searchDue later. Keys at t = 10.0 and 10.1, for example, apply
            // the word at 10.35.
            if (searchDue >= 0 && now >= searchDue)
            {
                searchDue = -1;
                DrawerView shown = ViewNow();
                // Picked words could hide what the new filter finds; only when
                // the filter is what changed, so reopening the drawer keeps its
                // pick.
                if (shown.Query.Length > 0 && shown.Pick.Pick != Pick.All)
                    shown.Pick = Selection.All;
                Render();
                ScrollToTop();
            }
            // Any settings change forces a scan on this tick rather than waiting for the next
            // periodic one.
            if (Settings.Version != shownSettings) scanDue = true;
            // When no scan is requested, chests are rescanned at most once every ScanEvery
            // seconds.
            if (scanDue || now >= nextScan) Scan(player, now);
            // Held while a drag is in flight, so the cell under it does not
            // vanish; the deferred draw runs when it lets go.
            if (renderDue && Drag.Current == null) Render();
        }

        // Drops everything the drawer read.
        internal static void Forget()
        {
            // The panel objects and the per-character view survive. Only the data that was read
            // and any pending work are dropped.
            if (panel != null) panel.SetActive(false);
            survey = new DrawerSurvey();
            DrawerItems.Forget();
            Thumbs.Clear();
            shownKeys = null;
            focusSearch = scanDue = renderDue = false;
            searchDue = -1;
            hovered = null;
        }

        /// <summary>
        /// Handles the F key for the search box, hands keyboard selection back from closed
        /// dropdowns, and passes wheel notches to the scroll views.
        /// </summary>
        private static void Keys()
        {
            // The F press only counts while no text field is taking input, so typing an F into a
            // box does not jump to the search.
            if (focusSearch) { focusSearch = false; searchBox.Select(); searchBox.ActivateInputField(); }
            else if (ZInput.GetKeyDown(KeyCode.F) && !Ui.Typing()) focusSearch = true;

            // The roots give the keyboard back when they close, or Backspace
            // would be eaten for the rest of the run.
            EventSystem events = EventSystem.current;
            GameObject picked = events != null ? events.currentSelectedGameObject : null;
            // Selection is cleared only while both dropdowns are closed, so a list being browsed
            // keeps its selection.
            if (picked != null && (picked == groupList.gameObject || picked == sortList.gameObject)
                && !DrawerUi.Expanded(groupList) && !DrawerUi.Expanded(sortList))
                events.SetSelectedGameObject(null);

            // An open dropdown owns the wheel's notches.
            float wheel = ZInput.GetMouseScrollWheel();
            // Both scroll views receive the notch with a step of 132 pixels, that is, two rows of
            // cells.
            if (wheel != 0f && !DrawerUi.Expanded(groupList) && !DrawerUi.Expanded(sortList))
                DrawerUi.Wheel(wheel, (CellSize + CellGap) * RowsPerNotch, scrolls);
        }

        /// <summary>
        /// Reads the nearby chests, the carried items and the lendable stand items into a new
        /// survey, then writes the chests line. It then decides between a full redraw, which is
        /// marked as due, and a repaint of the cells already shown.
        /// </summary>
        private static void Scan(Player player, float now)
        {
            scanDue = false;
            // The next periodic scan is timed from this scan, so a forced scan also pushes the
            // periodic one back.
            nextScan = now + ScanEvery;
            shownSettings = Settings.Version;
            // The biome data is built lazily, on the first scan that finds it missing.
            if (!Biomes.Built) Biomes.Build(line => Module.Log.LogInfo(line));
            ChestRules rules = Settings.ChestRules();

            // With SetUpChestsOnly, each chest carries a test of which items its setup gives.
            // Otherwise Gives stays null.
            bool refillOnly = Settings.Fetch.Value == FetchFrom.SetUpChestsOnly;
            var chests = new List<DrawerChest>();
            int reserved = 0;
            foreach (Container found in ChestFinder.Find(player.transform.position, rules, true))
            {
                // Reserved chests are left out unless the rules allow them, but they are counted
                // so the chests line can mention them.
                if (!rules.UseReserved && ChestReserve.IsReserved(found)) { reserved++; continue; }
                // A chest another player has open is skipped unless it can be shared.
                if (ChestFinder.OpenElsewhere(found) && !ChestShare.CanShare(found)) continue;
                Inventory inventory = found.GetInventory();
                // A container that returns no inventory is skipped.
                if (inventory == null) continue;
                chests.Add(new DrawerChest
                {
                    Items = inventory.GetAllItems(),
                    Gives = refillOnly ? SetUpFor(found) : null
                });
            }

            // The player's own inventory joins the survey only while DrawerCarried is on.
            // Otherwise Read receives null for it.
            bool carried = Settings.DrawerCarried.Value;
            // The previous survey is kept so that CountsChanged can compare it with the new one.
            DrawerSurvey lastSurvey = survey;

            // What the stands nearby would lend for the picked loadout, shown
            // in the drawer too.
            Loadouts.Loadout pick = LoadoutWindow.Picked;
            Stands.IStand stand = Stands.StandJob.WindowStand(pick, player.transform.position);
            List<ItemDrop.ItemData> lendable = Stands.StandJob.LendableItems(player.transform.position, pick, stand);
            // Stand lending is treated as shown whenever LendableItems returns a list, even an
            // empty one. The lend range is then put into the chests line; otherwise the line gets
            // 0.
            bool standsShown = lendable != null;
            bool trueCounts = Settings.TrueCounts.Value;
            survey = DrawerItems.Read(
                chests,
                carried ? player.GetInventory().GetAllItems() : null,
                lendable, Game.m_worldLevel, Favourite, rules.LeaveOne,
                trueCounts);
            chestsText.text = DrawerItems.ChestsLine(survey.Chests, reserved, rules.Range, carried, rules.LeaveOne,
                refillOnly, trueCounts, standsShown ? Stands.StandSettings.LendRange.Value : 0f);
            ShowTrueSwitch(rules.LeaveOne);

            // A changed key set marks a full draw as due. When Scan runs from Refresh, the draw
            // happens later in the same tick; when it runs from SetShown, Render follows straight
            // after.
            if (survey.Keys != shownKeys) renderDue = true;
            else if (sortShownId == "count" && CountsChanged(lastSurvey, survey)) renderDue = true;
            // The same kinds: only the counts and stars are repainted.
            else Paint();
            // The hover line is rewritten because its counts may have changed. If the hovered kind
            // is gone, ShowHover falls back to the hint.
            if (hovered != null) ShowHover(hovered, hoveredOwn);
            else ShowHint();
        }

        // Shown when the setting allows it; usable only while chests leave
        // one of each item behind.
        private static void ShowTrueSwitch(bool leavesOne)
        {
            // Nothing happens before Build has created the switch.
            if (trueSwitch == null) return;
            bool available = Settings.TrueCountsSwitch.Value;
            if (trueSwitch.activeSelf != available) trueSwitch.SetActive(available);
            // Setting the box without notify keeps it in step with the setting without calling
            // TrueCountsSwitched.
            trueBox.SetIsOnWithoutNotify(Settings.TrueCounts.Value);
            trueBox.interactable = leavesOne;
            // A faint label marks the switch as unusable while chests keep nothing back.
            trueLabel.color = leavesOne ? Ui.Plain : DrawerUi.Faint;
        }

        /// <summary>
        /// Saves the new true-counts choice and marks a scan as due, so the next tick rereads the
        /// counts.
        /// </summary>
        private static void TrueCountsSwitched(bool on)
        {
            // If leaving one has since been turned off, the switch is put back in step with the
            // setting and disabled, and the click is ignored.
            if (!Settings.ChestRules().LeaveOne) { ShowTrueSwitch(false); return; }
            Settings.TrueCounts.Value = on;
            scanDue = true;
            Outfitter.Study.StudyLog.Choice("true counts", on ? "on" : "off");
        }

        /// <summary>
        /// Shows what the switch does in the hover line. The wording depends on whether chests
        /// currently leave one of each item.
        /// </summary>
        private static void ShowTrueHint()
        {
            hoverIcon.enabled = false;
            hoverName.text = Settings.ChestRules().LeaveOne
                ? "True counts: every count includes the one \"Leave one of each item in chests\" keeps back in each chest."
                : "True counts: \"Leave one of each item in chests\" is off, so every count is whole already.";
            // The second line, about what happens when a loadout would take a chest's last item,
            // is shown only while leaving one is on.
            hoverWhere.text = Settings.ChestRules().LeaveOne
                ? "Putting a loadout on that would take a chest's last one " + LastOneSettings.ThenWords(LastOneSettings.AnswerOf(Settings.LastOneAnswer)) + "."
                : string.Empty;
        }

        /// <summary>
        /// Returns the test used for SetUpChestsOnly. An item counts as given when the chest's
        /// setup yields more than zero of it; for example, a setup that gives 0 of some item means
        /// that item is not offered.
        /// </summary>
        private static Func<ItemDrop.ItemData, bool> SetUpFor(Container chest)
        {
            // The chest's own setup decides what it gives; without one,
            // nothing in it does.
            Func<ItemDrop.ItemData, int> fit = Equip.Setups.Reading(chest);
            return fit != null
                ? item => fit(item) > 0
                : item => false;
        }

        // True when some kind is new or its count changed.
        private static bool CountsChanged(DrawerSurvey before, DrawerSurvey after)
        {
            // Only kinds in the new survey are walked, so a kind that merely vanished is not
            // caught here. Scan compares the key strings before calling this.
            foreach (DrawerKind kind in after.Kinds)
            {
                DrawerKind earlier = before.Find(kind.Key);
                if (earlier == null || earlier.Count != kind.Count) return true;
            }
            return false;
        }

        // One view per character: the profile, or the local player before a
        // profile loads.
        private static DrawerView ViewNow()
        {
            // The key is the profile when a game and a profile exist, and the local player
            // otherwise.
            object key = Game.instance != null && Game.instance.GetPlayerProfile() != null
                ? (object)Game.instance.GetPlayerProfile()
                : Player.m_localPlayer;
            // The comparison is by reference. A different profile or player object therefore
            // starts a fresh view, with an empty search box and no pending filter.
            if (view == null || key != viewFor)
            {
                viewFor = key;
                view = new DrawerView();
                if (searchBox != null) searchBox.SetTextWithoutNotify(string.Empty);
                searchDue = -1;
            }

            // The same view object is returned until the character changes, so any edits made to
            // it persist.
            return view;
        }

        /// <summary>
        /// Redraws both lists from the current survey and view, and records which keys were drawn
        /// so Scan can tell whether a later survey changed them.
        /// </summary>
        private static void Render()
        {
            // Nothing is drawn before Build has made the lists.
            if (rail == null || grid == null) return;
            // Rows moving between the lists while a thumbnail is held would
            // let the drop land on whatever drifted under the cursor; let go
            // first, and the tick's deferred draw catches up.
            if (Drag.Current != null) { renderDue = true; return; }
            renderDue = false;
            DrawerView shown = ViewNow();
            // The view is resolved against the survey before either list is drawn from it.
            DrawerItems.Resolve(shown, survey);
            RenderRail(shown);
            RenderGrid(shown);
            // Recorded last, so Scan compares its next survey with what is actually on screen.
            shownKeys = survey.Keys;
        }

        // Applies a new filter word right away rather than on the tick, so
        // switching groups, points or sorting works the word already typed.
        // True when there was one.
        private static bool FlushSearch()
        {
            // The query itself was stored by Typed. Flushing only cancels the pending tick and
            // resets the pick.
            if (searchDue < 0) return false;
            searchDue = -1;
            DrawerView shown = ViewNow();
            // Setting the pick to All when it is already All changes nothing, so this matches
            // Refresh's rule without its extra check.
            if (shown.Query.Length > 0) shown.Pick = Selection.All;
            return true;
        }

        /// <summary>
        /// Stores the trimmed word at once and schedules the draw SearchPause seconds later. A null
        /// text counts as empty.
        /// </summary>
        private static void Typed(string text)
        {
            ViewNow().Query = (text ?? string.Empty).Trim();
            searchDue = Time.unscaledTime + SearchPause;
        }

        // The filter chip's ×: empties the box and the filter.
        private static void ClearQuery()
        {
            // Clearing the box without notify keeps Typed from scheduling another pending draw.
            // The pick in the rail is left as it is.
            searchBox.SetTextWithoutNotify(string.Empty);
            searchDue = -1;
            ViewNow().Query = string.Empty;
            Render();
        }

        /// <summary>
        /// Applies any pending word, widens the pick to every item, and redraws from the top.
        /// </summary>
        private static void ShowAll()
        {
            FlushSearch();
            ViewNow().Pick = Selection.All;
            Render();
            ScrollToTop();
        }

        // The dropdowns report an index into the options last shown.
        private static void GroupPicked(int index)
        {
            // An index outside the options last shown, such as -1, is ignored.
            if (index < 0 || index >= groupOptions.Count) return;
            ViewNow().Group = groupOptions[index].Id;
            // Only the grid is redrawn, because grouping and sorting leave the rail's rows as they
            // are.
            RenderGrid(ViewNow());
        }

        private static void SortPicked(int index)
        {
            if (index < 0 || index >= sortOptions.Count) return;
            ViewNow().Sort = sortOptions[index].Id;
            RenderGrid(ViewNow());
        }

        /// <summary>
        /// Stores the favourites-first choice in the view and redraws the grid only.
        /// </summary>
        private static void FirstSwitched(bool on)
        {
            ViewNow().FavouritesFirst = on;
            RenderGrid(ViewNow());
        }

        private static void ScrollToTop()
        {
            // In Unity, a vertical normalized position of 1 is the top of the content.
            if (gridScroll != null) gridScroll.verticalNormalizedPosition = 1f;
        }

        // ---- the list of words ---------------------------------------------

        private static void RenderRail(DrawerView shownView)
        {
            // Rebuilds every rail row. Headings fold groups of rows; the other rows pick what the
            // grid shows.
            DrawerUi.Clear(rail);
            foreach (DrawerRow row in DrawerItems.Rail(survey, shownView))
            {
                if (row.Heading) Title(row);
                else Row(row, shownView);
            }
        }

        private static void Title(DrawerRow row)
        {
            Image background;
            // A heading row carries the fold arrow and the upper-cased label, both in orange.
            Clicks click = DrawerUi.ListRow(rail, RailRowHeight, out background);
            // The fold arrow, then the heading.
            Arrow(click.transform, row.Open, Ui.Orange);
            Ui.Label(click.transform, row.Label.ToUpperInvariant(), 18f, 0f, 132f, RailRowHeight, 13,
                TextAnchor.MiddleLeft, Ui.Orange, true);
            // The label is copied into a local so the click handler toggles this heading's fold.
            string title = row.Label;
            click.OnLeft = () => TitleClicked(title);
        }

        private static void TitleClicked(string title)
        {
            // A filter word still waiting is applied first, so the redraw below matches the typed
            // word.
            bool flushed = FlushSearch();
            DrawerView shown = ViewNow();
            // When Remove finds nothing, the title is added instead, so each click flips the
            // heading between folded and open.
            if (!shown.Folded.Remove(title)) shown.Folded.Add(title);
            // After a flushed word, both lists are redrawn and the grid scrolls to the top.
            // Otherwise only the rail changes.
            if (flushed) { Render(); ScrollToTop(); } else RenderRail(shown);
        }

        private static void Row(DrawerRow row, DrawerView shownView)
        {
            // The row matching the view's pick is drawn highlighted and does not light up on
            // hover.
            bool own = shownView.Pick.Equals(row.Pick);
            Image background;
            Clicks click = DrawerUi.ListRow(rail, RailRowHeight, out background);
            click.Normal = own ? Ui.RowPicked : Ui.RowPlain;
            click.Lights = !own;
            background.color = click.Normal;
            // Members sit deeper than the rows they belong to.
            float at = row.Member ? 30f : 18f;

            // Rows with an OpenId get their own fold arrow, which folds without picking.
            if (row.OpenId != null)
            {
                GameObject twisty = Arrow(click.transform, row.Open, Ui.Quiet);
                // The arrow only folds; it does not pick the row.
                twisty.GetComponent<Graphic>().raycastTarget = true;
                Clicks arrow = twisty.AddComponent<Clicks>();
                arrow.Lights = false;
                arrow.OnLeft = () => RowClicked(row, true);
            }
            if (row.Favourites)
            {
                Sprite star = DrawerUi.Star();
                // With a star, the word moves 20 pixels right. A member row with a star, for
                // example, starts its word at 30 + 20 = 50.
                if (star != null) { DrawerUi.Icon(click.transform, star, at, 4f, 16f); at += Left; }
            }

            // The word fills the space up to the count column at 120. For the member row with a
            // star, that is 120 − 50 − 2 = 68 pixels. Zero counts are drawn faint.
            Text word = Ui.Label(click.transform, row.Label, at, 0f, 120f - at - 2f, RailRowHeight, row.Member ? 14 : 15,
                TextAnchor.MiddleLeft, row.Count == 0 ? DrawerUi.Faint : Ui.Plain);
            // Long names shrink to the widest size that fits the row rather
            // than being cut off.
            word.resizeTextForBestFit = true;
            word.resizeTextMinSize = 11;
            word.resizeTextMaxSize = row.Member ? 14 : 15;
            // The count sits in a 28-pixel column ending at x 148, and it is brighter on the
            // picked row.
            Ui.Label(click.transform, row.Count.ToString(CultureInfo.InvariantCulture), 120f, 0f, 28f, RailRowHeight, 12,
                TextAnchor.MiddleRight, own ? Ui.Plain : Ui.Quiet);
            click.OnLeft = () => RowClicked(row, false);
        }

        // The arrow folds or unfolds the row's level; a click on the row picks
        // it and opens its level.
        private static void RowClicked(DrawerRow row, bool onTwisty)
        {
            // Arrow clicks and row clicks both apply any pending filter word first.
            bool flushed = FlushSearch();
            DrawerView shown = ViewNow();
            if (row.OpenId != null)
            {
                // An arrow click, or a click on the row already picked, flips its level open or
                // shut. A click on another row always opens its level.
                if (onTwisty || shown.Pick.Equals(row.Pick))
                {
                    if (!shown.Open.Remove(row.OpenId)) shown.Open.Add(row.OpenId);
                }
                else shown.Open.Add(row.OpenId);
            }
            // Picking a row redraws both lists from the top. An arrow click redraws only the rail,
            // unless a flushed word changed the results.
            if (!onTwisty)
            {
                shown.Pick = row.Pick;
                Render();
                ScrollToTop();
            }
            else if (flushed) { Render(); ScrollToTop(); }
            else RenderRail(shown);
        }

        // Every fold uses the game's marker sprite, turned by its state; a
        // text mark stands in where the sprite is absent.
        private static GameObject Arrow(Transform row, bool open, Color color)
        {
            // The sprite is looked up by name on every call. A null result falls through to the
            // text mark.
            Sprite sprite = GUIManager.Instance.GetSprite("map_marker");
            if (sprite != null)
            {
                Image graphic = DrawerUi.Icon(row, sprite, 3f, 6f, 12f);
                // Turned about its centre by whether the fold is open.
                graphic.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                graphic.rectTransform.anchoredPosition = new Vector2(9f, -12f);
                // The open state sets the rotation to 180 degrees, and the folded state to −90.
                graphic.rectTransform.localRotation = Quaternion.Euler(0f, 0f, open ? 180f : -90f);
                graphic.color = color;
                return graphic.gameObject;
            }
            return Ui.Label(row, open ? "−" : "+", 0f, 0f, Left - 2f, RailRowHeight, 15,
                TextAnchor.MiddleCenter, color, true).gameObject;
        }

        // ---- sections and cells --------------------------------------------

        private static void RenderGrid(DrawerView shownView)
        {
            // Rebuilds the dropdowns, sections, cells, count line and chips from
            // DrawerItems.Results. During a drag it only marks the draw as due.
            if (Drag.Current != null) { renderDue = true; return; }
            DrawerUi.Clear(grid);
            // The old cells are destroyed above, so their Thumb handles are dropped with them
            // before new ones are added.
            Thumbs.Clear();
            DrawerShown shownResult = DrawerItems.Results(survey, shownView);

            // The options are replaced together with the dropdown entries, so a later index from
            // either dropdown matches these lists.
            groupOptions = shownResult.GroupOptions;
            sortOptions = shownResult.SortOptions;
            sortShownId = shownResult.SortId;
            DrawerUi.SetChoices(groupList, GroupShown,
                groupOptions.Select(o => o.Label).ToList(), shownResult.GroupIndex);
            DrawerUi.SetChoices(sortList, SortShown,
                sortOptions.Select(o => o.Label).ToList(), shownResult.SortIndex);
            firstBox.SetIsOnWithoutNotify(shownView.FavouritesFirst);

            // When the pick is the player's own items, cells show and drag the player's own item
            // data rather than the sample.
            bool own = shownView.Pick.Equals(DrawerItems.WithYou);
            foreach (DrawerSection section in shownResult.Sections) Section(section, own, shownResult.SortId);
            if (shownResult.Empty != null)
                Ui.Label(DrawerUi.Row(grid, 110f).transform, shownResult.Empty, Left - 12f, 0f,
                    ResultsWidth - 40f, 110f, 15, TextAnchor.UpperLeft, Ui.Quiet);

            // The count line is the whole in bold plain colour, then the total with a plural "s"
            // unless the total is 1. For example, a total of 3 gives "3 items".
            whereText.text = string.Format("<b><color=#{0}>{1}</color></b>  {2} item{3}",
                PlainHex, shownResult.Whole, shownResult.Total,
                shownResult.Total == 1 ? string.Empty : "s");
            string query = shownView.Query;
            clearChip.gameObject.SetActive(query.Length > 0);
            // Words longer than 8 characters are cut to 8 plus an ellipsis. For example,
            // "ironscrap" shows as "ironscra…" ×.
            if (query.Length > 0)
                DrawerUi.SetChip(clearChip, "\"" +
                    (query.Length > 8 ? query.Substring(0, 8) + "…" : query) + "\" ×");
            // Show All appears only when the results are narrowed.
            allChip.gameObject.SetActive(shownResult.Narrowed);
            // The held kind lapsed; its word is not there to hover any more.
            if (hovered != null && survey.Find(hovered) == null) { hovered = null; ShowHint(); }
        }

        /// <summary>
        /// Draws one section: a heading with an optional star and its number of kinds, then a
        /// fixed-column grid block of thumbnails.
        /// </summary>
        private static void Section(DrawerSection section, bool own, string sortId)
        {
            // The heading, with a star for favourites and the count of kinds.
            GameObject headingRow = DrawerUi.Row(grid, 26f);
            // With a star, the heading text starts 22 pixels further right.
            float at = 4f;
            Sprite star = section.Star ? DrawerUi.Star() : null;
            if (star != null) { DrawerUi.Icon(headingRow.transform, star, at, 5f, 18f); at += 22f; }
            Ui.Label(headingRow.transform,
                    section.Heading + "  <size=12><color=#" + QuietHex + ">" + section.Kinds.Count + "</color></size>",
                    at, 0, ResultsWidth - 40f - at, 26f, 16, TextAnchor.LowerLeft, Ui.Orange, true)
                .supportRichText = true;
            // The block grows with its rows, so a section never scrolls
            // inside itself.
            int rowsHigh = (section.Kinds.Count + Columns - 1) / Columns;
            // With 13 kinds, for example, (13 + 5) / 6 gives 3 rows, and the height is 3 × 60 + 2
            // × 6 = 192.
            GameObject block = DrawerUi.Row(grid,
                rowsHigh * CellSize + Math.Max(0, rowsHigh - 1) * 6f);

            GridLayoutGroup layout = block.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(CellSize, CellSize);
            layout.spacing = new Vector2(CellGap, CellGap);
            // A fixed column count makes the layout wrap to a new row every six cells.
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = Columns;

            foreach (DrawerKind kind in section.Kinds) Thumbnail(block.transform, kind, own, sortId);
        }

        private static void Thumbnail(Transform block, DrawerKind kind, bool own, string sortId)
        {
            // A bordered cell with the icon centred in it.
            GameObject cell = Ui.Box("Outfitter_DrawerItem", block, 0f, 0f, CellSize, CellSize, Ui.Cell);
            // The cell's own image takes the pointer, so clicks, drags and hovers land on the
            // cell.
            cell.GetComponent<Image>().raycastTarget = true;

            // The player's own item is used when the pick is theirs and the kind has one;
            // otherwise the kind's sample is used.
            ItemDrop.ItemData icon = own && kind.Own != null ? kind.Own : kind.Sample;
            Image thumb = DrawerUi.Icon(cell.transform, IconOf(icon), 6f, 6f, CellSize - 12f);

            string food = DrawerItems.FoodCorner(kind.Listing, sortId);
            // Food text takes the corner first. Without it, quality shows only above 1, so quality
            // 3 shows "3" and quality 1 shows nothing.
            string corner = food ?? (kind.Quality > 1 ? kind.Quality.ToString(CultureInfo.InvariantCulture) : null);
            if (corner != null)
                Ui.Label(cell.transform, corner, 3f, 1f, CellSize - 6f, 18f, 13,
                    TextAnchor.UpperLeft, Ui.Plain);

            var cellThumb = new Thumb { Key = kind.Key, Icon = thumb };
            cellThumb.Count = Ui.Label(cell.transform, string.Empty, 3f, 38f, CellSize - 6f, 20f, 13,
                TextAnchor.LowerRight, Ui.Plain);

            Sprite star = DrawerUi.Star();
            // Without the star sprite, a gold "*" serves as the star. Either one is shown or
            // hidden by Paint according to the favourite flag.
            cellThumb.Star = star != null
                ? DrawerUi.Icon(cell.transform, star, 41f, 2f, 19f - 2f).gameObject
                : Ui.Label(cell.transform, "*", 42f, -2f, 18f - 2f, 20f, 20, TextAnchor.MiddleRight, DrawerUi.Gold,
                    true).gameObject;

            // The handlers capture the key, not the kind, so a drag or click later looks the kind
            // up in whatever survey is current by then.
            string key = kind.Key;
            cell.AddComponent<DragSource>().Make = () => Item(key, own);
            Clicks clicks = cell.AddComponent<Clicks>();
            clicks.Lights = false;
            clicks.OnLeft = () => Clicked(key, own, false);
            clicks.OnRight = () => Clicked(key, own, true);
            clicks.OnEnter = () => Hover(key, own);
            clicks.OnExit = () => Unhover(key);

            // The thumbnail is registered for later count-only repaints.
            Thumbs.Add(cellThumb);
            // CountShown starts at -1, so this first paint always writes the count.
            Paint(cellThumb, kind);
        }

        // Repaints the cells shown with the latest counts.
        private static void Paint()
        {
            // Cells whose kind is missing from the survey are left as they were.
            foreach (Thumb thumb in Thumbs)
            {
                DrawerKind kind = survey.Find(thumb.Key);
                if (kind != null) Paint(thumb, kind);
            }
        }

        /// <summary>
        /// Writes only what changed since the last paint: the count text, the star's visibility,
        /// and the icon's fading.
        /// </summary>
        private static void Paint(Thumb thumb, DrawerKind kind)
        {
            if (thumb.CountShown != kind.Count)
            {
                thumb.CountShown = kind.Count;
                // DrawerItems.Short writes the count text, but only when the number itself differs
                // from the last one shown.
                thumb.Count.text = DrawerItems.Short(kind.Count);
            }
            if (thumb.Star.activeSelf != kind.Favourite) thumb.Star.SetActive(kind.Favourite);
            bool noneLeft = kind.Count == 0;
            if (thumb.Icon != null && thumb.Grey != noneLeft)
            {
                thumb.Grey = noneLeft;
                // A zero count fades the icon to 35 percent opacity, and any other count restores
                // full white.
                thumb.Icon.color = noneLeft ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
            }
        }

        /// <summary>
        /// Builds the item being handed on from the current survey. It returns null when the key no
        /// longer names a kind.
        /// </summary>
        private static DragItem Item(string key, bool own)
        {
            DrawerKind kind = survey.Find(key);
            if (kind == null) return null;
            // Chooses between the player's own item and the sample by the same rule the cell used
            // for its icon.
            ItemDrop.ItemData item = own && kind.Own != null ? kind.Own : kind.Sample;
            // The variant falls back to 0 when there is no item, and the count is the kind's full
            // count in the survey.
            return new DragItem
            {
                Prefab = kind.Prefab,
                Quality = kind.Quality,
                Variant = item != null ? item.m_variant : 0,
                Count = kind.Count,
                Sample = item,
                Icon = IconOf(item)
            };
        }

        private static void Clicked(string key, bool own, bool right)
        {
            // Clicks are ignored while a drag is in progress.
            if (Drag.Current != null) return;
            // Left clicks may be switched off.
            if (!right && Settings.DrawerClicks.Value == DrawerClick.Nothing) return;
            // Right clicks always go through, but a left click goes through only when DrawerClicks
            // is not Nothing. Nothing is sent when the kind has gone.
            DragItem value = Item(key, own);
            if (value == null) return;
            // When nothing is subscribed to Drag.Clicked, the click has no effect.
            Drag.Clicked?.Invoke(value, right);
        }

        private static void Hover(string key, bool own)
        {
            // The key and source are kept so Scan can rewrite this hover line after later scans.
            hovered = key;
            hoveredOwn = own;
            ShowHover(key, own);
        }

        // Leaving one cell must not wipe a hint another cell already wrote;
        // the next entering cell does that.
        private static void Unhover(string key)
        {
            // A leave event from a cell that no longer holds the hover is ignored.
            if (hovered != key) return;
            hovered = null;
            ShowHint();
        }

        private static void ShowHover(string key, bool own)
        {
            // If the kind has left the survey, the plain hint is shown instead.
            DrawerKind kind = survey.Find(key);
            if (kind == null) { ShowHint(); return; }
            hoverName.text = DrawerItems.HoverLine(kind, survey.Carried, survey.Whole);
            hoverWhere.text = DrawerItems.Describe(kind.Listing);
            Sprite icon = IconOf(own && kind.Own != null ? kind.Own : kind.Sample);
            hoverIcon.sprite = icon;
            // The icon image is hidden when the item has no sprite.
            hoverIcon.enabled = icon != null;
        }

        private static void ShowHint()
        {
            hoverIcon.enabled = false;
            hoverName.text = "Drag an item onto a cell of the loadout.";
            // The click sentence appears only when clicks go to the first free cell.
            hoverWhere.text = Settings.DrawerClicks.Value == DrawerClick.FirstFreeCell
                ? "A click puts it in the first free cell."
                : string.Empty;
        }

        private static Sprite IconOf(ItemDrop.ItemData item)
        {
            Sprite[] icons = item?.m_shared?.m_icons;
            // The variant is clamped into the icon array. For example, variant 5 with 3 icons uses
            // icons[2]. A null item, missing data or an empty array gives null.
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
        }
    }
}
