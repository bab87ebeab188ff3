using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using DrareVex.Catalogue;
using DrareVex.Chests;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    // A Food slot's card: how it picks a food (by its Health/Stamina/Eitr ranges, or one from your
    // list), which it prefers (the most or least of Health, Stamina, Eitr or all three added together),
    // whether its stat or a whole count comes first, a filter and the foods you have nearby or know.
    internal static class FoodPanel
    {
        private const float Left = 20f;
        private const float RowHeight = 34f;
        private const float Gap = 4f;

        private static GameObject panel;
        private static Text subtitle;
        private static Button byStatsButton, fromListButton;
        private static readonly InputField[] froms = new InputField[3], tos = new InputField[3];
        private static Button mostButton, leastButton;
        private static readonly Button[] statButtons = new Button[4];
        private static Button statFirstButton, amountFirstButton;
        private static Text firstHint;
        private static InputField search;
        private static readonly Button[] sortButtons = new Button[4];
        private static readonly string[] SortNames = { "Biome", "Health", "Stamina", "Eitr" };
        private static RectTransform list;
        private static ScrollRect listScroll;
        private static Text nowText, listHint;

        // The game's foods, the world they were read from, the list rows, and what is shown.
        private static List<ItemDrop.ItemData> foods;
        private static object foodsFor;
        private static readonly List<FoodRow> rows = new List<FoodRow>();
        private static string shownRule, shownQuery = string.Empty;
        private static int sortBy;                    // 0 biome, then 1..3 Health/Stamina/Eitr
        private static bool leastFirst;

        // The foods the player carries or has in nearby chests, read every couple of seconds.
        private static HashSet<string> nearby = new HashSet<string>(StringComparer.Ordinal);
        private static float nextNearby;
        private const float NearbyEvery = 2f;

        // The slot being edited, its own preview, the live search; kept so the card is not redrawn for
        // nothing (see Refresh).
        private static LoadoutItem keySlot;
        private static object keyPreview;
        private static string keySearch;

        // The slot this is about.
        private static string loadoutId;
        private static Vector2i cell;

        // A change, saved and shown again, and leaving.
        internal static Action<Vector2i, FoodRule> Changed;
        internal static Action Done;

        // The scroller the wheel turns.
        private static ScrollRect[] wheeled;

        private static FoodRule editing;

        internal static bool Shown => panel != null && panel.activeSelf;

        internal static bool Edits(string id, Vector2i at) =>
            Shown && loadoutId == id && cell.x == at.x && cell.y == at.y;

        internal static bool EditsLoadout(string id) => Shown && loadoutId == id;

        // The card: built once, shown for its own slot.
        internal static void Build(Transform windowRoot, float x, float y, float height)
        {
            // Building again replaces the old card; rows and foods pointed into the destroyed one,
            // so they are dropped and rebuilt on demand.
            if (panel != null) UnityEngine.Object.Destroy(panel);
            rows.Clear();
            foods = null;                         //rebuilt on demand, against the game's items
            foodsFor = null;
            Redraw();
            GUIManager gui = GUIManager.Instance;
            const float width = 640f;

            panel = gui.CreateWoodpanel(windowRoot, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, width, height, false);
            panel.name = "Outfitter_FoodSlot";
            Ui.Place(panel, x, y, width, height);
            Transform root = panel.transform;

            Ui.Label(root, "Food slot", Left, 12f, 300f, RowHeight, 22, TextAnchor.MiddleLeft, Ui.Orange, true);
            {
                float w = Controls.ClusterWidth(Ui.Room, "Done");
                Ui.Help(Ui.Button(root, "Done", width - Left - w, 16f, w, 30f, () => Module.Guard(
                    "closing the food slot", () => Done?.Invoke())),
                    "Closes the food slot's rule (every change is saved already).");
            }

            subtitle = Ui.Label(root, string.Empty, Left, 48f, width - 2f * Left, 40f, 14, TextAnchor.UpperLeft,
                Ui.Plain, false);

            // How it is chosen: by its stats or from a list.
            Ui.Label(root, "Find its food", Left, 92f, 160f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
            {
                float c = Controls.ClusterWidth(Ui.Room, "By its stats", "From a list");
                byStatsButton = Ui.Button(root, "By its stats", 180f, 92f, c, 30f, () => Module.Guard(
                    "a food slot's mode", () => Edit(rule => rule.Mode = FoodMode.ByStats)));
                Ui.Help(byStatsButton, "The slot takes any food whose Health, Stamina and Eitr are in the ranges below (an empty box: any).");
                fromListButton = Ui.Button(root, "From a list", 180f + c + Gap, 92f, c, 30f, () => Module.Guard(
                    "a food slot's mode", () => Edit(rule => rule.Mode = FoodMode.FromList)));
                Ui.Help(fromListButton, "The slot takes one of the foods you tick in the list below (your \"Food Pool\").");
            }

            // The ranges.
            string[] names = { "Health", "Stamina", "Eitr" };
            for (int stat = 0; stat < 3; stat++)
            {
                int index = stat;
                float rowY = 130f + stat * 36f;
                Ui.Label(root, names[stat], Left, rowY, 90f, 30f, 15, TextAnchor.MiddleLeft, Ui.Plain, false);
                froms[stat] = Field(root, 110f, rowY, text => Module.Guard("a food slot's range", () => SetEnd(index, true, text)));
                Ui.Label(root, "to", 196f, rowY, 30f, 30f, 15, TextAnchor.MiddleCenter, Ui.Quiet, false);
                tos[stat] = Field(root, 226f, rowY, text => Module.Guard("a food slot's range", () => SetEnd(index, false, text)));
            }
            Ui.Label(root, "Empty: any. A food meets the slot when every range given holds.",
                320f, 130f, width - Left - 320f, 44f, 13, TextAnchor.UpperLeft, Ui.Quiet, false);

            float firstWidth = Controls.ClusterWidth(Ui.Room, "Its stat", "Amount");
            float firstLeft = Mathf.Min(376f, width - Left - WidgetRules.Across(2, firstWidth, Gap));
            Ui.Label(root, "First", firstLeft - 56f, 176f, 56f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
            statFirstButton = Ui.Button(root, "Its stat", firstLeft, 176f, firstWidth, 30f, () => Module.Guard(
                "a food slot's first", () => Edit(rule => rule.First = FoodFirst.Stat)));
            Ui.Help(statFirstButton, () => string.Format(
                "The food it prefers (Prefer, below) comes first, as long as at least {0} are nearby (or its whole count, if fewer: F1, Outfitter, \"Food slots by stat: at least\"), even when another food would fill its count: 3 Honey glazed chickens before 10 Cooked deer meats.",
                Settings.FoodStatAtLeast.Value));
            amountFirstButton = Ui.Button(root, "Amount", firstLeft + firstWidth + Gap, 176f, firstWidth, 30f, () => Module.Guard(
                "a food slot's first", () => Edit(rule => rule.First = FoodFirst.Amount)));
            Ui.Help(amountFirstButton, "A food that fills its whole count comes first (0.4's way); it prefers by stat only among those.");
            firstHint = Ui.Label(root, string.Empty, 320f, 208f, width - Left - 320f, 30f, 13,
                TextAnchor.MiddleLeft, Ui.Quiet, false);

            // The preference, and of which stat.
            Ui.Label(root, "Prefer", Left, 244f, 90f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
            {
                string[] statNames = { "Health", "Stamina", "Eitr", "All three" };
                float tieWidth = Controls.ClusterWidth(Ui.Room, "Most", "Least"), starWidth = Controls.ClusterWidth(Ui.Room, statNames);
                float ofX = Mathf.Min(110f, width - Left - WidgetRules.Across(statNames.Length, starWidth, Gap));
                mostButton = Ui.Button(root, "Most", 110f, 244f, tieWidth, 30f, () => Module.Guard(
                    "a food slot's preference", () => Edit(rule => rule.Prefer = FoodPrefer.Most)));
                Ui.Help(mostButton, "Of the foods nearby that fit, the slot takes the one with the most of the stat below (his \"Maximize\").");
                leastButton = Ui.Button(root, "Least", 110f + tieWidth + Gap, 244f, tieWidth, 30f, () => Module.Guard(
                    "a food slot's preference", () => Edit(rule => rule.Prefer = FoodPrefer.Least)));
                Ui.Help(leastButton, "Of the foods nearby that fit, the slot takes the one with the least of the stat below (his \"Minimize\").");

                Ui.Label(root, "of", Left, 280f, ofX - Left, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
                for (int stat = 0; stat < statNames.Length; stat++)
                {
                    FoodStat own = (FoodStat)stat;
                    statButtons[stat] = Ui.Button(root, statNames[stat], ofX + WidgetRules.Left(stat, statNames.Length, starWidth, Gap), 280f, starWidth, 30f, () => Module.Guard(
                        "a food slot's preference", () => Edit(rule => rule.Of = own)));
                    Ui.Help(statButtons[stat], stat == 3 ? "Prefers by Health, Stamina and Eitr added together." : "Prefers by " + statNames[stat] + ".");
                }
            }

            // The search and the food list: nearby/known foods, grouped by biome by default, and sortable
            // by one of the three values.
            float listTop = 336f;
            float sortWidth = Controls.ClusterWidth(Ui.Room, SortNames), group = 46f + WidgetRules.Across(SortNames.Length, sortWidth, Gap);
            float fieldWidth = Mathf.Min(160f, width - 2f * Left - 10f - group), groupX = Left + fieldWidth + 10f, sortRowY = listTop - 2f;
            // Below 120 wide the filter would be cramped, so it keeps 160 and the sort row drops
            // below it, pushing the list down one row.
            if (fieldWidth < 120f)
            {
                fieldWidth = 160f;                //too narrow to share: the sort moves down a line
                groupX = Left;
                sortRowY = listTop + 32f;
                listTop += RowHeight;
            }
            GameObject searchObject = gui.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.Standard, "Filter", 15, fieldWidth, 30f);
            Ui.Place(searchObject, Left, 334f, fieldWidth, 30f);
            search = searchObject.GetComponent<InputField>();
            search.characterLimit = 40;
            search.lineType = InputField.LineType.SingleLine;
            search.onValueChanged.AddListener(text => Module.Guard("filtering the foods", Redraw));

            Ui.Label(root, "Sort", groupX, sortRowY, 46f, 30f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
            for (int i = 0; i < SortNames.Length; i++)
            {
                int which = i;
                sortButtons[i] = Ui.Button(root, SortNames[i], groupX + 46f + WidgetRules.Left(i, SortNames.Length, sortWidth, Gap), sortRowY, sortWidth, 30f, () => Module.Guard(
                    "sorting the foods", () => SortBy(which)));
                Ui.Help(sortButtons[i], i == 0 ? "The foods by biome, in the order you reach them." : "The foods by " + SortNames[i] + ", the most first; press it again for the least first.");
            }

            listHint = Ui.Label(root, string.Empty, Left, listTop + 32f, width - 2f * Left, 30f,
                13, TextAnchor.MiddleLeft, Ui.Quiet, false);
            list = DrawerUi.Scroll("Outfitter_Foods", root, Left, listTop + 66f, width - 2f * Left,
                height - listTop - 66f - 70f, out listScroll);
            DrawerUi.List(list, 2f);

            nowText = Ui.Label(root, string.Empty, Left, height - 64f, width - 2f * Left, 44f, 14, TextAnchor.UpperLeft,
                Ui.Plain, false);

            panel.SetActive(false);
        }

        // An input field for one end of a range: a digits-only box that saves when it is left, an empty
        // one meaning open.
        private static InputField Field(Transform root, float x, float y, Action<string> ended)
        {
            GameObject inputObject = GUIManager.Instance.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.IntegerNumber, "any", 15, 80f, 30f);
            Ui.Place(inputObject, x, y, 80f, 30f);
            InputField field = inputObject.GetComponent<InputField>();
            field.characterLimit = 4;
            field.lineType = InputField.LineType.SingleLine;
            field.onEndEdit.AddListener(text => ended(text));
            return field;
        }

        // ---------------------------------------------------------------- show and switch

        internal static void Open(string id, Vector2i at)
        {
            if (panel == null) return;
            loadoutId = id;
            cell = at;
            // Zero makes the next Refresh scan nearby foods at once instead of waiting out the
            // interval.
            nextNearby = 0f;
            Redraw();                             //shows afresh
            if (!panel.activeSelf) panel.SetActive(true);
        }

        internal static void Hide()
        {
            if (panel != null && panel.activeSelf) panel.SetActive(false);
            loadoutId = null;
        }

        // Leaves nothing of a loadout behind.
        internal static void Forget()
        {
            // Hides the card, then drops the food list and its rows, so a later open reads the
            // game's foods afresh.
            Hide();
            foods = null;
            foodsFor = null;
            rows.Clear();
            Redraw();
        }

        // A slot was moved or swapped: the card sits where the slot does.
        internal static void Moved(Loadout moved, GridShape shape, Vector2i from, Vector2i to)
        {
            if (moved == null || shape == null || !Shown || loadoutId != moved.Id) return;

            // When the slot itself moved, the card follows it to the new cell.
            if (cell.x == from.x && cell.y == from.y) cell = to;                                      //it moved
            else if (cell.x == to.x && cell.y == to.y && LoadoutEdit.At(moved, shape, from.x, from.y)?.Food != null)
                cell = from;                      //another food slot took its place

            Redraw();
        }

        private static void Redraw()
        {
            shownRule = null;
            keySlot = null;
            keyPreview = null;
            keySearch = null;
        }

        // A control saves a change to the slot's food rule (a clone of it to change; the card shows it
        // again); switching the mode also starts the preferred stat over.
        private static void Edit(Action<FoodRule> change)
        {
            if (editing == null) return;
            FoodRule next = editing.Clone();
            FoodMode before = next.Mode;
            change(next);
            // Switching between stats and list starts the preferred stat over from the rule's own
            // starting stat; a ranges-based choice of Of makes no sense carried into a list.
            if (next.Mode != before) next.Of = next.StartingStat();

            // Changed fires only on a real difference, so re-entering the same value or clicking
            // the already chosen button saves nothing.
            if (!next.SameAs(editing))
            {
                editing = next;
                Changed?.Invoke(cell, next);
            }
            // The cache is cleared even with no change, so a field holding text the rule rejected
            // is rewritten from the rule.
            Redraw();
        }

        // One end of a stat's range, read from its field: empty opens it, a number is its bound (clamped
        // at 9999); an unusable text shows the rule again. The first range given on a by-stats slot that
        // prefers all three makes that stat the preferred one.
        private static void SetEnd(int stat, bool from, string text)
        {
            int? value = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                int parsed;
                // Invariant culture keeps the number independent of the player's locale. An
                // unparsable text saves nothing and redraws, so the field shows the rule's value
                // again.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    Redraw();
                    return;
                }
                // Bounds stay within 0 to 9999, matching the field's four-character limit; a
                // negative entry becomes 0.
                value = Mathf.Clamp(parsed, 0, FoodRule.MostBound);
            }

            Edit(rule =>
            {
                // Read before the new bound is set: true only when no range was given yet, so just
                // the very first bound entered can pick the preferred stat.
                bool open = !rule.Health.Given && !rule.Stamina.Given && !rule.Eitr.Given;
                FoodRange range = rule.RangeOf((FoodStat)stat);
                range = from ? new FoodRange(value, range.To) : new FoodRange(range.From, value);
                rule.SetRange((FoodStat)stat, range);
                // Only a by-stats slot still preferring all three takes the first ranged stat as
                // its preference. With a health range of 40 as the first bound, Of becomes Health.
                if (open && range.Given && rule.Mode == FoodMode.ByStats && rule.Of == FoodStat.All)
                    rule.Of = (FoodStat)stat;
            });
        }

        // ---------------------------------------------------------------- refresh

        // Shows the slot being edited: its rule, its now and the food list, redrawn only when the slot,
        // the preview, the search or what they show changed.
        internal static void Refresh(Loadout loadout, GridShape shape, object previewNow, Func<LoadoutItem, string> nowOf)
        {
            if (panel == null || !panel.activeSelf) return;

            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f)
            {
                // The one-element array is rebuilt only when the list's scroller was replaced by a
                // rebuild, saving an allocation per wheel turn.
                if (wheeled == null || wheeled[0] != listScroll) wheeled = new[] { listScroll };
                DrawerUi.Wheel(wheel, 102f, wheeled);
            }

            // Chests are scanned only every two seconds, and the list is redrawn only when the set
            // of nearby foods changed.
            if (Time.unscaledTime >= nextNearby)
            {
                nextNearby = Time.unscaledTime + NearbyEvery;
                HashSet<string> near = NearbyFoods();
                if (!near.SetEquals(nearby)) { nearby = near; Redraw(); }
            }

            LoadoutItem slot = loadout != null && shape != null && loadout.Id == loadoutId
                ? LoadoutEdit.At(loadout, shape, cell.x, cell.y) : null;
            FoodRule rule = slot?.Food;
            // The edited cell no longer holds a food slot (another loadout, a cleared cell or a
            // non-food item), so the card closes itself rather than show a stale rule.
            if (rule == null) { Done?.Invoke(); return; }
            // Edit clones this rule rather than changing it, so a control press never alters the
            // loadout until Changed saves it.
            editing = rule;

            // The cache key is compared by reference: slot, preview object and search text. Only
            // when one of them differs is the fuller view string built and compared, so an
            // unchanged card costs three comparisons per frame.
            if (slot != keySlot || previewNow != keyPreview || search.text != keySearch)
            {
                keySlot = slot;
                keyPreview = previewNow;
                keySearch = search.text;
                // The view string holds everything the card shows, so equal keys with a changed
                // rule, count, now text, first-choice or setting still redraw. Fingerprint leaves
                // out First, so it is added here.
                string view = Fingerprint(rule) + "|" + search.text + "|" + slot.Count
                    + "|" + (nowOf != null ? nowOf(slot) : null) + "|" + rule.First + "|" + Settings.FoodStatAtLeast.Value;
                if (view != shownRule)
                {
                    shownRule = view;
                    subtitle.text = loadout.Name + ": "
                        + Capital(rule.Describe(Messages.FoodName)) + ", "
                        + (rule.First == FoodFirst.Amount ? "a whole count first" : "its stat first") + ".";

                    Ui.SetChoice(byStatsButton, rule.Mode == FoodMode.ByStats, true);
                    Ui.SetChoice(fromListButton, rule.Mode == FoodMode.FromList, true);

                    for (int stat = 0; stat < 3; stat++)
                    {
                        FoodRange range = rule.RangeOf((FoodStat)stat);
                        bool live = rule.Mode == FoodMode.ByStats;   //a list ignores the ranges
                        SetField(froms[stat], range.From, live);
                        SetField(tos[stat], range.To, live);
                    }

                    Ui.SetChoice(mostButton, rule.Prefer == FoodPrefer.Most, true);
                    Ui.SetChoice(leastButton, rule.Prefer == FoodPrefer.Least, true);
                    Ui.SetChoice(statFirstButton, rule.First == FoodFirst.Stat, true);
                    Ui.SetChoice(amountFirstButton, rule.First == FoodFirst.Amount, true);
                    firstHint.text = rule.First == FoodFirst.Stat
                        ? string.Format("Its preferred food, if at least {0} are nearby.", Mathf.Min(Mathf.Max(1, Settings.FoodStatAtLeast.Value), slot.Count))
                        : "A food that fills its count, then its preference.";
                    for (int stat = 0; stat < statButtons.Length; stat++)
                        Ui.SetChoice(statButtons[stat], (int)rule.Of == stat, true);

                    ShowList(rule);

                    nowText.text = (nowOf != null ? nowOf(slot) : null) ?? string.Empty;
                }
            }
        }

        private static void SetField(InputField field, int? value, bool live)
        {
            // A focused field is not overwritten, so the refresh never disturbs what the player is
            // typing; its text is set without notifying, so no end-edit save fires.
            if (!field.isFocused)
            {
                string text = value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
                if (field.text != text) field.SetTextWithoutNotify(text);
            }
            field.interactable = live;
            CanvasGroup group = field.GetComponent<CanvasGroup>();
            // The CanvasGroup is added the first time only; dimming to 0.35 shows that a list slot
            // ignores the ranges.
            if (group == null) group = field.gameObject.AddComponent<CanvasGroup>();
            group.alpha = live ? 1f : 0.35f;
        }

        // The food list: the search narrows by name, only the foods ticked, nearby or known show; a list
        // slot ticks the foods it may take, a by-stats slot ticks and colours those meeting the ranges.
        private static void ShowList(FoodRule rule)
        {
            // The rows are rebuilt when none exist or the game's item database object was
            // replaced, as happens on entering another world; the reference is compared, not the
            // contents.
            if (foods == null || foodsFor != ObjectDB.instance) MakeRows();

            string query = search.text?.Trim() ?? string.Empty;
            bool fromList = rule.Mode == FoodMode.FromList;
            int meeting = 0, shown = 0;
            FoodRow heading = null;
            bool groupHas = false;
            foreach (FoodRow row in rows)
            {
                // A heading is decided only once its group has been scanned: the previous heading
                // shows just when at least one row under it showed.
                if (row.IsHeading) { ShowHeading(heading, groupHas); heading = row; groupHas = false; continue; }
                bool show = (query.Length == 0 || row.Name.text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    && Known(row, rule);
                if (row.Root.activeSelf != show) row.Root.SetActive(show);
                if (!show) continue;

                shown++;
                groupHas = true;
                bool ticked = rule.Foods.Contains(row.Prefab), fits = FoodFits(rule, row.Template);
                if (fits && !fromList) meeting++;
                // A by-stats slot's tick means the food meets the ranges and cannot be clicked;
                // only a list slot's tick edits the rule.
                row.Tick.SetIsOnWithoutNotify(fromList ? ticked : fits);  //by-stats: "it would be eaten now"
                row.Tick.interactable = fromList;
                row.Name.color = fromList ? (ticked ? Ui.Plain : Ui.Quiet) : (fits ? Ui.Good : Ui.Quiet);
            }
            // The loop handles each heading when the next one comes, so the final group's heading
            // needs this call.
            ShowHeading(heading, groupHas);   //the last group

            // Ordering runs after visibility so sibling indices also reset hidden rows; in biome
            // order rows go back to the order they were built in.
            Order();
            for (int i = 0; i < sortButtons.Length; i++) Ui.SetChoice(sortButtons[i], i == sortBy, true);

            string sorting = sortBy == 0 ? "by biome"
                : "by " + SortNames[sortBy] + ", " + (leastFirst ? "the least" : "the most") + " first",
                 listed = "Listed: foods you have nearby or know the recipe of";
            listHint.text = (fromList
                ? string.Format("Tick the foods it may take ({0} ticked, {1} at most). ", rule.Foods.Count, FoodRule.MostFoods)
                : string.Format("{0} of these {1} meet the ranges (green). ", meeting, shown)) + listed + ", " + sorting + ".";
        }

        // A biome heading, kept while its rows show and the list is grouped.
        private static void ShowHeading(FoodRow heading, bool has)
        {
            // Headings show only in the biome order; any stat sort mixes biomes, so every heading
            // hides.
            bool show = heading != null && has && sortBy == 0;
            if (heading != null && heading.Root.activeSelf != show) heading.Root.SetActive(show);
        }

        // Whether the food is listed: it is ticked, one is nearby, or its recipe is known.
        private static bool Known(FoodRow row, FoodRule rule)
        {
            // Nearby and known foods are matched by the item's shared name token, while ticked
            // foods are matched by prefab name.
            string name = row.Template.m_shared.m_name;
            Player player = Player.m_localPlayer;
            return rule.Foods.Contains(row.Prefab) || nearby.Contains(name) || (player != null && player.IsRecipeKnown(name));
        }

        // The foods the player carries or has in chests in reach, by item name.
        private static HashSet<string> NearbyFoods()
        {
            HashSet<string> near = new HashSet<string>(StringComparer.Ordinal);
            Player player = Player.m_localPlayer;
            if (player == null) return near;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (FoodIs(item)) near.Add(item.m_shared.m_name);

            // Chests are included only when they are non-null and have an inventory; the player's
            // own inventory is read first.
            foreach (Container chest in ChestFinder.Find(player.transform.position, Settings.ChestRules(), false))
            {
                Inventory bag = chest != null ? chest.GetInventory() : null;
                if (bag == null) continue;
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                    if (FoodIs(item)) near.Add(item.m_shared.m_name);
            }
            return near;
        }

        private static void SortBy(int by)
        {
            // Pressing the same stat sort again flips between most and least first; Biome has no
            // direction, and choosing another sort starts at the most.
            if (by == sortBy && by != 0) leastFirst = !leastFirst;
            else { sortBy = by; leastFirst = false; }
            Redraw();
        }

        // Biome order as they came, else the pressed sort, descending unless the button was pressed again.
        private static void Order()
        {
            if (sortBy == 0)
            {
                for (int i = 0; i < rows.Count; i++) rows[i].Root.transform.SetSiblingIndex(i);
                return;
            }

            FoodStat stat = (FoodStat)(sortBy - 1);
            int placed = 0;
            // Headings are skipped and keep the indices after the food rows; they are hidden under
            // a stat sort. Ties in the stat fall back to name order.
            foreach (FoodRow row in rows.Where(each => !each.IsHeading)
                .OrderBy(each => leastFirst ? Value(each.Template, stat) : -Value(each.Template, stat))
                .ThenBy(each => each.Name.text, StringComparer.Ordinal))
                row.Root.transform.SetSiblingIndex(placed++);
        }

        // The list rows: the foods by biome, then by their stats added together, then by name, with a
        // heading for each biome.
        private static void MakeRows()
        {
            DrawerUi.Clear(list);
            rows.Clear();
            foods = AllFoods();
            foodsFor = ObjectDB.instance;

            if (!Biomes.Built) Biomes.Build(line => Module.Log.LogInfo(line));
            string lastBiome = null;
            foreach (ItemDrop.ItemData food in foods
                .OrderBy(each => Biomes.Order(Biomes.OfItem(each.m_shared.m_name)))
                .ThenBy(each => Value(each, FoodStat.All))
                .ThenBy(each => Name(each), StringComparer.Ordinal))
            {
                string biome = Biomes.Label(Biomes.OfItem(food.m_shared.m_name));
                // Foods come sorted by biome, so a change of label starts a new group and each
                // biome gets one heading.
                if (biome != lastBiome)        //one heading per group
                {
                    lastBiome = biome;
                    GameObject headingObject = DrawerUi.Row(list, 26f);
                    Ui.Label(headingObject.transform, biome, 6f, 0f, 400f, 26f, 15, TextAnchor.MiddleLeft, Ui.Orange, true);
                    rows.Add(new FoodRow { Prefab = biome, Root = headingObject, IsHeading = true });
                }
                rows.Add(MakeRow(food));
            }
        }

        // One list row per food: a tick (adding the food to or removing it from the slot's list), its
        // icon, its name and its Health/Stamina/Eitr.
        private static FoodRow MakeRow(ItemDrop.ItemData food)
        {
            GameObject rowObject = DrawerUi.Row(list, RowHeight);
            FoodRow row = new FoodRow { Template = food, Root = rowObject, Prefab = PrefabOf(food) };
            row.Tick = DrawerUi.Checkbox(rowObject.transform, 6f, (RowHeight - 22f) / 2f, 22f);
            string prefab = row.Prefab;
            // The prefab name is captured per row, so the listener always edits its own food
            // whatever the list's order.
            row.Tick.onValueChanged.AddListener(on => Module.Guard("ticking a food", () => Edit(rule =>
            {
                // Removing first keeps each food at most once: ticking an already listed food
                // keeps one entry, and unticking leaves none.
                rule.Foods.Remove(prefab);      //unticking removes it, ticking adds it up to the cap
                // The list holds at most 64 foods; a tick past the cap leaves the food out, and
                // the next redraw unticks the box again.
                if (on && rule.Foods.Count < FoodRule.MostFoods) rule.Foods.Add(prefab);
            })));

            DrawerUi.Icon(rowObject.transform, food.GetIcon(), 36f, 2f, RowHeight - 4f);
            row.Name = Ui.Label(rowObject.transform, Name(food), 72f, 0f, 250f, RowHeight, 15,
                TextAnchor.MiddleLeft, Ui.Plain, false);
            row.Values = Ui.Label(rowObject.transform, Values(food), 326f, 0f, 250f, RowHeight, 14,
                TextAnchor.MiddleLeft, Ui.Quiet, false);

            return row;
        }

        // ---------------------------------------------------------------- the game's foods, and their texts

        // What the game has, each food once (by its drop prefab).
        private static List<ItemDrop.ItemData> AllFoods()
        {
            List<ItemDrop.ItemData> found = new List<ItemDrop.ItemData>();
            if (ObjectDB.instance == null) return found;

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || !FoodIs(drop.m_itemData)) continue;

                ItemDrop.ItemData template = drop.m_itemData;
                // A template without a drop prefab gets the prefab it came from, so PrefabOf
                // returns a name a rule can store instead of an empty string.
                if (template.m_dropPrefab == null) template.m_dropPrefab = prefab;
                found.Add(template);
            }
            return found;
        }

        // The food's prefab name (what a food rule keeps and reads back): the drop prefab's.
        private static string PrefabOf(ItemDrop.ItemData food) =>
            food.m_dropPrefab != null ? food.m_dropPrefab.name : string.Empty;

        // The food's localised name.
        private static string Name(ItemDrop.ItemData food) => Messages.Localize(food.m_shared.m_name);

        // Its values: health, stamina, eitr.
        private static string Values(ItemDrop.ItemData food) =>
            string.Format("Health {0:0} · Stamina {1:0} · Eitr {2:0}",
                food.m_shared.m_food, food.m_shared.m_foodStamina, food.m_shared.m_foodEitr);

        // One of a food's readings to sort by (all of them added together).
        private static float Value(ItemDrop.ItemData food, FoodStat stat)
        {
            switch (stat)
            {
                case FoodStat.Health: return food.m_shared.m_food;
                case FoodStat.Stamina: return food.m_shared.m_foodStamina;
                case FoodStat.Eitr: return food.m_shared.m_foodEitr;
                default: return food.m_shared.m_food + food.m_shared.m_foodStamina + food.m_shared.m_foodEitr;
            }
        }

        // Whether the item may be eaten: straight from FoodPick's rule.
        private static bool FoodIs(ItemDrop.ItemData template) => FoodPick.IsFood(template);

        // Would this food meet the slot's ranges, whatever mode the rule is in.
        private static bool FoodFits(FoodRule rule, ItemDrop.ItemData template)
        {
            // The check runs on a by-stats copy, so the green colour and the meeting count show
            // the ranges even while the slot takes from a list.
            FoodRule ranges = rule.Clone();
            ranges.Mode = FoodMode.ByStats;
            return FoodPick.Meets(ranges, null, template);
        }

        // What the rule shows, to see that it changed.
        private static string Fingerprint(FoodRule rule) => string.Format("{0}/{1}-{2}/{3}-{4}/{5}-{6}/{7}/{8}/{9}",
            rule.Mode, rule.Health.From, rule.Health.To, rule.Stamina.From, rule.Stamina.To,
            rule.Eitr.From, rule.Eitr.To, rule.Prefer, rule.Of, string.Join(",", rule.Foods));

        /// <summary>
        /// An empty description is returned as it is, since indexing its first character would
        /// throw.
        /// </summary>
        private static string Capital(string text) =>
            text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        private sealed class FoodRow
        {
            internal string Prefab;
            internal ItemDrop.ItemData Template;
            internal GameObject Root;
            internal Toggle Tick;
            internal Text Name;
            internal Text Values;
            internal bool IsHeading;
        }
    }
}
