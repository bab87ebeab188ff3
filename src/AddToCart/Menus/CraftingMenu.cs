/*
 * Adds a filter, sort and group bar to the game's crafting window and rearranges its recipe rows
 * into headed sections. After the game fills its recipe list, AfterRecipeList runs Draw, which
 * builds the controls once per InventoryGui and reads the stored pick for the current station. It
 * then narrows and arranges the rows through MenuRules, destroys the row objects that were
 * filtered out, and positions the rest under heading bands. Every control callback changes the
 * shared pick and calls Redraw, which asks the game to rebuild its list and so leads back into
 * drawing. Tick runs each frame: it resets the filter when the window closes, undoes everything
 * when the aid is switched off, redraws on a settings change and applies typed filter text after a
 * short pause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DrareVex.Catalogue;
using Jotunn.Managers;

namespace AddToCart.Menus
{
    /// <summary>
    /// All state is static, so one crafting window is served at a time, and the controls are
    /// rebuilt only when the InventoryGui instance changes.
    /// </summary>
    internal static class CraftingMenu
    {
        // ---- Geometry ----

        private const float StripHeight  = 26f;
        /// <summary>
        /// Height of the sort, group and filter rows, and of the two lower dropdowns.
        /// </summary>
        private const float RowHeight    = 28f;
        /// <summary>
        /// One row plus a 4-unit gap (32); Lay squeezes the list by one or two of these at the top
        /// and one at the bottom.
        /// </summary>
        private const float RowRoom      = RowHeight + 4f;
        /// <summary>
        /// Wide enough for the 20-unit checkbox at x 0 and the star beside it at x 22.
        /// </summary>
        private const float FavoritesWidth = 38f;

        /// <summary>The muted band's height.</summary>
        private const float HeadingHeight  = 24f;
        /// <summary>
        /// Height given to the note shown when every recipe is filtered out.
        /// </summary>
        private const float NoteHeight     = 64f;
        /// <summary>
        /// Size of the star marks, and part of how far a starred row's name is pulled in (StarSize
        /// + 4 = 19 units).
        /// </summary>
        private const float StarSize       = 15f;

        /// <summary>
        /// Every heading band and the empty note carry this name.
        /// </summary>
        private const string HeadingName      = "AddToCart_MenuHeading";
        private const string StarName         = "AddToCart_MenuStar";
        /// <summary>
        /// Name of another mod's filter field looked up under the crafting window; while it is
        /// active this menu keeps its own box hidden.
        /// </summary>
        private const string MyLittleUiFilter = "MLUI_FilterField";

        /// <summary>
        /// The InventoryGui the controls were built for; a different instance makes Build start
        /// over.
        /// </summary>
        private static InventoryGui  builtFor;
        /// <summary>
        /// The game's crafting window; the bar is parented to it and all placement is measured in
        /// its space.
        /// </summary>
        private static RectTransform crafting;
        /// <summary>
        /// Parent of the recipe scroll view, whose edges Squeeze moves.
        /// </summary>
        private static RectTransform recipeList;
        private static GameObject    bar;
        private static Dropdown      biomeList;
        private static Dropdown      kindList;
        private static Dropdown      sortList;
        private static Dropdown      groupList;
        private static GameObject    favoritesBlock;
        private static Toggle        favoritesBox;
        private static InputField    filterField;
        /// <summary>
        /// How far the list's top edge is currently moved in; Squeeze applies only the difference
        /// from this, so going back to zero restores the game's edge exactly.
        /// </summary>
        private static float         shrunkTop;
        private static float         shrunkBottom;
        /// <summary>
        /// True while AfterRecipeList is inside a draw.
        /// </summary>
        private static bool          drawing;
        /// <summary>
        /// The profile (or player) that Picks belongs to, compared by reference.
        /// </summary>
        private static object        picksFor;
        private static GroupOption   groupNow;
        /// <summary>
        /// Whether the group row is shown this draw; decides if the list loses one or two rows at
        /// the top.
        /// </summary>
        private static bool          groupsShown;
        /// <summary>
        /// Whether the filter box is shown this draw, set in Draw and used by Lay and ShowControls.
        /// </summary>
        private static bool          boxShown;
        /// <summary>
        /// Visibility in the previous Tick, used to catch the frame the window closes.
        /// </summary>
        private static bool          wasVisible;
        /// <summary>
        /// Filter box state and settings hash of the last draw; Tick compares fresh values against
        /// these to ask for a redraw.
        /// </summary>
        private static bool          shownBox;
        private static int           settingsDrawn;

        /// <summary>
        /// Set at the end of a finished Draw and cleared by Hide.
        /// </summary>
        internal static bool Shown { get; private set; }

        // What the options are worth holding focus for.
        internal static bool HoldsKeys => Keys.Holding || WantsKeys;

        /// <summary>
        /// True while the lists popup is open or the filter field has focus and is active; Tick
        /// passes this to Keys each frame.
        /// </summary>
        private static bool WantsKeys =>
            MenuListsPopup.IsOpen ||
            (filterField != null && filterField.isFocused && filterField.gameObject.activeInHierarchy);

        /// <summary>Did anything here take effect? <c>Shown</c> alone is not enough: drawing with the
        /// aids off returns before it ever sets it, so a toggle that was switched back off and left
        /// the blocks behind.</summary>
        private static bool Touched
        {
            get
            {
                // Each check matches something Hide undoes: the shown flag, the bar, the squeezed
                // edges, the heading bands and the popup.
                return Shown
                    || (bar != null && bar.activeSelf)
                    || shrunkTop != 0f || shrunkBottom != 0f
                    || Headings.Count > 0
                    || MenuListsPopup.IsOpen;
            }
        }

        
        // ---- Drawing ----
        

        /// <summary>Draws the bar and arranges the recipe list into sections. Rows that are filtered
        /// out are destroyed; the rest are positioned under their headings.</summary>
        internal static void AfterRecipeList(InventoryGui gui)
        {
            // A call made while a draw is already running, or without a window, does nothing.
            if (drawing || gui == null)
            {
                return;
            }

            drawing = true;
            try
            {
                // With the aid switched off, anything left over is removed once; after that
                // Touched is false and this path costs nothing.
                if (!MenuGuard.CraftingOn)
                {
                    // Only when something was touched — the game's own drawing must not pay for an
                    // aid that is off.
                    if (Touched)
                    {
                        Hide();
                    }
                    return;
                }

                MenuGuard.Crafting("drawing the crafting window's bar", delegate { Draw(gui); });
            }
            finally
            {
                // Cleared in finally so an exception inside Draw cannot leave every later draw
                // blocked.
                drawing = false;
            }
        }

        private static void Draw(InventoryGui gui)
        {
            // Without a local player nothing is drawn and Shown keeps its old value.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Build must run first so the controls exist, and ForThisCharacter before Picks is
            // read so a new profile cannot see old picks.
            Build(gui);
            ForThisCharacter();

            CraftingStation station = player.GetCurrentCraftingStation();
            string stationName = station != null ? (station.m_name ?? string.Empty) : string.Empty;
            // Each station keeps its own pick; with no station the key is just "craft:".
            menuNow = "craft:" + stationName;
            // The favourites key depends on the FavoritesPer setting, the station's name and
            // whether it counts as a cooking station.
            favoritesNow = MenuRules.FavoritesKey(MenuSettings.FavoritesPer.Value, stationName,
                MenuListings.CookingStation(stationName));

            // The first visit to a menu stores a fresh empty pick under its key.
            if (!Picks.TryGetValue(menuNow, out pickNow))
            {
                pickNow = Picks[menuNow] = new MenuPick();
            }

            // The other filter box wins so two filtering boxes are never up at once.
            boxShown = MenuSettings.CraftingFilterBox.Value && !MyLittleUiFilterShows();

            // Favourites-only is read from MenuMemory on every draw, and the query counts only
            // while the box is shown, so a hidden box never filters unseen.
            pickNow.FavoritesOnly = MenuMemory.FavoritesOn(favoritesNow);
            pickNow.Query = boxShown ? query : string.Empty;

            // MenuBars gets the configured default sort and group ids along with the stored pick.
            MenuBars.View(menuNow, pickNow, MenuSettings.SortId(MenuSettings.CraftingSort.Value),
                MenuSettings.GroupId(MenuSettings.CraftingHeadings.Value));
            // Tick compares these two against fresh values to know when this view is stale.
            settingsDrawn = SettingsNow();
            shownBox      = boxShown;

            Orders orders = MenuBars.ListOrders();
            FavoritePieceList store = GameLists.Store;

            // The game's own list of row handles; Index keeps each row's original position.
            IList children = MenuHooks.Rows(gui);
            List<MenuRow> rows = new List<MenuRow>(children.Count);
            for (int i = 0; i < children.Count; i++)
            {
                object handle   = children[i];
                Recipe recipe   = MenuHooks.RecipeOf(handle);
                // A recipe without a listing still gets a Craft listing under its recipe name, or
                // an empty name when the recipe is null.
                Listing listing = MenuListings.Of(recipe) ?? new Listing
                {
                    Shelf = Shelf.Craft,
                    Name  = recipe != null ? recipe.name : string.Empty,
                };

                rows.Add(new MenuRow
                {
                    Listing   = listing,
                    Index     = i,
                    Starred   = GameLists.IsStarred(store, listing.FavoriteKey),
                    CanMake   = MenuHooks.CanCraftOf(handle),
                    Handle    = handle,
                });
            }

            // Biome and kind choices come from all rows before narrowing, so a picked value does
            // not empty its own dropdown.
            biomeChoices = MenuRules.BiomeChoices(rows, pickNow);
            kindChoices  = MenuRules.KindChoices(rows, pickNow, orders);

            // Sort and group choices are worked out only from the rows that survive the filters.
            List<MenuRow> narrowed = MenuRules.Narrow(rows, pickNow);
            List<Listing> listings = narrowed.Select(row => row.Listing).ToList();
            sortChoices = MenuRules.SortChoices(listings);
            sortNow = MenuRules.SortOf(sortChoices, pickNow.Sort);

            groupChoices = MenuRules.GroupChoices(listings, pickNow, orders);
            // The group row follows from these choices: with only "none" and an "auto" labelled
            // "Auto", and the pick still "none", it stays hidden; a third choice, a renamed auto,
            // or any other pick shows it.
            groupNow = MenuRules.GroupOf(groupChoices, pickNow.Group);

            // The row only exists when there is a choice between real groupings.
            groupsShown = groupChoices.Count > 2
                          || groupChoices.Any(option => option.Id == "auto" && option.Label != "Auto")
                          || pickNow.Group != "none";

            // Craftable-first is ignored under the "game" sort so the game's own order stays
            // untouched.
            List<MenuSection> sections = MenuRules.Arrange(narrowed, sortNow, groupNow,
                MenuSettings.CraftableFirst.Value && sortNow != "game");

            // Lay moves the list edges and places the controls before any row is positioned.
            Lay(gui);

            // Rows that were filtered out are taken off and destroyed.
            HashSet<MenuRow> used = new HashSet<MenuRow>(narrowed);
            // Rows left out of the narrowed list are deactivated first because Object.Destroy only
            // takes effect at the end of the frame.
            foreach (MenuRow row in rows)
            {
                if (!used.Contains(row))
                {
                    GameObject element = MenuHooks.ElementOf(row.Handle);
                    if (element != null)
                    {
                        element.SetActive(false);
                        UnityEngine.Object.Destroy(element);
                    }
                }
            }

            // The game's row list is emptied here and refilled below with only the kept handles,
            // in display order.
            ClearHeadings();
            children.Clear();

            RectTransform content = gui.m_recipeListRoot;
            List<(MenuRow row, float y)> placed = new List<(MenuRow, float)>();
            List<(string label, int count, float y)> bands = new List<(string, int, float)>();
            // Place fills placed with each row's offset from the top and bands with each heading's
            // label, count and offset, and returns the total content height.
            float height = MenuRules.Place(sections, gui.m_recipeListSpace, StripHeight, placed, bands);

            // The count colour is turned into a hex string for rich text.
            string countColor = '#' + ColorUtility.ToHtmlStringRGB(Ui.Quiet);
            foreach ((string name, int count, float y) in bands)
            {
                // A heading reads like "Swords  3", with the count smaller and in the quiet
                // colour.
                Headings.Add(Heading(content, string.Format("{0}  <size=11><color={1}>{2}</color></size>", name,
                    countColor, count), y, HeadingHeight, TextAnchor.LowerLeft, Ui.Orange, true));
            }

            // Stars and middle-click handlers are dressed on only when the middle-click setting is
            // on or some shown row is starred.
            bool stars = MenuSettings.MiddleClickStars.Value || narrowed.Any(row => row.Starred);
            foreach ((MenuRow row, float y) in placed)
            {
                // Handles go back even when their element is missing, keeping the game's list in
                // step with the placed order.
                children.Add(row.Handle);
                GameObject element = MenuHooks.ElementOf(row.Handle);
                if (element == null)
                {
                    continue;
                }

                RectTransform rect = (RectTransform)element.transform;
                // Offsets grow downward, so they are applied as negative y.
                rect.anchoredPosition = new Vector2(0f, -y);
                if (stars)
                {
                    Dress(element, row);
                }
            }

            // Said instead of a void when everything was filtered out.
            if (narrowed.Count == 0 && rows.Count > 0)
            {
                // The note sits 4 units below the last content, and the height grows by 68
                // (NoteHeight plus 4); with no rows at all no note is shown.
                Headings.Add(Heading(content, MenuRules.Empty(pickNow, MenuSettings.MiddleClickStars.Value),
                    height + 4f, NoteHeight, TextAnchor.UpperLeft, Ui.Quiet, false));
                height += NoteHeight + 4f;
            }

            // The content tracks the viewport, as the game keeps it.
            RectTransform viewport = content.parent as RectTransform;
            // Content is never shorter than its viewport, so a short list still fills the view.
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(
                viewport != null ? viewport.rect.height : 0f, height));

            ShowControls();
            Shown = true;
        }

        /// <summary>Choices are kept per character; a different profile starts afresh.</summary>
        private static void ForThisCharacter()
        {
            // The profile is the key when the game has one, otherwise the local player; a
            // different object clears every pick and the filter text.
            object key = Game.instance != null && Game.instance.GetPlayerProfile() != null
                ? (object)Game.instance.GetPlayerProfile() : (object)Player.m_localPlayer;
            if (!ReferenceEquals(key, picksFor))
            {
                picksFor = key;
                Picks.Clear();
                typed = query = string.Empty;
            }
        }

        /// <summary>
        /// Button 2 on a recipe and the little star in its corner, where the toggle is on or the
        /// recipe is starred.
        /// </summary>
        private static void Dress(GameObject element, MenuRow row)
        {
            // The click handler is added once per element and keeps the key and name it was given
            // then.
            if (MenuSettings.MiddleClickStars.Value && element.GetComponent<RecipeStarClick>() == null)
            {
                RecipeStarClick click = element.AddComponent<RecipeStarClick>();
                click.Key = row.Listing.FavoriteKey;
                click.Name = row.Listing.Name;
            }

            // Unstarred rows get only the click handler, no mark.
            if (!row.Starred)
            {
                return;
            }

            // Without a star sprite a gold "*" label stands in.
            Sprite star = Favorites.Star();
            GameObject mark = star != null
                ? Ui.Icon(element.transform, star, 0f, 0f, StarSize).gameObject
                : Ui.Label(element.transform, "*", 0f, 0f, StarSize, StarSize, 16,
                    TextAnchor.MiddleCenter, Ui.Gold, true).gameObject;
            mark.name = StarName;

            RectTransform rect = (RectTransform)mark.transform;
            // Anchored to the row's right middle, 3 units in from the edge.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-3f, 0f);

            // Keep the name clear of the star.
            RectTransform name = element.transform.Find("name") as RectTransform;
            if (name != null)
            {
                // The name's right edge is pulled in by 19 units so its text does not run under
                // the star.
                name.offsetMax = new Vector2(name.offsetMax.x - StarSize - 4f, name.offsetMax.y);
            }
        }

        private static GameObject Heading(RectTransform root, string text, float y, float height,
            TextAnchor align, Color color, bool bold)
        {
            // Each band spans the full root width, anchored top-left at the given offset; the
            // label is inset 4 units on each side and uses 15 point when bold, 13 otherwise.
            GameObject band = new GameObject(HeadingName, typeof(RectTransform));
            band.transform.SetParent(root, false);

            RectTransform rect = (RectTransform)band.transform;
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -y);
            float width = root.rect.width;
            rect.sizeDelta = new Vector2(width, height);

            Text label = Ui.Label(band.transform, text, 4f, 0f, width - 8f, height,
                bold ? 15 : 13, align, color, bold);
            label.supportRichText = true;
            return band;
        }

        private static void ClearHeadings()
        {
            foreach (GameObject band in Headings)
            {
                // The null check skips bands Unity has already destroyed along with their parent.
                if (band != null)
                {
                    // Deactivated first so the band vanishes this frame, before the deferred
                    // Destroy.
                    band.SetActive(false);
                    UnityEngine.Object.Destroy(band);
                }
            }
            Headings.Clear();
        }

        /// <summary>Middle-clicking a starred recipe lists its lists; an unstarred one stars first.</summary>
        internal static void MiddleClicked(string key, string name)
        {
            // Ignored when the aid or the middle-click setting is off, when there is no store and
            // when the key is null.
            if (!MenuGuard.CraftingOn || !MenuSettings.MiddleClickStars.Value)
            {
                return;
            }

            FavoritePieceList store = GameLists.Store;
            if (store == null || key == null)
            {
                return;
            }

            // An already starred recipe opens its lists instead of being starred again.
            if (GameLists.IsStarred(store, key))
            {
                MenuListsPopup.Open(InventoryGui.instance, key, name);
                return;
            }

            GameLists.Star(store, key);
            // Starring redraws so the new star and any change to the favourites filter show at
            // once.
            Redraw();
        }

        
        // ---- The one bar ----
        

        private static void Build(InventoryGui gui)
        {
            // The same window keeps its controls; only a new InventoryGui rebuilds them.
            if (ReferenceEquals(builtFor, gui) && bar != null)
            {
                return;
            }

            builtFor = gui;
            // The cached lists and shrink amounts belong to the old window's objects, so they
            // start over at zero.
            Headings.Clear();
            BiomeShown.Clear();
            KindShown.Clear();
            SortShown.Clear();
            GroupShown.Clear();
            shrunkTop = shrunkBottom = 0f;

            crafting = gui.m_crafting;
            recipeList = gui.m_recipeListScroll != null
                ? gui.m_recipeListScroll.transform.parent as RectTransform : null;
            if (crafting == null || recipeList == null)
            {
                throw new InvalidOperationException("the crafting window has no recipe list where the game puts it");
            }

            // A child of the window, covering it; the window itself is never moved.
            Rect windowRect = crafting.rect;
            // The bar covers the whole window as a child and starts hidden until ShowControls
            // shows it.
            bar = Ui.Box("AddToCart_MenuBar", crafting, 0f, 0f, windowRect.width, windowRect.height);
            bar.SetActive(false);
            Transform shelf = bar.transform;

            favoritesBlock = Ui.Box("AddToCart_MenuFavorites", shelf, 0f, 0f, FavoritesWidth, StripHeight);
            favoritesBox = Ui.Checkbox(favoritesBlock.transform, 0f, 3f, 20f);
            // The favourites switch is stored under the current favourites key, then the list is
            // redrawn.
            favoritesBox.onValueChanged.AddListener(on =>
                MenuGuard.Crafting("switching Favorites", delegate
                {
                    MenuMemory.SetFavorites(favoritesNow, on);
                    Redraw();
                }));

            // The star beside the checkbox toggles it too.
            Sprite star = Favorites.Star();
            Graphic favStar = star != null
                ? (Graphic)Ui.Icon(favoritesBlock.transform, star, 22f, 5.5f, StarSize)
                : (Graphic)Ui.Label(favoritesBlock.transform, "*", 22f, 0f, 16f, StripHeight, 18,
                    TextAnchor.MiddleCenter, Ui.Gold, true);
            // The star takes clicks itself; a left click flips the checkbox, which fires the
            // listener above.
            favStar.raycastTarget = true;
            MenuClick favClick = favStar.gameObject.AddComponent<MenuClick>();
            favClick.Menu = MenuKind.Crafting;
            favClick.Left = () => { favoritesBox.isOn = !favoritesBox.isOn; };

            // Widths here are only initial; Lay places and sizes every control on each draw.
            biomeList = Ui.Dropdown(shelf, 0f, 0f, 118f, StripHeight, 180f);
            biomeList.onValueChanged.AddListener(index =>
                MenuGuard.Crafting("picking a biome", delegate
                {
                    Picked(biomeChoices, index, value => pickNow.Biome = value);
                }));

            kindList = Ui.Dropdown(shelf, 0f, 0f, 150f, StripHeight, 210f);
            kindList.onValueChanged.AddListener(index =>
                MenuGuard.Crafting("picking a kind", delegate
                {
                    Picked(kindChoices, index, value => pickNow.Kind = value);
                }));

            sortList = Ui.Dropdown(shelf, 0f, 0f, 196f, RowHeight, 196f);
            sortList.onValueChanged.AddListener(index =>
                MenuGuard.Crafting("sorting", delegate
                {
                    // An out-of-range index is ignored; a sort change keeps the current group, and
                    // a group change keeps the current sort.
                    if (index >= 0 && index < sortChoices.Count)
                    {
                        MenuBars.Choose(menuNow, pickNow, sortChoices[index].Id, pickNow.Group);
                        Redraw();
                    }
                }));

            groupList = Ui.Dropdown(shelf, 0f, 0f, 196f, RowHeight, 196f);
            groupList.onValueChanged.AddListener(index =>
                MenuGuard.Crafting("grouping", delegate
                {
                    if (index >= 0 && index < groupChoices.Count)
                    {
                        MenuBars.Choose(menuNow, pickNow, pickNow.Sort, groupChoices[index].Id);
                        Redraw();
                    }
                }));

            foreach (Dropdown dropdown in new[] { biomeList, kindList, sortList, groupList })
            {
                MenuUi.Fit(dropdown);
            }

            // The pack's own styled field.
            filterField = GUIManager.Instance.CreateInputField(shelf,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, "Filter", 15, 196f, RowHeight)
                .GetComponent<InputField>();
            // Made with Jotunn's GUIManager, anchored to the top-left of the bar.
            MenuUi.Fit(filterField);
            filterField.onValueChanged.AddListener(text =>
                MenuGuard.Crafting("filtering", delegate
                {
                    // Changes from a cancelled edit are ignored here and undone in onEndEdit.
                    if (filterField.wasCanceled)
                    {
                        return;
                    }
                    // Typing does not filter at once: each keystroke stores the trimmed text and
                    // moves the due time to 0.25 s ahead, so Tick applies it 0.25 s after the last
                    // key.
                    typed = (text ?? string.Empty).Trim();
                    typedDue = Time.unscaledTime + 0.25f;
                }));
            filterField.onEndEdit.AddListener(_ =>
                MenuGuard.Crafting("filtering", delegate
                {
                    if (filterField.wasCanceled)
                    {
                        // Cancelling restores the last applied query and drops any pending one.
                        typed = query;
                        typedDue = -1f;
                        if (filterField.text.Trim() != query)
                        {
                            filterField.SetTextWithoutNotify(query);
                        }
                    }
                }));

            foreach (Selectable selectable in new Selectable[] { biomeList, kindList, favoritesBox,
                sortList, groupList, filterField })
            {
                MenuUi.OffThePaths(selectable);
            }
        }

        private static void Picked(List<MenuChoice> choices, int index, Action<string> set)
        {
            // An out-of-range index changes nothing and draws nothing.
            if (index >= 0 && index < choices.Count)
            {
                set(choices[index].Value);
                Redraw();
            }
        }

        /// <summary>
        /// The strip at the tabs' height to the right of the upgrade tab, the sort and group rows at
        /// the top of the recipe list, and the filter row at its bottom. The list's edges are moved
        /// inward to make room for the rows.
        /// </summary>
        private static void Lay(InventoryGui gui)
        {
            // The filter row's room at the bottom: 32 when the box shows, otherwise 0.
            float topRoom = boxShown ? RowRoom : 0f;

            Spot list = MenuUi.In(recipeList, crafting);
            // The current shrink is taken back out to get the edges as the game set them, before
            // Squeeze moves them again.
            float listTop = list.Y - shrunkTop;
            float listBottom = list.Bottom + shrunkBottom;
            // The top loses 32, or 64 when the group row shows.
            Squeeze(RowRoom * (groupsShown ? 2f : 1f), topRoom);

            Spot tab = MenuUi.In((RectTransform)gui.m_tabUpgrade.transform, crafting);
            float left = tab.Right + 8f;
            float right = crafting.rect.width - 6f;
            // The strip is centred vertically on the upgrade tab.
            float top = tab.Y + (tab.Height - StripHeight) / 2f;
            // Never below 120; for a 300-unit gap, free is 300 − 38 − 8 = 254, the biome list gets
            // floor(254 × 0.44) = 111 and the kind list 254 − 111 − 4 = 139.
            float free = Mathf.Max(120f, right - left - FavoritesWidth - 8f);
            float named = Mathf.Floor(free * 0.44f);

            Ui.Place(favoritesBlock, left, top, FavoritesWidth, StripHeight);
            Ui.Place(biomeList.gameObject, left + FavoritesWidth + 4f, top, named, StripHeight);
            Ui.Place(kindList.gameObject, left + FavoritesWidth + 8f + named, top,
                free - named - 4f, StripHeight);

            Ui.Place(sortList.gameObject, list.X, listTop + 2f, list.Width, RowHeight);
            Ui.Place(groupList.gameObject, list.X, listTop + 2f + RowRoom, list.Width, RowHeight);
            Ui.Place(filterField.gameObject, list.X, listBottom - RowHeight - 2f, list.Width, RowHeight);
        }

        /// <summary>Moves the list's edges inward by our rooms, and restores them exactly.</summary>
        private static void Squeeze(float top, float bottom)
        {
            // Example: with shrunkTop at 32 and top at 64, offsetMax.y drops by 32 more;
            // Squeeze(0, 0) later adds back the whole 64.
            if (recipeList == null)
            {
                return;
            }

            if (top != shrunkTop)
            {
                recipeList.offsetMax = new Vector2(recipeList.offsetMax.x, recipeList.offsetMax.y - (top - shrunkTop));
                shrunkTop = top;
            }
            if (bottom != shrunkBottom)
            {
                recipeList.offsetMin = new Vector2(recipeList.offsetMin.x, recipeList.offsetMin.y + (bottom - shrunkBottom));
                shrunkBottom = bottom;
            }
        }

        private static void ShowControls()
        {
            MenuUi.Show(bar, true);

            // A value missing from the choices gives -1, which is raised to the first entry.
            int biomeAt = Mathf.Max(0, biomeChoices.FindIndex(choice => choice.Value == pickNow.Biome));
            MenuUi.Choices(biomeList, BiomeShown, biomeChoices.Select(MenuRules.Words).ToList(), biomeAt);
            // MenuRules.Worth decides if a dropdown is shown for the current choices and pick.
            MenuUi.Show(biomeList, MenuRules.Worth(biomeChoices, pickNow.Biome));

            int kindAt = Mathf.Max(0, kindChoices.FindIndex(choice => choice.Value == pickNow.Kind));
            MenuUi.Choices(kindList, KindShown, kindChoices.Select(MenuRules.Words).ToList(), kindAt);
            MenuUi.Show(kindList, MenuRules.Worth(kindChoices, pickNow.Kind));

            // Set without notify so syncing does not fire the listener and redraw.
            favoritesBox.SetIsOnWithoutNotify(pickNow.FavoritesOnly);

            MenuUi.Choices(sortList, SortShown, sortChoices.Select(option => option.Label).ToList(),
                sortChoices.FindIndex(option => option.Id == sortNow), "Sort");

            int groupAt = groupChoices.IndexOf(groupNow);
            MenuUi.Choices(groupList, GroupShown, groupChoices.Select(option => option.Label).ToList(),
                groupAt, "Group");
            MenuUi.Show(groupList, groupsShown);

            MenuUi.Show(filterField, boxShown);
            // The field text is synced only when not focused, so it never overwrites the player's
            // typing.
            if (boxShown && !filterField.isFocused && filterField.text != typed)
            {
                filterField.SetTextWithoutNotify(typed);
            }
        }

        private static bool MyLittleUiFilterShows()
        {
            // Only the other filter's own active flag is checked, not its parents.
            Transform other = crafting != null ? crafting.Find(MyLittleUiFilter) : null;
            return other != null && other.gameObject.activeSelf;
        }

        
        // ---- Loop and cleanup ----
        

        internal static void Tick()
        {
            // Visibility needs both the instance and the game's IsVisible.
            InventoryGui gui = InventoryGui.instance;
            bool visible = gui != null && InventoryGui.IsVisible();

            // Keys gets the want flag every frame, false while the aid is off.
            Keys.Tick(WantsKeys && MenuGuard.CraftingOn, Time.frameCount);

            // Closed: the typed filter and open lists go with the window.
            if (!visible && wasVisible)
            {
                // On the frame the window closes, the filter text, any pending filter and any open
                // lists are cleared.
                typed = query = string.Empty;
                typedDue = -1f;
                if (filterField != null)
                {
                    filterField.SetTextWithoutNotify(string.Empty);
                }
                CloseLists();
            }
            wasVisible = visible;

            if (!MenuGuard.CraftingOn)
            {
                // With the aid off, leftovers are removed once and, while the window is open, the
                // game redraws its own layout.
                if (Touched)
                {
                    Hide();
                    if (visible)
                    {
                        MenuHooks.RedrawCrafting(gui);
                    }
                }
                return;
            }

            if (!visible)
            {
                return;
            }

            MenuListsPopup.Tick();

            int now = SettingsNow();
            bool boxesOn = MenuSettings.CraftingFilterBox.Value && !MyLittleUiFilterShows();
            // A redraw is asked for when nothing is drawn yet, a setting changed or the filter
            // box's visibility changed; returning waits a frame before a pending filter applies.
            if (!Shown || now != settingsDrawn || (Shown && boxesOn != shownBox))
            {
                settingsDrawn = now;
                shownBox = boxesOn;
                MenuGuard.Crafting("drawing the crafting window again", Redraw);
                return;
            }

            // The pending filter applies once its due time passes; -1 means nothing is pending.
            if (typedDue >= 0f && Time.unscaledTime >= typedDue)
            {
                typedDue = -1f;
                query = typed;
                MenuGuard.Crafting("filtering", Redraw);
            }
        }

        /// <summary>Closing the window closes what we drew over it.</summary>
        private static void CloseLists()
        {
            // The dropdown lists and the popup are closed; unbuilt dropdowns are skipped.
            foreach (Dropdown dropdown in new[] { biomeList, kindList, sortList, groupList })
            {
                if (dropdown != null)
                {
                    dropdown.Hide();
                }
            }
            MenuListsPopup.Close();
        }

        /// <summary>The numbers a view was drawn with; a change to any of them asks for a redraw.</summary>
        private static int SettingsNow()
        {
            // Settings are folded with 31 into one number; int overflow wraps silently, which is
            // harmless since the value is only compared for equality.
            int now = (int)MenuSettings.FavoritesPer.Value;
            now = now * 31 + (MenuSettings.CraftableFirst.Value ? 1 : 0);
            now = now * 31 + (int)MenuSettings.CraftingSort.Value;
            now = now * 31 + (int)MenuSettings.CraftingHeadings.Value;
            now = now * 31 + (MenuSettings.CraftingFilterBox.Value ? 1 : 0);
            now = now * 31 + (MenuSettings.MiddleClickStars.Value ? 1 : 0);
            now = now * 31 + (Settings.RememberEachTab != null && Settings.RememberEachTab.Value ? 1 : 0);
            // The orders version is part of it, so a change to the orders also redraws.
            now = now * 31 + MenuBars.OrdersVersion;
            return now;
        }

        /// <summary>Asks the game to rebuild the list.</summary>
        internal static void Redraw()
        {
            MenuHooks.RedrawCrafting(InventoryGui.instance);
        }

        /// <summary>Takes our blocks off the window and hands the game its list edges back.</summary>
        internal static void Hide()
        {
            // Order: drop focus, close lists, release held keys, hide the bar, return the list
            // edges, remove bands; the controls stay built for reuse.
            Shown = false;

            if (filterField != null && filterField.isFocused)
            {
                filterField.DeactivateInputField();
            }
            CloseLists();
            Keys.Release();

            MenuUi.Show(bar, false);
            Squeeze(0f, 0f);
            ClearHeadings();
        }

        /// <summary>
        /// Passed with each dropdown to MenuUi.Choices and cleared when the controls are rebuilt.
        /// </summary>
        private static readonly List<string> BiomeShown = new List<string>();
        private static readonly List<string> KindShown  = new List<string>();
        private static readonly List<string> SortShown  = new List<string>();
        private static readonly List<string> GroupShown = new List<string>();

        private static List<MenuChoice>       biomeChoices = new List<MenuChoice>();
        private static List<MenuChoice>       kindChoices  = new List<MenuChoice>();
        private static List<SortOption>       sortChoices  = new List<SortOption>();
        private static List<GroupOption>      groupChoices = new List<GroupOption>();

        /// <summary>
        /// Holds every heading band and the empty note so ClearHeadings can remove them.
        /// </summary>
        private static readonly List<GameObject> Headings = new List<GameObject>();
        /// <summary>
        /// Picks per menu key, cleared by ForThisCharacter when the profile changes.
        /// </summary>
        private static readonly Dictionary<string, MenuPick> Picks = new Dictionary<string, MenuPick>();

        private static string     menuNow      = string.Empty;
        private static string     favoritesNow = string.Empty;
        private static MenuPick   pickNow      = new MenuPick();
        /// <summary>
        /// "game" is the sort that keeps the game's order and turns off craftable-first.
        /// </summary>
        private static string     sortNow      = "game";
        /// <summary>
        /// Text typed but not yet applied; query is what the last draw filtered by.
        /// </summary>
        private static string     typed     = string.Empty;
        private static string     query     = string.Empty;
        private static float      typedDue  = -1f;

        /// <summary>
        /// Holding or releasing keys is passed to GUIManager.BlockInput.
        /// </summary>
        private static readonly MenuKeyHold Keys = new MenuKeyHold(on => GUIManager.BlockInput(on));
    }

    /// <summary>
    /// Button 2 on a crafting recipe: star it, or list its lists when it is already starred.
    /// Carries the recipe's favourites key.
    /// </summary>
    internal sealed class RecipeStarClick : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Set once by Dress when the handler is added to a row.
        /// </summary>
        internal string Key;
        internal string Name;

        public void OnPointerClick(PointerEventData data)
        {
            // Only the middle button acts; other clicks fall through to the game's row.
            if (data.button != PointerEventData.InputButton.Middle)
            {
                return;
            }

            // Copied into locals so the delegate uses the values read at click time.
            string key = Key;
            string name = Name;
            MenuGuard.Crafting("starring a recipe", delegate { CraftingMenu.MiddleClicked(key, name); });
        }
    }
}
