/*
 * Adds a bar of biome and sort dropdowns, plus a note, under the game's build-menu grid, and hides
 * and reorders the game's own piece buttons to match. Each time the game fills or searches the
 * grid, AfterPieces runs Draw, which keeps one choice per tool and filters, sorts and lays out the
 * bar. Picking in a dropdown stores the choice and asks the game to fill the grid again, which
 * brings control back to Draw. Tick runs each frame to refill the grid when settings change or the
 * feature is switched on or off, and Hide gives back the room taken from the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;
using UnityEngine;
using UnityEngine.UI;

namespace AddToCart.Menus
{
    internal static class BuildMenu
    {
        private const float BarHeight = 28f;
        private const float BarRoom = 32f;
        private const float ListWidth = 190f;

        /// <summary>
        /// The BuildUi the bar was made for; a different instance makes Build create a new bar.
        /// </summary>
        private static BuildUi builtFor;
        private static RectTransform window;
        private static GameObject bar;
        private static Dropdown biomeList;
        private static Dropdown sortList;
        private static Text note;
        private static RectTransform pieceView;

        /// <summary>
        /// Handed to MenuUi.Choices with each dropdown, and cleared in Build when new dropdowns are
        /// made.
        /// </summary>
        private static readonly List<string> BiomeShown = new List<string>();
        private static readonly List<string> SortShown = new List<string>();
        private static List<MenuChoice> biomeChoices = new List<MenuChoice>();
        private static List<SortOption> sortChoices = new List<SortOption>();
        private static readonly Dictionary<string, MenuPick> Picks = new Dictionary<string, MenuPick>();
        private static string menuNow = string.Empty;
        private static MenuPick pickNow = new MenuPick();

        /// <summary>
        /// How far the grid's bottom edge is raised now, 0 when untouched; Squeeze moves the grid
        /// only by the difference from this.
        /// </summary>
        private static float shrunk;
        private static bool drawing;
        private static bool gridTouched;

        // Which player these choices belong to.
        private static object picksFor;

        /// <summary>
        /// Cache for SpansBiomes, keyed on the tool reference and its piece count; -1 means nothing
        /// is counted yet.
        /// </summary>
        private static PieceTable countedTool; private static int countedPieces = -1; private static bool countedSpans;

        internal static bool Shown { get; private set; }

        /// <summary>
        /// Frame of a game fill in progress, or -1 when none is running.
        /// </summary>
        private static int fillingFrame = -1;
        /// <summary>
        /// Hash of the settings last seen; int.MinValue means none seen yet.
        /// </summary>
        private static int settingsDrawn = int.MinValue;

        private static bool Touched
        {
            // True if anything this class did is still in place: the bar, the shrunk grid, or
            // buttons it hid or moved.
            get { return Shown || (bar != null && bar.activeSelf) || shrunk != 0f || gridTouched; }
        }

        // The game ran Filling around this, so what has just been built is all of the pieces.
        internal static void BeforeFill() { fillingFrame = Time.frameCount; }

        // By the time the game returns, the entirety of its concoction is constructed.
        internal static void AfterFill(BuildUi ui) { fillingFrame = -1; AfterPieces(ui); }

        // The game builds the pieces itself. So this has to be chasing after where the search lands.
        internal static void AfterSearch(BuildUi ui)
        {
            // A search run inside a fill is skipped, since AfterFill draws once the whole fill is
            // done.
            if (fillingFrame != Time.frameCount) { AfterPieces(ui); }
        }

        private static void AfterPieces(BuildUi ui)
        {
            // The drawing flag makes any call that reaches here during a draw return at once;
            // finally clears it even if the draw throws.
            if (drawing || ui == null) { return; }

            drawing = true;
            try
            {
                if (!MenuGuard.BuildOn)
                {
                    if (Touched) { Hide(); }
                    return;
                }
                seenOn = true;

                MenuGuard.Build("narrowing the build menu", () => Draw(ui));
            }
            finally { drawing = false; }
        }

        private static void Draw(BuildUi ui)
        {
            PieceTable tool = MenuHooks.CurrentTool(ui);
            if (tool == null) { return; }

            // One biome is nothing to filter, and this is the game's own menu, left untouched!!
            if (!SpansBiomes(tool))
            {
                // Hides the bar without refilling, since Draw runs right after the game has filled
                // its own grid.
                if (Shown || (bar != null && bar.activeSelf) || shrunk != 0f) { Hide(); }
                return;
            }

            Build(ui);
            ForThisCharacter();
            menuNow = "build:" + tool.name;
            // TryGetValue leaves pickNow null on a miss, so a new pick is stored under this tool's
            // key.
            if (!Picks.TryGetValue(menuNow, out pickNow)) { pickNow = Picks[menuNow] = new MenuPick(); }

            MenuBars.View(menuNow, pickNow, MenuSettings.SortId(MenuSettings.BuildSort.Value), "none");

            // On the recent tab the game's order is kept and the sort dropdown is hidden.
            bool recent = MenuHooks.OnRecent(ui);

            Lay(ui);

            // What someone typed.
            string words = MenuHooks.SearchText(ui);
            bool more = MenuSettings.BuildFindsMore.Value;

            List<BuildUiPieceButton> pieces = MenuHooks.PieceButtons(ui);
            var list = new List<MenuRow>(pieces.Count);
            bool rearranged = false;
            // Set before any button is touched so that switching off later refills the grid.
            gridTouched = true;

            for (int i = 0; i < pieces.Count; i++)
            {
                BuildUiPieceButton piece = pieces[i];
                if (piece == null || piece.Piece == null) { continue; }

                Listing listing = MenuListings.Of(piece.Piece, tool);
                if (!MenuRules.BuildFinds(words, piece.LocalizedSearchTerms, listing, more))
                {
                    // What the player typed has nothing to do with this piece.
                    rearranged |= MenuUi.Show(piece.gameObject, false);
                    continue;
                }
                // Tool actions are kept as Fixed rows, so they pass the search but are left out of
                // buildable counts and sort choices.
                list.Add(new MenuRow { Listing = listing, Index = i, Handle = piece, Fixed = MenuListings.ToolAction(piece.Piece) });
            }

            // The biomes are the ones among these pieces, not every biome in the game!!
            biomeChoices = MenuRules.BiomeChoices(list, pickNow);
            HashSet<MenuRow> shown = new HashSet<MenuRow>(MenuRules.Narrow(list, pickNow));
            foreach (MenuRow row in list)
            {
                // Every row that passed the search is shown or hidden again here, so a filter can
                // also bring buttons back.
                rearranged |= MenuUi.Show(((BuildUiPieceButton)row.Handle).gameObject, shown.Contains(row));
            }

            List<Listing> buildable = shown.Where(row => !row.Fixed).Select(row => row.Listing).ToList();
            sortChoices = MenuRules.SortChoices(buildable);
            string sortNow = MenuRules.SortOf(sortChoices, pickNow.Sort);

            if (sortNow != "game" && !recent)
            {
                int order = 0;
                // Rows go in by game index, and each button is moved to the slot given by its
                // place in the first group; only buttons not already in that slot are moved.
                foreach (MenuRow row in MenuRules.Arrange(shown.OrderBy(item => item.Index), sortNow, null, false)[0].Rows)
                {
                    Transform t = ((BuildUiPieceButton)row.Handle).transform;
                    if (t.GetSiblingIndex() != order) { t.SetSiblingIndex(order); rearranged = true; }
                    order++;
                }
            }
            // Moving or hiding buttons changes the grid, so the game's navigation is set up again.
            if (rearranged) { MenuHooks.Navigation(ui); }

            MenuUi.Show(bar, true);
            // If the stored biome is no longer offered, FindIndex gives -1 and the first choice is
            // shown.
            int at = Mathf.Max(0, biomeChoices.FindIndex(choice => choice.Value == pickNow.Biome));
            MenuUi.Choices(biomeList, BiomeShown, biomeChoices.Select(MenuRules.Words).ToList(), at);

            MenuUi.Choices(sortList, SortShown, sortChoices.Select(option => option.Label).ToList(), sortChoices.FindIndex(option => option.Id == sortNow), "Sort");
            MenuUi.Show(sortList, !recent);

            // The counts leave out tool actions; a null reply means no note, and the label is
            // hidden.
            string say = MenuRules.EmptyGrid(pickNow, shown.Count(row => !row.Fixed), list.Count(row => !row.Fixed));
            note.text = say ?? string.Empty;
            MenuUi.Show(note, say != null);
            Shown = true;
        }

        // Picks belong to the profile, or to the player when there is none.
        private static void ForThisCharacter()
        {
            object character = Game.instance != null && Game.instance.GetPlayerProfile() != null
                ? (object)Game.instance.GetPlayerProfile()
                : (object)Player.m_localPlayer;
            // Compared by reference, so picks are dropped when another profile or player takes
            // over.
            if (character == picksFor) { return; }
            picksFor = character; Picks.Clear();
        }

        private static bool SpansBiomes(PieceTable tool)
        {
            if (tool == countedTool && tool.m_availablePieces.Count == countedPieces) { return countedSpans; }

            countedTool = tool; countedPieces = tool.m_availablePieces.Count;

            var biomes = new HashSet<string>();
            foreach (Piece piece in tool.m_availablePieces)
            {
                if (piece == null || MenuListings.ToolAction(piece)) { continue; }
                Listing listing = MenuListings.Of(piece, tool);
                if (listing != null) { biomes.Add(listing.Biome); }
            }
            // Needs two distinct biomes among pieces that aren't tool actions; pieces with no
            // listing are skipped.
            return (countedSpans = biomes.Count >= 2);
        }

        private static void Build(BuildUi ui)
        {
            if (builtFor == ui && bar != null) { return; }

            builtFor = ui;
            BiomeShown.Clear();
            SortShown.Clear();
            // A new grid starts at its own size, so the old shrink amount no longer applies.
            shrunk = 0f;

            pieceView = MenuHooks.PieceView(ui);
            window = ui.transform as RectTransform;
            if (pieceView == null || window == null)
            {
                throw new InvalidOperationException("the build menu has no grid of pieces where the game puts it");
            }

            // Its own row under the pieces.
            bar = Ui.Box("AddToCart_MenuBar", window, 0f, 0f, 10f, BarHeight);
            bar.SetActive(false);
            Transform pieceHolder = pieceView;
            // Walks up to the grid's ancestor that sits directly under the window, so the bar can
            // be put just after it among its siblings.
            while (pieceHolder.parent != null && pieceHolder.parent != window)
            {
                pieceHolder = pieceHolder.parent;
            }
            if (pieceHolder.parent == window)
            {
                bar.transform.SetSiblingIndex(pieceHolder.GetSiblingIndex() + 1);
            }

            biomeList = Ui.Dropdown(bar.transform, 0f, 0f, ListWidth, BarHeight, ListWidth);
            biomeList.onValueChanged.AddListener(index => MenuGuard.Build("picking a biome", () =>
            {
                // The bounds check guards against an index from a list that has since changed.
                if (index >= 0 && index < biomeChoices.Count)
                {
                    pickNow.Biome = biomeChoices[index].Value;
                    Refill();
                }
            }));

            // At x 196, six units to the right of the 190-wide biome dropdown.
            sortList = Ui.Dropdown(bar.transform, 196f, 0f, ListWidth, BarHeight, ListWidth);
            sortList.onValueChanged.AddListener(index => MenuGuard.Build("sorting", () =>
            {
                if (index >= 0 && index < sortChoices.Count)
                {
                    MenuBars.Choose(menuNow, pickNow, sortChoices[index].Id, "none");
                    Refill();
                }
            }));

            MenuUi.Fit(biomeList);
            MenuUi.Fit(sortList);
            MenuUi.OffThePaths(biomeList);
            MenuUi.OffThePaths(sortList);

            // In the gap beside the boxes.
            note = Ui.Label(bar.transform, string.Empty, 398f, 0f, 400f, BarHeight, 14, TextAnchor.MiddleLeft, Ui.Quiet);
            note.resizeTextForBestFit = true;
            note.resizeTextMinSize = 10;
            note.resizeTextMaxSize = 14;
        }

        // Kept in the room taken from the bottom of the pieces.
        private static void Lay(BuildUi ui)
        {
            Spot spot = MenuUi.In(pieceView, window);
            // The grid is measured after any shrink, so adding shrunk gives its bottom before the
            // shrink; the bar then sits 2 units above that edge.
            float under = spot.Bottom + shrunk;
            Squeeze(BarRoom);
            Ui.Place(bar, spot.X + 6f, under - BarHeight - 2f, Mathf.Max(386f, spot.Width - 12f), BarHeight);
            // The width is what is left after the two dropdowns and margins, at least 80; for a
            // grid 600 wide, 600 - 410 = 190.
            Ui.Place(note.gameObject, 398f, 0f, Mathf.Max(80f, spot.Width - 12f - 380f - 18f), BarHeight);
        }

        private static void Squeeze(float room)
        {
            if (pieceView == null || room == shrunk) { return; }
            // Raises the bottom edge by the difference from the current shrink; going from 32 back
            // to 0 lowers it by 32.
            pieceView.offsetMin = new Vector2(pieceView.offsetMin.x, pieceView.offsetMin.y + (room - shrunk));
            shrunk = room;
        }

        internal static void Refill()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            // Only when the build menu is open; the game's fill then runs AfterFill and draws
            // again.
            if (ui != null && ui.gameObject.activeSelf) { MenuHooks.RefillBuild(ui); }
        }

        internal static void Tick()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            bool open = ui != null && ui.gameObject.activeSelf;

            if (!MenuGuard.BuildOn)
            {
                seenOn = false;
                // After hiding, the game fills the grid again so buttons this class hid or moved
                // come back, then gridTouched is cleared.
                if (Touched) { Hide(); if (open) { MenuHooks.RefillBuild(ui); } gridTouched = false; }
                return;
            }

            // A changed setting fills the open menu again.
            int settings = ((MenuSettings.BuildFindsMore.Value ? 1 : 0) * 31 + (int)MenuSettings.BuildSort.Value) * 31
                + (Settings.RememberEachTab != null && Settings.RememberEachTab.Value ? 1 : 0);
            if (settings != settingsDrawn)
            {
                // The first reading only records the settings; nothing has been drawn with older
                // ones yet.
                bool first = settingsDrawn == int.MinValue;
                settingsDrawn = settings;
                if (open && !first) { MenuGuard.Build("filling the build menu again", () => MenuHooks.RefillBuild(ui)); }
                return;
            }

            // Filled once if nothing has been drawn since the menu was switched on.
            if (open && !seenOn) { seenOn = true; MenuGuard.Build("filling the build menu again", () => MenuHooks.RefillBuild(ui)); }
        }

        // Puts away what was drawn.
        internal static void Hide()
        {
            Shown = false;
            // Closes any open dropdown list before the bar is hidden.
            if (biomeList != null) { biomeList.Hide(); }
            if (sortList != null) { sortList.Hide(); }
            MenuUi.Show(bar, false);
            Squeeze(0f);
        }

        // Whether the menu was drawn since it was switched on.
        private static bool seenOn;
    }
}
