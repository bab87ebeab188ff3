using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using DrareVex.Catalogue;
using DrareVex.Chests;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StoreStash
{
    /// <summary>
    /// A chest's setup window. Clicking a family, a kind, a group or a thing takes it or leaves it out, the From: row narrows the groups, and a group
    /// may be narrowed to biomes of its own. Food rules pick food ready to eat by its making, its biomes and its numbers. A search box filters both
    /// lists. Reloads when the chest's setup changes underneath it. Every event is Guard-wrapped.
    /// </summary>
    internal static class SetupWindow
    {
        private const float Width = 570f;
        private const float Height = 650f;
        private const float Pad = 16f; // the margin from the window's edges

        private const float TitleY = 12f;      // the window title's band, also the name box's
        private const float SummaryY = 46f;    // what the chest takes, in words
        private const float BiomesY = 96f;     // the "from the biomes" row
        private const float BiomeHeight = 24f;
        private const float BiomeGap = 6f;
        private const float FromWidth = 48f;   // a thing's icon on its cell

        private const float ListY = 156f;      // the search box and the thing list
        private const float SearchHeight = 28f;
        private const float RailY = 188f;      // the rail, below the search box
        private const float ListBottom = 556f;
        private const float RailWidth = 176f;
        private const float ResultsX = 200f;
        private const float ResultsWidth = 354f;
        private const float RowHeight = 24f;
        private const float HeadingHeight = 28f;
        private const float GroupButtonWidth = 128f;
        private const float FromButtonWidth = 92f;  // a group's own biome set
        private const float QuickRowHeight = 26f;
        private const float QuickIndent = 18f; // a quick pick's label, indented against its family's
        private const float ChipHeight = 22f;
        private const float ChipGap = 4f;

        private const float CellSize = 56f;
        private const float CellGap = 6f;
        private const float MarkSize = 20f;
        private const int Columns = 5;
        private const float HoverY = 562f;
        private const float ButtonsY = 606f;

        private const float FoodRowHeight = 30f;
        private const float FoodRowTallHeight = 46f;
        private const int FoodRowLongText = 60;
        private const float EditWidth = 60f;
        private const float RemoveWidth = 28f;
        private const float StatRowHeight = 26f;
        private const float StatBoxWidth = 58f;

        // What the hover line says when the mouse is on nothing.
        private const string Hint = "In the lists, a click takes a thing or leaves it out; a right-click or its check takes it out; a minus takes it back. From: narrows every group; a group's own biome button narrows only it.";

        private const string Full = "This chest's setup is full.";
        private const string LastBesideBiomes = "This is all this chest takes from its biomes: without it, it would take everything from them. Click the biomes off first, or Clear.";
        private const string LeftOutWithLarger = "This chest takes everything from its biomes but what it leaves out, and this is left out with a larger group: take that group back first.";
        private const string SetupRowLabel = "This chest's setup";

        private static GameObject window;
        private static Text titleText;
        private static InputField nameField;
        private static Text nameLabel;
        private static Text summaryText;
        private static Text hoverText;
        private static Image hoverIcon;
        private static InputField searchBox;
        private static GameObject clearSearch;
        private static RectTransform rail;
        private static RectTransform grid;
        private static Button copyButton;
        private static Button pasteButton;

        // The group whose own biome chips are open, and whether they are under the group's label on its own page.
        private static ItemPick? biomesOpen;
        private static bool biomesOpenOnPage;

        // The food rule open for editing, and a number typed into one of its boxes but not applied yet.
        private static string foodOpen;
        private static (string Token, int Stat, bool Top, string Text)? typedStat;

        // The chest being edited and its setup, as read when last loaded. Reloaded when it changes underneath the window.
        private static Container chest;
        private static ItemPicks picks;
        private static string shownText;

        private static List<Listing> listings;
        private static bool relist;
        private static bool dirty;
        private static bool scrollUp;   // back to the top of the thing list after a change to the search
        private static bool shownKeepHeld; // what the last render's summary line said

        // A name not applied yet: applied once per frame, never letter by letter.
        private static string typedName;
        private static bool boxLetGo;       // a box finished editing: let go of its focus

        private static Container searchedIn; // the chest the search box's text was typed for

        // The setup row's label carries its count.
        private static Text setupRowText;

        // The thing list filtered by the search, one answer per listing and query.
        private static List<Listing> matching;
        private static List<Listing> matchedFrom;
        private static string matchedQuery;

        // Whether the open chip row was laid by the last render.
        private static bool chipsPlaced;

        private static string openDrawn;
        private static Text openRowText;
        private static bool foodRedraw;
        private static GameObject chipRow;

        private static readonly string[] BiomeChoices = Taxonomy.Biomes.Concat(new[] { "Other" }).ToArray();
        private static readonly List<(string Biome, Button Button)> BiomeButtons = new List<(string, Button)>();
        private static readonly List<CellView> Cells = new List<CellView>();
        private static readonly List<GroupView> Groups = new List<GroupView>();
        private static readonly List<(string Biome, Button Button)> Chips = new List<(string, Button)>();
        private static readonly List<(FoodMaking Making, Button Button)> MakingButtons = new List<(FoodMaking, Button)>();
        private static readonly List<(string Biome, Button Button)> FoodChips = new List<(string, Button)>();
        private static readonly List<InputField> StatBoxes = new List<InputField>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static Selection pick = Selection.All;
        private static bool setupView = true;
        private static readonly HashSet<string> OpenFamilies = new HashSet<string>(); // kept for this session: browsing, not membership

        private static string shownName = string.Empty;
        private static string kindName = string.Empty; // what names this kind of chest, in this language

        // What the name box showed when typing began: retyping the same name changes nothing.
        private static string boxShowed = string.Empty;
        private static string typedOver = string.Empty;

        private static readonly SetupSearch SearchState = new SetupSearch();

        // Raised while focus is in a text box of this window, so the game's keys don't fire.
        private static readonly TypingGuard KeyGuard = new TypingGuard(on => GUIManager.BlockInput(on));

        // The food editor's rows' shade.
        private static readonly Color EditorShade = new Color(0f, 0f, 0f, 0.25f);
        private static readonly string[] StatNames = { "Health", "Stamina", "Eitr" };
        private static float builtRoom = -1f; // the room the window was built for: rebuilt when the menu changes scale

        /// <summary>
        /// Open means built and tied to a chest. The window may still be hidden while another
        /// client owns that chest.
        /// </summary>
        internal static bool IsOpen => window != null && chest != null;

        internal static Container Chest => IsOpen ? chest : null;

        internal static void Update()
        {
            KeyGuard.Tick(Typing(), Time.frameCount);

            // Never has been a chest: nothing to touch. Window gone or chest no longer open: close.
            if ((object)chest == null) return;
            if (window == null || !SetupSettings.Active || !StillOpen()) { Close(); return; }

            // Only the chest's owner may edit its setup: the window hides while another client
            // holds it, and shows and reloads when it is held here again.
            bool can = chest.IsOwner();
            if (window.activeSelf != can)
            {
                window.SetActive(can);
                if (can) { Load(); dirty = true; }
                else { typedName = null; typedStat = null; } // still being edited while the lock is lost: don't send it
            }
            if (!can) return;

            // Selection is let go one frame after editing ended, not inside the event that ended
            // it.
            if (boxLetGo) { boxLetGo = false; LetGoOfBoxes(); }

            ShowNameBox();
            // A typed name is applied before FollowName reads the chest's name, so FollowName
            // doesn't show the old name over the new one.
            ApplyName();
            FoodTick();
            FollowName();
            // The chest's setup text is compared each frame. Any change made from outside, a paste
            // for one, reloads and repaints.
            if (ChestSetup.Read(chest) != shownText) { Load(); dirty = true; }
            if (shownKeepHeld != SetupSettings.KeepHeld.Value) dirty = true;

            // The search is applied only once SearchState says it is due, so typing doesn't relay
            // the list on every letter. A new query goes back to the top.
            if (SearchState.Due(Time.time)) { FlushSearch(); dirty = true; scrollUp = true; }
            ShowClearSearch(); // follows the box's text: typed, or cleared with the 'X'

            SetupUi.Wheel(2f, 62f, new[] { grid, rail });

            // A relist builds the listing again and renders, which covers any pending repaint.
            if (relist) { relist = false; dirty = false; ListItems(); Render(); }
            else if (dirty) { dirty = false; Render(); }

            // after Render: a refilled page starts from the top
            if (scrollUp) { scrollUp = false; SetupUi.ScrollToTop(grid); }
        }

        internal static void Toggle(Container which)
        {
            if (IsOpen && chest == which) { CloseClicked(); return; }
            Open(which);
        }

        internal static void Open(Container which)
        {
            if (which != null && SetupSettings.Active && !ChestAccess.MayTouch(which))
            { Messages.Center(Mine.Whose(which, true) + " personal chest: look, don't touch."); return; }

            var gui = InventoryGui.instance;
            // The window opens only for the chest the inventory screen has open, and only for a
            // chest that can take a setup.
            if (!SetupSettings.Active || which == null || gui == null || !Setups.Settable(which) || GameHooks.OpenChest(gui) != which) return;
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;

            // A window built for another menu scale is rebuilt.
            if (window != null && !window.activeSelf && !Mathf.Approximately(builtRoom, SetupUi.Room)) { UnityEngine.Object.Destroy(window); window = null; }
            if (window == null)
            {
                Build(gui);
                if (window == null) return;
            }
            Dock(gui);
            // The search text belongs to one chest. Opening the window on another chest starts it
            // blank, and reopening the same chest keeps it.
            if (searchedIn != which) { searchedIn = which; SearchState.Clear(); searchBox.SetTextWithoutNotify(string.Empty); } // new chest, new search

            chest = which;
            Load();
            setupView = true;
            biomesOpen = null;
            foodOpen = null;
            typedStat = null;

            foodRedraw = false;
            shownName = SetupName.Read(which);
            kindName = GameFacts.Localize(which.m_name);
            typedName = null;
            boxLetGo = false;
            ShowNameBox();
            ShowName();

            relist = false;
            ListItems();
            Render();
            SetupUi.ScrollToTop(grid); // a fresh page: the thing list from the top

            // Shown only to the owner. Update shows it once ownership arrives.
            window.SetActive(which.IsOwner());
            // Drawn last among its siblings, so it sits on top of the inventory panels.
            window.transform.SetAsLastSibling();
            dirty = false; scrollUp = false;
        }

        internal static void Close()
        {
            KeyGuard.Release(); // nothing should keep blocking the keys for a window that is gone
            if (window != null) window.SetActive(false);
            LetGoOfBoxes();
            typedName = null;
            boxLetGo = false;
            // A search still pending is settled on close, so it doesn't fire later for another
            // chest.
            SearchState.Apply(out _);
            chest = null; picks = null; shownText = null;
            biomesOpen = null; foodOpen = null; typedStat = null; foodRedraw = false;
        }

        /// <summary>
        /// The listing is rebuilt at the next Update, not inside the settings event.
        /// </summary>
        internal static void SettingsChanged() => relist = true;

        // === button events (each is Guard-wrapped by the builder below) ===

        private static void CloseClicked()
        {
            // what was typed but not applied yet is applied first
            ApplyName();
            ApplyStat();
            Close();
        }

        private static bool StillOpen()
        {
            var gui = InventoryGui.instance;
            return chest != null && gui != null && InventoryGui.IsVisible()
                && GameHooks.OpenChest(gui) == chest && Setups.Settable(chest);
        }

        // Focus in one of this window's boxes: the game's keys must not act then.
        private static bool Typing()
        {
            return window != null && window.activeInHierarchy
                && ((nameField != null && nameField.isFocused)
                    || (searchBox != null && searchBox.isFocused)
                    || StatBoxFocused());
        }

        // A box that finished editing still holds the selection: hand it back.
        private static void LetGoOfBoxes()
        {
            var es = EventSystem.current;
            var selected = es != null ? es.currentSelectedGameObject : null;
            // Nothing is deselected while the event system is in the middle of selecting
            // something.
            if (selected == null || es.alreadySelecting) return;
            // A box is let go only once it has stopped editing. One still focused keeps the
            // selection.
            if ((nameField != null && selected == nameField.gameObject && !nameField.isFocused) ||
                (searchBox != null && selected == searchBox.gameObject && !searchBox.isFocused) ||
                StatBoxes.Any(box => box != null && selected == box.gameObject && !box.isFocused))
                es.SetSelectedGameObject(null);
        }

        // Name box or label, per the setting: the box where it may be edited, the label where not, never both.
        private static void ShowNameBox()
        {
            var rename = SetupSettings.Rename.Value;
            if (nameField != null && nameField.gameObject.activeSelf != rename) nameField.gameObject.SetActive(rename);
            if (nameLabel != null && nameLabel.gameObject.activeSelf == rename) nameLabel.gameObject.SetActive(!rename);
        }

        // The chest's name is shown as it is: the kind's own, when a chest keeps none of its own
        private static void ShowName()
        {
            var text = shownName.Length > 0 ? shownName : kindName;
            if (nameLabel != null) nameLabel.text = text;
            // A focused box isn't overwritten. boxShowed remembers the text shown, so retyping the
            // same name is ignored.
            if (nameField != null && !nameField.isFocused) { nameField.SetTextWithoutNotify(text); boxShowed = nameField.text; }
        }

        private static void NameEdited(string text)
        {
            boxLetGo = true;
            // Escape ends editing as a cancel, and the typed name is dropped.
            if (nameField != null && nameField.wasCanceled) { typedName = null; return; } // Escape: nothing is changed
            typedName = text ?? string.Empty;
            // The text the box showed before typing is paired with the typed name, so ToWrite can
            // tell an unchanged name from a new one.
            typedOver = boxShowed;
        }

        // Only a name that differs from what the box showed gets written.
        private static void ApplyName()
        {
            // The pending name is taken once, so it is never applied twice.
            var value = typedName; typedName = null;
            if (value == null || chest == null || !SetupSettings.Rename.Value) return;

            var to = SetupName.ToWrite(value, typedOver, SetupName.Raw(chest), kindName);
            // The name was changed but nothing in it can be shown, so the player is told why it
            // stays.
            if (to == null && value != typedOver && SetupName.ShowsNothing(value))
                Messages.Center("Nothing in that name can be shown (tags, angle brackets, dollar signs and blank characters are left out), so its name stays as it was.");
            if (to != null)
            {
                if (SetupName.Write(chest, to)) shownName = SetupName.Read(chest);
                else Messages.Center("Couldn't rename the chest: it isn't yours right now. Try again in a moment.");
            }
            ShowName();
        }

        // Another name arrived while none is being typed (Paste): shown.
        private static void FollowName()
        {
            // Nothing is replaced while the player is typing a name or one is waiting to be
            // applied.
            if (typedName != null || (nameField != null && nameField.isFocused)) return;
            var shown = SetupName.Read(chest);
            if (shown != shownName) { shownName = shown; ShowName(); }
        }

        private static void Load()
        {
            shownText = ChestSetup.Read(chest);
            var parsed = ItemPicks.Parse(shownText);
            // Parse gives null for a missing or unreadable setup. An empty ItemPicks stands in, so
            // picks is never null once loaded. Parsed setups are copied before editing.
            picks = parsed == null ? new ItemPicks() : parsed.Copy();
        }

        // Writes and reloads; false when the game wouldn't take it.
        private static bool Changed()
        {
            // Noted before writing, so the "ordinary chest again" message is given only when a
            // setup existed and is now gone.
            var had = !string.IsNullOrEmpty(shownText);
            // An empty setup is written as null.
            var saved = Setups.Write(chest, picks.IsEmpty ? null : picks);
            if (!saved) Messages.Center("Couldn't change the setup: the chest isn't yours right now. Try again in a moment.");
            // Reloaded even after a failed write, so the window shows what the chest really holds.
            Load();
            ShowSetupCount();
            // Chips stay open only while their group can still have biomes of its own. Otherwise
            // the row is destroyed now rather than at the next render.
            if (biomesOpen != null && !OwnBiomesShown(picks, biomesOpen.Value, biomesOpenOnPage)) CloseChipRow(); // a group that can't show its own biomes any more closes its chip row
            Refresh();
            // Shown only when the chest had a setup, the write succeeded, and the chest now has
            // none.
            if (saved && had && string.IsNullOrEmpty(shownText)) Messages.Center("Nothing is picked any more: it's an ordinary chest again.");
            return saved;
        }

        // True when the click may change the setup: owner, setup unchanged since loading, and readable by this version.
        // Clearing may also replace a setup that is too long to read.
        private static bool CanChange(bool clearing = false)
        {
            if (chest == null || !chest.IsOwner()) { Messages.Center("Couldn't change the setup: the chest isn't yours right now. Try again in a moment."); return false; }
            // Another player or a paste changed the setup since it was loaded. The click is
            // dropped and the window reloaded, so it never writes over a setup it hasn't shown.
            if (ChestSetup.Read(chest) != shownText) { Load(); Render(); return false; } // changed elsewhere: reload first

            // A setup too long to read may only be cleared. A setup from a newer version can't be
            // changed at all.
            if (picks != null && (picks.Readable || (clearing && picks.TooLong))) return true;
            Messages.Center(picks != null && picks.TooLong
                ? "This chest's setup is longer than a setup can be (another mod's, or another version's): Clear gives it a new one."
                : "This chest was set up by a newer version of the pack: update StoreStash to change it.");
            return false;
        }

        // === listing ===

        // The game's items with a name and an icon, once per opened window and again after a settings change;
        // the hide-unknown setting drops what this character never had.
        private static void ListItems()
        {
            listings = new List<Listing>();
            Icons.Clear();
            var db = ObjectDB.instance;
            var player = Player.m_localPlayer;
            if (db == null) return;

            Biomes.Build(line => Module.Log.LogInfo(line));

            bool hiding = SetupSettings.HideUnknown.Value;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var go in db.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                var shared = item != null ? item.m_itemData?.m_shared : null;
                var name = shared?.m_name;
                // Items with no name, names containing '|', and a second item of the same name are
                // skipped, so each name is listed once.
                if (string.IsNullOrEmpty(name) || name.IndexOf('|') >= 0 || !seen.Add(name)) continue; // clone, token or repeat
                // With hide-unknown set, things this character never had are dropped. With no
                // local player, nothing is hidden.
                if (hiding && player != null && !player.IsKnownMaterial(name)) continue;

                // The icon is taken from the item's canonical prefab when there is one.
                var source = GameFacts.Canonical(name);
                var from = source != null ? source.GetComponent<ItemDrop>() : null;
                var shown = (from != null ? from : item).m_itemData;
                var icons = shown?.m_shared?.m_icons;
                if (icons == null || icons.Length == 0) continue;

                listings.Add(Listings.Item(Shelf.Take, name, Setups.ItemName(name), name, null, string.Empty, 1));
                Icons[name] = icons[0];
            }
        }

        // === the pick ===

        // True when the search box had a change still unapplied: applies it for the next render.
        private static bool FlushSearch()
        {
            if (!SearchState.Apply(out bool cleared)) return false;
            // A search cleared to empty moves to All, so the whole list shows rather than a
            // narrowed page.
            if (cleared) { setupView = false; pick = Selection.All; }
            return true;
        }

        private static void ShowClearSearch()
        {
            bool shown = searchBox != null && searchBox.text.Length > 0;
            if (clearSearch != null && clearSearch.activeSelf != shown) clearSearch.SetActive(shown);
        }

        private static void ClearSearch()
        {
            SaveTyped();
            if (searchBox != null) searchBox.SetTextWithoutNotify(string.Empty);
            SearchState.Clear();
            Render();
            SetupUi.ScrollToTop(grid);      // back to the top
        }

        // Whether a thing is shown: on the setup page what the setup names, elsewhere what the pick holds; either way only what the search matches
        internal static bool Shows(Listing e, bool setupView, Selection pick, Func<Listing, bool> inSetup, string query)
        {
            // The search filters both pages: the setup page shows only what the setup covers, and
            // the other pages only their pick.
            return (setupView ? inSetup(e) : Browse.InPick(e, pick, null, null)) && Browse.Matches(e, query);
        }

        private static void Render()
        {
            RenderRail();
            RenderGrid();
            Refresh();
        }

        private static void RenderRail()
        {
            SetupUi.Clear(rail);

            RailRow("All", Count(Selection.All), !setupView && pick.Pick == Pick.All, false, null, () => ShowPick(Selection.All));
            setupRowText = RailRow(SetupRowLabel, SetupCount(), setupView, false, null, ShowSetup);

            var tree = Browse.Tree(Shelf.Take, listings, Orders.Default);
            foreach (var block in Browse.Shown(tree, Count, SearchState.Query.Length > 0, true, OpenFamilies))
            {
                SetupUi.Label(SetupUi.Row(rail, RowHeight).transform, block.Key, 6f, 0f, RailWidth - 20f, RowHeight, 13, TextAnchor.LowerLeft, SetupUi.Quiet, true);
                foreach (var row in block.Value)
                {
                    var each = row;
                    string mark = each.OpenId == null ? null : each.Open ? "[-] " : "[+] ";
                    RailRow(each.Row.Label, each.Count, !setupView && pick.Equals(each.Row.Pick), each.Member, mark, () => RailClicked(each));
                }
            }
        }

        private static Text RailRow(string label, int count, bool picked, bool member, string mark, Action click)
        {
            var row = SetupUi.Row(rail, RowHeight, picked ? SetupUi.RowPicked : SetupUi.RowPlain);
            var background = row.GetComponent<Image>();
            background.raycastTarget = true;
            var clicks = row.AddComponent<SetupClicks>();
            clicks.Left = click;
            clicks.Enter = () => { if (!picked) background.color = SetupUi.RowHover; };
            clicks.Exit = () => background.color = picked ? SetupUi.RowPicked : SetupUi.RowPlain;
            float x = member ? 22f : 6f;
            return SetupUi.Label(row.transform, (mark ?? string.Empty) + label + $" ({count})", x, 0f, RailWidth - x - 14f, RowHeight, 14,
                TextAnchor.MiddleLeft, picked ? SetupUi.Plain : SetupUi.Quiet, false);
        }

        // The setup row's label carries its count
        private static void ShowSetupCount()
        {
            if (setupRowText != null) setupRowText.text = $"{SetupRowLabel} ({SetupCount()})";
        }

        // How many things a pick holds, among those the search matches.
        private static int Count(Selection which)
        {
            return Matching().Count(e => Browse.InPick(e, which, null, null));
        }

        // How many things this chest's setup names, among those the search matches
        private static int SetupCount()
        {
            return Matching().Count(InSetupView);
        }

        // The search, applied to the listing once per query
        private static List<Listing> Matching()
        {
            var query = SearchState.Query;
            // The filtered list is rebuilt only when the listing object or the query changes.
            // ListItems makes a new list, so a reference check is enough.
            if (matching == null || matchedFrom != listings || matchedQuery != query)
            {
                matchedFrom = listings;
                matchedQuery = query;
                // With an empty query the listing itself is shared, not copied.
                matching = query.Length == 0 ? listings : listings.Where(e => Browse.Matches(e, query)).ToList();
            }
            return matching;
        }

        private static void RailClicked(Browse.ShownRow row)
        {
            if (row.OpenId != null)
            {
                // A click opens a family row's sub-rows from anywhere. It closes them only when
                // that family's page is already shown, so a first click on an open family just
                // goes to it.
                var page = !setupView && pick.Equals(row.Row.Pick);  // a family row closes only from its own page
                if (!row.Open) OpenFamilies.Add(row.OpenId);
                else if (page) OpenFamilies.Remove(row.OpenId);
            }
            ShowPick(row.Row.Pick);
        }

        private static void ShowPick(Selection to)
        {
            SaveTyped();
            FlushSearch();
            setupView = false;
            pick = to;
            // Open chips belong to a group on the old page, and a new page must not reopen them.
            biomesOpen = null;  // a chip row under the old pick belongs to a group no longer on this page
            Render();
            SetupUi.ScrollToTop(grid); // a new page: its things from the top
        }

        // The setup's own rail row: what the chest takes now
        private static void ShowSetup()
        {
            SaveTyped();
            FlushSearch();
            setupView = true;
            biomesOpen = null;
            Render();
            SetupUi.ScrollToTop(grid); // a new page: its things from the top
        }

        // What the setup page shows: whatever the setup takes, or names by itself, nothing else
        private static bool InSetupView(Listing e) =>
            picks != null && (picks.Fit(e.Key) > 0 || picks.Has(ItemPick.OfItem(e.Key), false) || picks.Has(ItemPick.OfItem(e.Key), true));

        // === the thing list ===

        private static void RenderGrid()
        {
            SetupUi.Clear(grid);
            Cells.Clear();
            Groups.Clear();
            Chips.Clear();
            MakingButtons.Clear();
            FoodChips.Clear();
            StatBoxes.Clear();
            openDrawn = null;
            openRowText = null;
            chipRow = null;
            chipsPlaced = false;
            bool shownFoods = false;
            var query = SearchState.Query;
            var search = listings.Where(e => Shows(e, setupView, pick, InSetupView, query));
            Dimension family;
            string heading;
            if (setupView)
            {
                // The setup's own page: nothing but what the chest takes
                family = Browse.Family(Orders.Default);
                heading = SetupRowLabel;
                // Only quick picks the setup holds, taken or left out, are listed on the setup
                // page.
                var picked = Taxonomy.QuickPicks.Where(quick => QuickHeld(picks, quick)).ToList();
                if (picked.Count > 0)
                {
                    Heading("Quick picks");
                    foreach (var quick in picked) QuickRow(quick);
                }
                if (picks != null && picks.Foods.Count > 0) shownFoods = FoodRules(false);
            }
            else
            {
                family = Browse.AutoDimension(Shelf.Take, pick, Orders.Default);
                heading = Browse.Label(pick, null);
                var own = pick.Pick == Pick.Family ? (ItemPick?)ItemPick.OfFamily(pick.Value)
                         : pick.Pick == Pick.Member ? ItemPick.OfMember(pick.Value, pick.Member)
                         : null;
                if (own != null)
                {
                    Heading("All of " + (pick.Pick == Pick.Member ? pick.Member : pick.Value), own, true);

                    // The quick picks of this page, each where a listed thing answers for it
                    foreach (var quick in QuickPicksOn(pick))
                    {
                        // A quick pick is offered only where some listed thing belongs to it, so a
                        // search or hide-unknown never leaves a pick that matches nothing.
                        bool found = listings.Any(e => e.Item != null && e.Item.Family == quick.Family && e.Item.InGroup(quick.Label));
                        if (QuickRowShown(QuickHeld(picks, quick), SetupSettings.QuickPicks.Value, query.Length > 0, found)) QuickRow(quick);
                    }

                    if (FoodPage(pick) && picks != null)
                    {
                        // Adding food rules is offered only with the setting on and no search.
                        // Existing rules always show, so they can still be edited or removed.
                        bool showFoods = SetupSettings.FoodRules.Value && query.Length == 0;
                        if (showFoods || picks.Foods.Count > 0) shownFoods = FoodRules(showFoods);
                    }
                }
            }

            var sections = Browse.Sections(search, family, heading, Browse.Sorter("progression", null));
            if (sections.Count == 0) Note(EmptyNote(query));
            foreach (var section in sections)
            {
                Heading(section.Key, HeadingGroup(setupView, pick, family, section.Key));
                ThumbnailRows(section.Value);
            }
            // The chip row was laid only if its group still has a row on this page. Otherwise
            // biomesOpen is forgotten, so a later page doesn't show it.
            if (!chipsPlaced) biomesOpen = null;    // its group is no longer on this page
            // A rule's editor is drawn only while its rule is listed. Otherwise foodOpen is
            // forgotten.
            if (!shownFoods) foodOpen = null;
        }

        // Whether a setup holds a quick pick, taken or left out
        internal static bool QuickHeld(ItemPicks picks, QuickPick quick)
        {
            if (picks == null) return false;
            var group = ItemPick.OfGroup(quick.Family, quick.Label);
            // A quick pick counts as held whether it is taken or left out.
            return picks.Has(group, false) || picks.Has(group, true);
        }

        // Whether one quick pick row is laid: a setup that holds it always; otherwise the setting and no search, and only
        // when a listed thing answers for it
        internal static bool QuickRowShown(bool held, bool setting, bool searching, bool found)
            => held || (setting && !searching && found);

        // The quick picks that land on a page: a family's, or a member's that names that member
        internal static IEnumerable<QuickPick> QuickPicksOn(Selection page)
        {
            foreach (var quick in Taxonomy.QuickPicks)
                if ((page.Pick == Pick.Family && quick.Family == page.Value)
                    || (page.Pick == Pick.Member && quick.Family == page.Value && quick.Member.Length > 0 && quick.Member == page.Member))
                    yield return quick;
        }

        private static string EmptyNote(string query)
        {
            if (query.Length == 0)
            {
                if (!setupView) return "Nothing here that you have found yet.";
                if (picks != null && !picks.Readable) return "This version can't follow this chest's setup: the line at the top says why.";
                if (picks != null && !picks.IsEmpty) return "Nothing it takes is listed here: what it picks comes only from biomes its From: row leaves out, or isn't listed (not found yet, or another mod's). The line at the top says what it takes.";
                return "Nothing picked yet: pick a family, a kind or single things from the list on the left. Until then this is an ordinary chest.";
            }
            // Items matching the query anywhere. The note points to All when this page is empty
            // but All isn't.
            int found = Matching().Count;
            if ((setupView || pick.Pick != Pick.All) && found > 0)
                return $"Nothing matches \"{query}\" here. All has {found} for it.";
            return "Nothing matches \"" + query + "\"." + (SetupSettings.HideUnknown.Value ? " Only what this character has found is listed." : string.Empty);
        }

        // The group a section heading stands for, if it may carry group buttons
        internal static ItemPick? HeadingGroup(bool setupView, Selection pick, Dimension dimension, string key)
        {
            // On the setup page and pages by family, each section is a family. Otherwise a section
            // heading is a group only where its dimension lines up with the page's pick level, and
            // takes no buttons where it doesn't.
            return setupView || dimension.Id == "family" ? ItemPick.OfFamily(key)
                : dimension.Id == "section" && pick.Pick == Pick.Family ? ItemPick.OfMember(pick.Value, key)
                : dimension.Id == "sub" && pick.Pick == Pick.Member ? ItemPick.OfKind(pick.Value, pick.Member, key)
                : dimension.Id == "biome" && pick.Pick == Pick.Family && Setups.IsBiomeFamily(pick.Value) ? ItemPick.OfMember(pick.Value, key)
                : (ItemPick?)null;
        }

        private sealed class CellView
        {
            public Listing Listing;
            public GameObject Cell;
            public Image Background;
            public Image Icon;
            public Sprite Picture;
            public Image Mark;
            public bool Hot;
        }

        // A group's row: its take button, its label, and its own From: button (null where it can't have biomes of its own)
        private sealed class GroupView
        {
            public ItemPick Pick;
            public Button Button;
            public Text Text;
            public Text Label;
            public float LabelWide;
            public float LabelNarrow;
            public bool Page; // the group's own "All of" heading
            public Button From;
            public Text FromText;
        }

        internal enum GroupState { None, Taken, TakenWithin, InBiomes, LeftOut, OutsideBiomes }

        private static void Heading(string label, ItemPick? group = null, bool page = false)
        {
            var row = SetupUi.Row(grid, 28f);
            var text = SetupUi.Label(row.transform, label, 4f, 0f, LabelWidth(4f, false), 28f, 16, TextAnchor.MiddleLeft, SetupUi.Orange, true);
            if (group != null) GroupButtons(row, text, group.Value, page, 28f, 4f);
        }

        // A quick pick's own row: its label indented against the heading's, and the same buttons the group rows carry
        private static void QuickRow(QuickPick quick)
        {
            var row = SetupUi.Row(grid, QuickRowHeight, SetupUi.RowPlain);
            var background = row.GetComponent<Image>();
            background.raycastTarget = true;
            var text = SetupUi.Label(row.transform, quick.Label, QuickIndent, 0f, LabelWidth(QuickIndent, false), QuickRowHeight, 14, TextAnchor.MiddleLeft, SetupUi.Plain, true);
            var clicks = row.AddComponent<SetupClicks>();
            clicks.Enter = () => { background.color = SetupUi.RowHover; ShowQuickHover(quick); };
            clicks.Exit = () => { background.color = SetupUi.RowPlain; ClearHover(); };
            GroupButtons(row, text, ItemPick.OfGroup(quick.Family, quick.Label), false, QuickRowHeight, QuickIndent);
        }

        /// <summary>
        /// Food rules show on the Food family page and on its "Ready to Eat" member.
        /// </summary>
        internal static bool FoodPage(Selection page) => page.Pick == Pick.Family && page.Value == "Food"
            || (page.Pick == Pick.Member && page.Value == "Food" && page.Member == "Ready to Eat");

        // The food rules, each with its editor under it when open; true while one is open
        private static bool FoodRules(bool adding)
        {
            Heading("Food rules");
            bool shown = false;
            // Sorted by token with ordinal comparison, so rules keep one order across redraws
            // whatever the culture.
            foreach (var food in picks.Foods.OrderBy(f => f.Token(true), StringComparer.Ordinal))
            {
                var token = food.Token(true);
                FoodRow(food, token);
                if (token == foodOpen) { FoodEditor(food); shown = true; }
            }
            if (adding) AddFoodRow();
            return shown;
        }

        // A rule's own row: its label, Edit or Close, and X to take it out; a long label gets a taller row
        private static void FoodRow(SetupFood food, string token)
        {
            var label = Setups.FoodLabel(food);
            // A label longer than 60 characters gets the 46-high row. Best fit then shrinks the
            // text between 13 and 9.
            float height = label.Length > FoodRowLongText ? FoodRowTallHeight : FoodRowHeight;
            var row = SetupUi.Row(grid, height, SetupUi.RowPlain);
            var background = row.GetComponent<Image>();
            background.raycastTarget = true;
            const float right = 334f;
            float width = right - RemoveWidth - EditWidth - 12f - QuickIndent;
            var text = SetupUi.Label(row.transform, label, QuickIndent, 0f, width, height, 13, TextAnchor.MiddleLeft, SetupUi.Good, true);

            // A long label sets in the biggest size that fits
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 9;
            text.resizeTextMaxSize = 13;
            // The open rule's row is recorded so FoodChanged can update its label in place while a
            // redraw is held back.
            if (token == foodOpen) { openDrawn = token; openRowText = text; }
            var clicks = row.AddComponent<SetupClicks>();
            clicks.Left = () => Module.Guard("opening a food rule", () => FoodEditClicked(token));
            // The hover looks the rule up through Current, because its token may have changed
            // since this row was drawn.
            clicks.Enter = () => { background.color = SetupUi.RowHover; ShowFoodHover(Current(token)); };
            clicks.Exit = () => { background.color = SetupUi.RowPlain; ClearHover(); };
            float y = (height - 24f) / 2f; // centred on the row
            SmallText(SetupUi.Button(row.transform, token == foodOpen ? "Close" : "Edit", right - RemoveWidth - 6f - EditWidth, y, EditWidth, 24f,
                () => Module.Guard("opening a food rule", () => FoodEditClicked(token))), 13);
            var remove = SetupUi.Button(row.transform, "X", right - RemoveWidth, y, RemoveWidth, 24f,
                () => Module.Guard("taking a food rule out", () => FoodRemoveClicked(token)));
            SmallText(remove, 13);
            var removeClicks = remove.gameObject.AddComponent<SetupClicks>();
            removeClicks.Enter = () => ShowLine("Click: this chest no longer takes food by this rule.");
            removeClicks.Exit = ClearHover;
        }

        private static void AddFoodRow()
        {
            var row = SetupUi.Row(grid, FoodRowHeight, SetupUi.RowPlain);
            var add = SetupUi.Button(row.transform, "Add a food rule", QuickIndent, 3f, 160f, 24f,
                () => Module.Guard("adding a food rule", FoodAddClicked));
            SmallText(add, 13);
            var clicks = add.gameObject.AddComponent<SetupClicks>();
            clicks.Enter = () => ShowLine("<b>A food rule</b>: food ready to eat from the biomes you pick, prepared dishes or simple foods (or any), and with the health, stamina and eitr you type. It starts with any food; a chest can have several.");
            clicks.Exit = ClearHover;
        }

        // An open rule's editor: its making, its biomes, and a least and most box for each number
        private static void FoodEditor(SetupFood food)
        {
            var made = SetupUi.Row(grid, FoodRowHeight, EditorShade);
            SetupUi.Label(made.transform, "Made:", QuickIndent, 0f, 52f, FoodRowHeight, 13, TextAnchor.MiddleLeft, SetupUi.Quiet, true);
            float at = 72f;
            // Three making buttons share the row from 72 to 334, less 8. Each is (334 - 72 - 8) /
            // 3, about 84.7 wide, with a gap of 4 between them.
            float third = (334f - at - 8f) / 3f;
            foreach (var choice in new[] { (FoodMaking.Any, "Any food"), (FoodMaking.PreparedDishes, "Prepared Dishes"), (FoodMaking.SimpleFoods, "Simple Foods") })
            {
                var making = choice.Item1;
                var button = SetupUi.Button(made.transform, choice.Item2, at, 3f, third, 24f,
                    () => Module.Guard("changing a food rule", () => FoodMakingClicked(making)));
                SmallText(button, 12);
                var clicks = button.gameObject.AddComponent<SetupClicks>();
                clicks.Enter = () => ShowLine(MakingWords(making));
                clicks.Exit = ClearHover;
                MakingButtons.Add((making, button));
                at += third + 4f;
            }

            var biomeRow = SetupUi.Row(grid, 54f, EditorShade);
            float left = QuickIndent;
            // Five chips to a line: (334 - 18 - 16) / 5 = 60 wide, with gaps of 4. Chip i sits in
            // column i % 5 and row i / 5, and a row of 54 holds two lines of 26.
            float columnWidth = (334f - left - Pad) / 5f;
            for (int i = 0; i < BiomeChoices.Length; i++)
            {
                var biome = BiomeChoices[i];
                var button = SetupUi.Button(biomeRow.transform, biome,
                    left + (i % 5) * (columnWidth + 4f), 3f + (i / 5) * 26f, columnWidth, ChipHeight,
                    () => Module.Guard("changing a food rule's biomes", () => FoodBiomeClicked(biome)));
                SmallText(button, 11);
                var clicks = button.gameObject.AddComponent<SetupClicks>();
                clicks.Enter = () => ShowFoodChipHover(biome);
                clicks.Exit = ClearHover;
                FoodChips.Add((biome, button));
            }

            for (int stat = 0; stat < StatNames.Length; stat++)
            {
                var row = SetupUi.Row(grid, 28f, EditorShade);
                SetupUi.Label(row.transform, StatNames[stat], QuickIndent, 0f, 64f, 28f, 13, TextAnchor.MiddleLeft, SetupUi.Plain, true);
                StatSpan span = FoodEdits.SpanOf(food, stat);
                const float x = 84f;
                StatBox(row.transform, x, stat, false, span.From);
                SetupUi.Label(row.transform, "to", x + StatBoxWidth, 0f, 28f, 28f, 13, TextAnchor.MiddleCenter, SetupUi.Quiet, false);
                StatBox(row.transform, x + StatBoxWidth + 28f, stat, true, span.To);
                if (stat == 0)
                    SetupUi.Label(row.transform, "(empty: any)", x + 116f + 34f, 0f, 100f, 28f, 12, TextAnchor.MiddleLeft, SetupUi.Quiet, false);
            }
        }

        private static void StatBox(Transform parent, float x, int stat, bool top, int? value)
        {
            var box = SetupUi.Field(parent, x, 2f, StatBoxWidth, 24f, 14, top ? "most" : "least");
            // Four digits and integer input limit a box to whole numbers of at most four digits.
            // The range itself is checked when the number is applied.
            box.characterLimit = 4;
            box.contentType = InputField.ContentType.IntegerNumber;
            box.SetTextWithoutNotify(value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            box.onEndEdit.AddListener(text => Module.Guard("typing a food rule's number", () => StatEdited(box, stat, top, text)));
            box.gameObject.AddComponent<SetupTypingWatch>().Selected = () => KeyGuard.Hold();
            var clicks = box.gameObject.AddComponent<SetupClicks>();
            clicks.Enter = () => ShowLine("The " + (top ? "most" : "least") + " " + StatNames[stat].ToLowerInvariant() + " a food may give, as a whole number; empty: any. Enter, or a click elsewhere, keeps it.");
            clicks.Exit = ClearHover;
            StatBoxes.Add(box);
        }

        private static void SmallText(Button button, int size)
        {
            var text = SetupUi.TextOf(button);
            if (text == null) return;
            text.fontSize = size;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 8;
            text.resizeTextMaxSize = size;
        }

        // A number box focused or still selected counts as typing
        private static bool StatBoxFocused()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            foreach (var box in StatBoxes)
                if (box != null && (box.isFocused || (selected != null && selected == box.gameObject))) return true;
            return false;
        }

        /// <summary>
        /// Either button held counts, so a right-click in progress also holds back a redraw.
        /// </summary>
        private static bool MouseHeld() => ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1);

        // The token a row stands for now: the open rule's current token, when it is the row drawn open
        private static string Current(string token)
        {
            // Rows are drawn with the token their rule had when the list was laid. While the open
            // rule is edited without a redraw, its row still holds the old token, and this maps it
            // to the rule's current one.
            if (token == null || token != openDrawn || foodOpen == null) return token;
            return foodOpen;
        }

        // A rule changed: redrawn at once, unless a box is focused or the mouse held, when only its row's label follows until then
        private static void FoodChanged()
        {
            // Relaying the list while a box is focused or the mouse is held would destroy the box
            // or button under the cursor. Only the open row's label is updated, and FoodTick
            // redraws later.
            if (StatBoxFocused() || MouseHeld())
            {
                var open = FoodEdits.ByToken(picks, foodOpen);
                if (openRowText != null && open != null) openRowText.text = Setups.FoodLabel(open);
                foodRedraw = true;
                Refresh();
                return;
            }
            foodRedraw = false;
            RenderGrid(); // the rule's own summary may have changed
            Refresh();
        }

        // A typed number is applied, and a held redraw done, once the mouse lets go
        private static void FoodTick()
        {
            // A typed number is applied once no mouse button is held, so a click already under way
            // can finish on the controls as they are.
            if (typedStat.HasValue && !MouseHeld()) ApplyStat();
            if (foodRedraw && !StatBoxFocused() && !MouseHeld()) { foodRedraw = false; RenderGrid(); Refresh(); }
        }

        // Typed numbers are applied before a click reads the setup; the clicked token follows the rule it stood for
        private static string TypedFirst(string token)
        {
            // Resolved before SaveTyped, because applying the typed number may change the open
            // rule's token. Followed then carries the clicked token over to the rule's new one.
            var targeted = Current(token);
            var settled = SaveTyped();
            return FoodEdits.Followed(targeted, settled.Token, settled.To);
        }

        // Applies a typed number, if any: the rule's token before and after, or nulls when nothing changed
        internal static (string Token, string To) SaveTyped()
        {
            if (!typedStat.HasValue) return (null, null);
            return ApplyStat();
        }

        private static void FoodEditClicked(string token)
        {
            token = TypedFirst(token);
            // A click on the open rule closes it. Any other rule opens in its place.
            foodOpen = foodOpen == token ? null : token;
            foodRedraw = false;
            RenderGrid();
            Refresh();
        }

        private static void FoodRemoveClicked(string token)
        {
            token = TypedFirst(token);
            if (!CanChange()) return;
            // Recorded before removal, so Widening can tell whether this removal left the From:
            // row alone.
            bool wasAll = picks.TakesGroups;
            // The token is found again after typed numbers were applied. A rule already gone
            // changes nothing.
            if (!picks.RemoveFood(FoodEdits.ByToken(picks, token))) return;
            if (foodOpen == token) foodOpen = null;
            bool saved = Changed();
            FoodChanged();
            if (saved) Say(Widening(wasAll, picks));
        }

        private static void FoodAddClicked()
        {
            // Any typed number is applied before a rule is added.
            TypedFirst(null);
            if (!CanChange()) return;
            var added = new SetupFood { Making = FoodMaking.Any };
            var token = added.Token(true);
            // A second blank "Any food" rule would have the same token. The existing one is opened
            // instead.
            if (!picks.HasFood(added))
            {
                bool wasAlone = BiomesAlone(picks);
                // A setup with no room is left as it was.
                if (!picks.AddFood(added)) { Messages.Center(Full); return; }
                // A rule not saved isn't opened. The list is redrawn from the reloaded setup.
                if (!Changed()) { FoodChanged(); return; }
                // Before, the From: row stood alone and took everything from its biomes. The new
                // rule now narrows it to food.
                if (wasAlone) Messages.Center("This chest took everything from its biomes: now it takes only food by its food rules from them.");
            }
            foodOpen = token;
            FoodChanged();
        }

        private static void FoodMakingClicked(FoodMaking making) => ChangeFood(food => food.Making = making);

        private static void FoodBiomeClicked(string biome) => ChangeFood(food =>
        {
            // Each chip toggles: taken off if lit, lit if not.
            if (!food.Biomes.Remove(biome)) food.Biomes.Add(biome);
        });

        private static void StatEdited(InputField box, int stat, bool top, string text)
        {
            boxLetGo = true;
            if (box != null && box.wasCanceled) { typedStat = null; return; } // Escape: nothing changes
            // The token of the rule open at the time of typing is kept with the number, so the
            // number lands on that rule even if another is opened before it is applied.
            typedStat = (foodOpen, stat, top, text ?? string.Empty);
        }

        private static (string Token, string To) ApplyStat()
        {
            var typed = typedStat;
            typedStat = null;
            if (typed == null || chest == null || picks == null) return (null, null);
            // A setup that changed underneath is reloaded before the number is applied, and
            // CanChange below then sees it as current.
            if (chest.IsOwner() && ChestSetup.Read(chest) != shownText) { Load(); dirty = true; }

            var (openAtType, stat, top, value) = typed.Value;
            // Target picks the rule the number was typed for, here or still open; null when that
            // rule is gone.
            var targeted = FoodEdits.Target(picks, openAtType, foodOpen);
            if (targeted == null || !CanChange()) return (null, null);

            switch (FoodEdits.ApplyTyped(picks, targeted, stat, top, value, out var edited))
            {
                case TypedResult.Changed:
                {
                    bool saved = Changed();
                    // The editor follows its rule to the new token only if the change was saved.
                    // Otherwise the old token still names the rule.
                    if (saved && foodOpen == targeted) foodOpen = edited;
                    FoodChanged();
                    // The caller gets the old and new tokens only for a saved change, so a clicked
                    // token is not remapped to a rule that wasn't written.
                    return saved ? (targeted, edited) : (null, null);
                }
                case TypedResult.Invalid:
                    Messages.Center(string.Format("A food rule's numbers are whole numbers from 0 to {0}; empty: any.", 9999));
                    FoodChanged();
                    return (null, null);
                case TypedResult.Full:
                    Messages.Center(Full);
                    FoodChanged();
                    return (null, null);
                case TypedResult.Gone:
                    FoodChanged();
                    return (null, null);
                default:
                    return (null, null);
            }
        }

        private static void ChangeFood(Action<SetupFood> change)
        {
            TypedFirst(null);
            if (!CanChange()) return;
            var token = foodOpen;
            var food = FoodEdits.ByToken(picks, token);
            if (food == null) { FoodChanged(); return; }

            var replacement = food.Copy();
            change(replacement);
            var key = replacement.Token(true);
            // A change that leaves the rule's token unchanged is not written.
            if (key == token) return;
            // ReplaceFood may refuse when the setup has no room for the new form. The rule then
            // stays as it was.
            if (!picks.ReplaceFood(food, replacement)) { Messages.Center(Full); return; }

            // A rule that wasn't saved stays open under its old token
            foodOpen = Changed() ? key : token;
            FoodChanged();
        }

        private static void ShowFoodHover(string token)
        {
            var food = FoodEdits.ByToken(picks, token);
            if (picks == null || food == null) return;
            string where = food.Biomes.Count > 0 ? "from its own biomes (the From: row doesn't narrow it)"
                : picks.InBiomes.Count > 0 ? "from " + Setups.BiomesInWords(picks.InBiomes) + ", as the From: row says" : "from any biome";
            ShowLine("<b>" + Setups.FoodLabel(food) + "</b>: food ready to eat, " + where + ".\nClick or Edit to change it; X takes it out.");
        }

        private static void ShowFoodChipHover(string biome)
        {
            var food = FoodEdits.ByToken(picks, foodOpen);
            if (food == null) return;
            string what = biome == "Other" ? "food of no biome" : "food from the " + biome;
            ShowLine(food.Biomes.Contains(biome) ? "Click: this rule no longer takes " + what + "."
                : food.Biomes.Count > 0 ? "Click: this rule takes " + what + " too." : "Click: this rule takes only " + what + " (with no biome lit, it follows the From: row).");
        }

        internal static string MakingWords(FoodMaking making) => making switch
        {
            FoodMaking.PreparedDishes => "<b>Prepared Dishes</b>: food made at a cauldron, stone oven, mead ketill or food preparation table, and feasts.",
            FoodMaking.SimpleFoods => "<b>Simple Foods</b>: the rest of the food ready to eat: eaten as you find or pick it, or cooked on a cooking station.",
            _ => "<b>Any food</b> ready to eat, prepared or simple."
        };

        private static void ShowLine(string text)
        {
            hoverIcon.enabled = false;
            hoverText.text = text;
        }

        private static void GroupButtons(GameObject row, Text label, ItemPick each, bool page, float height = FoodRowHeight, float labelX = 4f)
        {
            // The take button sits at the right end of the 334-wide content, and the From: button
            // to its left with a gap of 6.
            var button = SetupUi.Button(row.transform, string.Empty, 334f - GroupButtonWidth, 3f, GroupButtonWidth, height - 6f,
                () => Module.Guard("changing a chest's setup", () => GroupClicked(each)));
            // A right-click on the button runs without Module.Guard, unlike the left click.
            button.gameObject.AddComponent<SetupClicks>().Right = () => GroupRightClicked(each);
            var buttonText = SetupUi.TextOf(button);
            if (buttonText != null) { buttonText.fontSize = 13; buttonText.resizeTextForBestFit = true; buttonText.resizeTextMinSize = 9; buttonText.resizeTextMaxSize = 13; }

            // The label stops before the group's own From: button, when there is one.
            var grouped = new GroupView { Pick = each, Button = button, Text = buttonText, Label = label, Page = page,
                LabelWide = LabelWidth(labelX, false), LabelNarrow = LabelWidth(labelX, true) };
            if (CanHaveOwnBiomes(each))
            {
                var from = SetupUi.Button(row.transform, string.Empty, 334f - GroupButtonWidth - 6f - FromButtonWidth, 3f, FromButtonWidth, height - 6f,
                    () => Module.Guard("showing a group's own biomes", () => FromClicked(each, page)));
                var fromClicks = from.gameObject.AddComponent<SetupClicks>();
                fromClicks.Enter = () => ShowFromHover(each);
                fromClicks.Exit = ClearHover;
                var fromText = SetupUi.TextOf(from);
                if (fromText != null) { fromText.fontSize = 12; fromText.resizeTextForBestFit = true; fromText.resizeTextMinSize = 9; fromText.resizeTextMaxSize = 12; }
                // Hidden at build. ShowGroup shows it when the group may show its own biomes.
                from.gameObject.SetActive(false);
                grouped.From = from; grouped.FromText = fromText;
            }
            Groups.Add(grouped);

            // The open chip row, under this group's label: rebuilt by every render.
            if (biomesOpen != null && biomesOpen.Value.Equals(each) && biomesOpenOnPage == page && picks != null && OwnBiomesShown(picks, each, page))
                ChipRow(each);
        }

        // The group row's label width, leaving the buttons' columns clear
        private static float LabelWidth(float x, bool beforeBiomeButton)
        {
            // The label stops 4 short of the take button. With the From: button it loses that
            // button's 92 and a gap of 6 too: 334 - 128 - 4 - x, or 98 less.
            const float room = 334f - GroupButtonWidth - 4f;
            return (beforeBiomeButton ? room - FromButtonWidth - 6f : room) - x;
        }

        // A group's own biome chips, under its label.
        private static void ChipRow(ItemPick group)
        {
            var row = SetupUi.Row(grid, 54f, EditorShade);
            chipRow = row;
            float left = QuickIndent;
            float width = (334f - left - Pad) / 5f;
            for (int i = 0; i < BiomeChoices.Length; i++)
            {
                var biome = BiomeChoices[i];
                float x = left + (i % 5) * (width + 4f);
                float y = 3f + (i / 5) * 26f;
                var button = SetupUi.Button(row.transform, biome, x, y, width, ChipHeight,
                    () => Module.Guard("changing a group's own biomes", () => OwnBiomeClicked(group, biome)));
                var clicks = button.gameObject.AddComponent<SetupClicks>();
                clicks.Enter = () => ShowChipHover(group, biome);
                clicks.Exit = ClearHover;
                var text = SetupUi.TextOf(button);
                if (text != null) { text.fontSize = 11; text.resizeTextForBestFit = true; text.resizeTextMinSize = 8; text.resizeTextMaxSize = 11; }
                Chips.Add((biome, button));
            }
            chipsPlaced = true;
        }

        private static void CloseChipRow()
        {
            biomesOpen = null;
            Chips.Clear();
            if (chipRow != null)
            {
                chipRow.SetActive(false);
                // Deactivated at once, because Destroy completes only at the end of the frame.
                UnityEngine.Object.Destroy(chipRow);
            }
            chipRow = null;
        }

        private static void Note(string text)
        {
            var row = SetupUi.Row(grid, 60f);
            SetupUi.Label(row.transform, text, 6f, 4f, 324f, 52f, 14, TextAnchor.UpperLeft, SetupUi.Quiet, false);
        }

        // The things of one section, in rows of cells: a click takes or leaves out, a right-click takes out
        private static void ThumbnailRows(List<Listing> things)
        {
            GameObject row = null;
            for (int i = 0; i < things.Count; i++)
            {
                // A new row every five things. Cell i sits at 4 + (i % 5) × 62, so the fifth
                // starts at 252 and ends at 308.
                if (i % Columns == 0) row = SetupUi.Row(grid, CellSize + 2f);
                var listing = things[i];
                float x = 4f + (i % Columns) * (CellSize + CellGap);
                var cell = SetupUi.Box("StoreStash_SetupCell", row.transform, x, 1f, CellSize, CellSize, SetupUi.Cell);
                var background = cell.GetComponent<Image>();
                background.raycastTarget = true;
                Icons.TryGetValue(listing.Key, out var sprite);
                var icon = SetupUi.Icon(cell.transform, sprite, 4f, 4f, FromWidth);
                var view = new CellView { Listing = listing, Cell = cell, Background = background, Icon = icon, Picture = sprite };
                var clicks = cell.AddComponent<SetupClicks>();
                clicks.Left = () => CellClicked(view);
                clicks.Right = () => CellRightClicked(view);
                clicks.Enter = () => ShowHover(listing, sprite);
                clicks.Exit = ClearHover;
                Cells.Add(view);
            }
        }

        // Repaints everything from the setup: summary, buttons, cells, groups and chips
        private static void Refresh()
        {
            // Nothing is painted before a setup has loaded.
            if (picks == null) return;
            shownKeepHeld = SetupSettings.KeepHeld.Value;
            summaryText.text = Setups.Sentence(picks, shownKeepHeld, 4);
            bool showButtons = SetupSettings.CopyButtons.Value;
            // Both buttons follow one setting, so checking Copy covers Paste.
            if (copyButton.gameObject.activeSelf != showButtons)
            {
                copyButton.gameObject.SetActive(showButtons);
                pasteButton.gameObject.SetActive(showButtons);
            }
            foreach (var cell in Cells) ShowCell(cell);
            foreach (var group in Groups) ShowGroup(group);
            foreach (var (biome, button) in BiomeButtons) ShowBiomeButton(button, picks.InBiomes.Contains(biome));
            // Chips light only the open group's own biomes.
            var own = biomesOpen != null ? picks.OwnBiomesOf(biomesOpen.Value) : null;
            foreach (var (biome, button) in Chips) ShowBiomeButton(button, own != null && own.Contains(biome));
            var food = FoodEdits.ByToken(picks, foodOpen);
            foreach (var (making, button) in MakingButtons) ShowBiomeButton(button, food != null && food.Making == making);
            foreach (var (biome, button) in FoodChips) ShowBiomeButton(button, food != null && food.Biomes.Contains(biome));
        }

        private static void ShowBiomeButton(Button button, bool on)
        {
            Controls.Choose(button, on);
            var text = SetupUi.TextOf(button);
            // The text color is reset to orange only when it differs, so an unchanged button isn't
            // redrawn.
            if (text != null && text.color != SetupUi.Orange) text.color = SetupUi.Orange;
        }

        private static void ShowCell(CellView cell)
        {
            if (picks == null) return;
            var name = cell.Listing.Key;
            // Taken, from any pick, wins over left out by name in the cell's look.
            bool taken = picks.Fit(name) > 0;
            bool excepted = picks.Has(ItemPick.OfItem(name), true);
            cell.Background.color = taken ? SetupUi.CellTaken : excepted ? SetupUi.CellExcepted : SetupUi.Cell;
            cell.Icon.color = new Color(1f, 1f, 1f, taken ? 1f : excepted ? 0.5f : 0.4f);
            var shape = SetupMarks.Of(taken, excepted, cell.Hot);
            // With no mark to show, Hot is reset, so a leftover hover doesn't keep the mark once
            // the pointer has left.
            if (shape == MarkShape.None)
            {
                cell.Hot = false;
                if (cell.Mark != null && cell.Mark.gameObject.activeSelf) cell.Mark.gameObject.SetActive(false);
                return;
            }
            // A mark is made the first time a cell needs one, then reused, shown and hidden.
            if (cell.Mark == null) cell.Mark = MakeMark(cell);
            else if (!cell.Mark.gameObject.activeSelf) cell.Mark.gameObject.SetActive(true);
            cell.Mark.sprite = SetupMarks.Picture(shape);
            cell.Mark.color = shape == MarkShape.Check ? SetupUi.Good : SetupUi.Bad;
        }

        // A cell's mark: a click takes out or takes back, a right-click takes out
        private static Image MakeMark(CellView cell)
        {
            var box = SetupUi.Box("StoreStash_SetupMark", cell.Cell.transform, 35f, 1f, MarkSize, MarkSize);
            var image = box.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = true;
            var clicks = box.AddComponent<SetupClicks>();
            clicks.Left = () => MarkClicked(cell);
            clicks.Right = () => CellRightClicked(cell);
            // Hovering a mark sets Hot, which may show the shape a click would give.
            clicks.Enter = () => { cell.Hot = true; ShowCell(cell); ShowHover(cell.Listing, cell.Picture); };
            clicks.Exit = () => { cell.Hot = false; ShowCell(cell); };
            return image;
        }

        private static void ShowGroup(GroupView group)
        {
            if (group.Text == null) return;
            var state = StateOf(picks, group.Pick);
            string searched = SearchState.Query.Length > 0 ? Setups.GroupLabel(group.Pick) : null;
            group.Text.text = GroupWords(state, TakenPartly(picks, group.Pick), searched);
            group.Text.color = state == GroupState.Taken || state == GroupState.TakenWithin ? SetupUi.Good
                : state == GroupState.OutsideBiomes ? SetupUi.Quiet
                : state == GroupState.LeftOut ? SetupUi.Bad
                : SetupUi.Plain;
            if (group.From == null) return;

            // The From: button and the narrower label go together: the label gives up room only
            // while the button is shown.
            bool shown = OwnBiomesShown(picks, group.Pick, group.Page);
            if (group.From.gameObject.activeSelf != shown) group.From.gameObject.SetActive(shown);
            if (group.Label != null)
            {
                var rect = group.Label.rectTransform;
                rect.sizeDelta = new Vector2(shown ? group.LabelNarrow : group.LabelWide, rect.sizeDelta.y);
                group.Label.resizeTextForBestFit = shown;
                group.Label.resizeTextMinSize = 10;
                group.Label.resizeTextMaxSize = group.Label.fontSize;
            }
            if (shown && group.FromText != null)
            {
                group.FromText.text = FromWords(picks, group.Pick);
                group.FromText.color = picks.OwnBiomesOf(group.Pick).Count > 0 ? SetupUi.Orange : SetupUi.Quiet;
            }
        }

        internal static bool NarrowedByBiomes(ItemPicks picks, ItemPick group)
            => picks.InBiomes.Count > 0 || picks.OwnBiomesOf(group).Count > 0;

        // Whether a group taken is taken only in part: narrowed by biomes, or with a quick pick of it left out
        internal static bool TakenPartly(ItemPicks picks, ItemPick group)
        {
            if (NarrowedByBiomes(picks, group)) return true;
            // A single thing or a quick pick can't have a quick pick left out inside it.
            if (group.Level == PickLevel.Item || group.Level == PickLevel.Group) return false;
            foreach (var except in picks.Excepts)
            {
                if (except.Level != PickLevel.Group || except.Family != group.Family) continue;
                // A left-out quick pick that names no member counts against a whole family and
                // against every member of it. One that names a member counts only against that
                // member and the family.
                var member = Taxonomy.QuickPickOf(except.Family, except.Group)?.Member ?? string.Empty;
                if (group.Level == PickLevel.Family || member.Length == 0 || member == group.Member) return true;
            }
            return false;
        }

        // A single thing can't have biomes of its own, nor a member of a family grouped by biome
        internal static bool CanHaveOwnBiomes(ItemPick group)
            => group.Level != PickLevel.Item && (group.Level != PickLevel.Member || !Setups.IsBiomeFamily(group.Family));

        // Whether a broader group already takes all of this one, from every biome
        internal static bool TakenWholeByBroader(ItemPicks picks, ItemPick group)
        {
            foreach (var each in picks.Takes)
                if (Within(group, each) && BiomeChoices.All(biome => Allows(picks, each, biome))) return true;
            return false;
        }

        internal static bool OwnBiomesShown(ItemPicks picks, ItemPick group, bool page)
        {
            // Own biome chips are offered only for a readable setup, and never where a broader
            // take already covers the group from every biome: own biomes there would narrow
            // nothing.
            if (picks == null || !picks.Readable || !CanHaveOwnBiomes(group) || TakenWholeByBroader(picks, group)) return false;
            var state = StateOf(picks, group);
            // On the group's own page the button is offered before the group is taken too, since
            // ClickOwnBiome takes it together with its first biome.
            return state == GroupState.Taken || (page && state == GroupState.None);
        }

        internal static string FromWords(ItemPicks picks, ItemPick group)
        {
            // Shown only where the group is taken by name: before that it invites a first biome.
            if (!picks.Has(group, false)) return "Pick a biome";
            var own = picks.OwnBiomesOf(group);
            // No own biomes: the group follows the From: row, so the row's biomes are what it
            // takes from.
            var biomes = own.Count > 0 ? own : picks.InBiomes;
            if (biomes.Count == 0) return "Any biome";
            if (biomes.Count == 1) return Setups.Shown(biomes[0]);
            return $"{biomes.Count} biomes";
        }

        internal static string GroupWords(GroupState state, bool biomes, string searched = null)
        {
            switch (state)
            {
                case GroupState.Taken: return biomes ? "Taken" : "Takes all";
                case GroupState.TakenWithin: return "Taken";
                case GroupState.InBiomes: return searched == null ? "Only this" : "Only " + searched;
                case GroupState.LeftOut: return "Left out";
                case GroupState.OutsideBiomes: return "Biome not picked";
                default:
                    // The word "all" is dropped where biomes or a left-out quick pick narrow the
                    // group, so the button doesn't claim more than the chest takes.
                    if (searched == null) return biomes ? "Take" : "Take all";
                    return biomes ? "Take " + searched : "Take all " + searched;
            }
        }

        private static void ShowHover(Listing listing, Sprite sprite)
        {
            if (picks == null) return;
            hoverIcon.sprite = sprite;
            hoverIcon.enabled = sprite != null;
            string path = listing.Family;
            // A section that only repeats the biome is left out of the path, since the biome ends
            // the line anyway.
            if (listing.Section.Length > 0 && listing.Section != listing.Biome) path += " › " + listing.Section;
            if (listing.Sub.Length > 0) path += " › " + listing.Sub;
            var name = listing.Key;
            // Naming by itself comes before a group's take, so a thing both named and in a taken
            // group says "picked by name".
            string state = picks.Has(ItemPick.OfItem(name), false) ? "<color=#99e680>taken, picked by name</color>"
                : picks.Has(ItemPick.OfItem(name), true) ? "<color=#ff735a>left out</color>"
                : picks.Fit(name) > 0 ? "<color=#99e680>taken</color>" : "not taken";
            hoverText.text = "<b>" + listing.Name + "</b>   " + state + "\n" + path + " · " + listing.Biome;
        }

        private static void ClearHover()
        {
            hoverIcon.enabled = false;
            hoverText.text = Hint;
        }

        private static void ShowQuickHover(QuickPick quick)
        {
            if (picks == null) return;
            hoverIcon.enabled = false;
            hoverText.text = "<b>" + quick.Label + "</b>: " + quick.About + "\n" + QuickState(picks, ItemPick.OfGroup(quick.Family, quick.Label));
        }

        internal static string QuickState(ItemPicks picks, ItemPick group)
        {
            switch (StateOf(picks, group))
            {
                case GroupState.Taken:
                    var own = picks.OwnBiomesOf(group);
                    return own.Count > 0 ? "This chest takes them, only from " + Setups.BiomesInWords(own) + "." : "This chest takes them.";
                case GroupState.TakenWithin: return "This chest takes them, with a larger group.";
                case GroupState.InBiomes: return "This chest takes them, with everything from its biomes.";
                case GroupState.LeftOut: return "This chest leaves them out.";
                default: return "This chest doesn't take them.";
            }
        }

        private static void ShowFromHover(ItemPick group)
        {
            if (picks == null) return;
            hoverIcon.enabled = false;
            hoverText.text = FromHover(picks, group);
        }

        internal static string FromHover(ItemPicks picks, ItemPick group)
        {
            var label = Setups.GroupLabel(group);
            var own = picks.OwnBiomesOf(group);
            var where = own.Count > 0 ? "<b>" + label + "</b>: only from " + Setups.BiomesInWords(own) + ", its own biomes (the From: row doesn't narrow it)."
                : picks.InBiomes.Count > 0 ? "<b>" + label + "</b>: from " + Setups.BiomesInWords(picks.InBiomes) + ", as the From: row says."
                : "<b>" + label + "</b>: from any biome.";
            return where + "\nClick to pick biomes for this group alone.";
        }

        private static void ShowChipHover(ItemPick group, string biome)
        {
            if (picks == null) return;
            hoverIcon.enabled = false;
            var label = Setups.GroupLabel(group);
            string what = biome == "Other" ? "things of no biome" : "the " + biome;
            hoverText.text = picks.OwnBiomesOf(group).Contains(biome) ? "Click: <b>" + label + "</b> no longer from " + what + "."
                : picks.OwnBiomesOf(group).Count > 0 ? "Click: <b>" + label + "</b> from " + what + " too."
                : "Click: <b>" + label + "</b> only from " + what + " (the rest of this chest keeps its From: row).";
        }

        // Opens or closes a group's own chip row
        private static void FromClicked(ItemPick group, bool page)
        {
            SaveTyped();
            // A second click on the same group's button closes its chips. The same group drawn in
            // another place, a page heading against a section heading, opens there instead.
            bool open = !(biomesOpen != null && biomesOpen.Value.Equals(group)) || biomesOpenOnPage != page;
            biomesOpen = open ? group : (ItemPick?)null;
            biomesOpenOnPage = page;
            // The chip row is a row of the list itself, so opening it needs the list laid again.
            RenderGrid();
            Refresh();
        }

        private static void OwnBiomeClicked(ItemPick group, string biome)
        {
            SaveTyped();
            if (!CanChange()) return;
            // Recorded before the change, so the message shows only when this click was the one
            // that left the From: row narrowing nothing.
            bool wasIdle = IdleFromRow(picks);
            var refused = ClickOwnBiome(picks, group, biome);
            if (refused != null) { Messages.Center(refused); return; }
            if (Changed() && !wasIdle && IdleFromRow(picks))
                Messages.Center("Every group of this chest has biomes of its own now: its From: row narrows nothing.");
        }

        // Toggles one of a group's own biomes; a group not taken yet is taken with it. Returns why not, or null.
        internal static string ClickOwnBiome(ItemPicks picks, ItemPick group, string biome)
        {
            if (!CanHaveOwnBiomes(group)) return Setups.GroupLabel(group) + " can't have biomes of their own.";
            if (TakenWholeByBroader(picks, group))
                return "A larger group this chest takes already takes all " + Setups.GroupLabel(group) + ", from every biome: give that group biomes, or take it off, first.";
            var state = StateOf(picks, group);
            // An untaken group is taken and given the biome in one click. If the biome can't be
            // added the take is undone, so a full setup is left as it was.
            if (state == GroupState.None)
            {
                if (!picks.Add(group, false)) return Full;
                if (picks.AddOwnBiome(group, biome)) return null;
                picks.Remove(group);
                return Full;
            }
            if (state == GroupState.Taken)
            {
                if (picks.OwnBiomesOf(group).Contains(biome)) { picks.RemoveOwnBiome(group, biome); return null; }
                return picks.AddOwnBiome(group, biome) ? null : Full;
            }
            // LeftOut, TakenWithin, InBiomes and OutsideBiomes all end up here: only a group taken
            // by name carries biomes of its own.
            return Setups.GroupLabel(group) + " aren't taken on their own here: take them first, then pick their biomes.";
        }

        // Whether every group and food rule has biomes of its own, so the From: row narrows nothing
        internal static bool IdleFromRow(ItemPicks picks)
        {
            // An empty From: row has nothing to idle. A setup this version reads only in part
            // (NewerPicks) is not judged.
            if (picks == null || !picks.Readable || picks.InBiomes.Count == 0 || picks.NewerPicks) return false;
            bool any = false;
            foreach (var take in picks.Takes)
            {
                // Single things have no own biomes and don't keep the row busy.
                if (take.Level == PickLevel.Item) continue;
                if (picks.OwnBiomesOf(take).Count == 0) return false;
                any = true;
            }
            foreach (var food in picks.Foods)
            {
                if (food.Biomes.Count == 0) return false;
                any = true;
            }
            // A setup with only single things, and no group or food rule, still counts as using
            // the row.
            return any;
        }

        private static void CellClicked(CellView cell)
        {
            SaveTyped();
            // Cells on the setup page don't respond to a left click. There a thing is taken out or
            // back through its mark or a right-click.
            if (setupView || !CanChange()) return;
            var name = cell.Listing.Key;
            if (!ClickThing(picks, name, picks.Fit(name))) { Messages.Center(Full); return; }
            Changed();
            ShowHover(cell.Listing, cell.Picture);
        }

        private static void CellRightClicked(CellView cell)
        {
            SaveTyped();
            // A right-click only takes out. It does nothing to things not taken.
            if (picks != null && picks.Fit(cell.Listing.Key) > 0) TakeOut(cell);
        }

        private static void MarkClicked(CellView cell)
        {
            SaveTyped();
            if (picks == null) return;
            var name = cell.Listing.Key;
            // A mark on a taken thing takes it out. On a thing left out by name it takes it back.
            if (picks.Fit(name) > 0) { TakeOut(cell); return; }
            if (picks.Has(ItemPick.OfItem(name), true) && CanChange() && TakeBack(picks, name))
            {
                Changed();
                ShowHover(cell.Listing, cell.Picture);
            }
        }

        private static void TakeOut(CellView cell)
        {
            if (!CanChange()) return;
            var name = cell.Listing.Key;
            // On a full setup the edit is thrown away by reloading, since picks was changed in
            // place before the failure.
            if (!RemoveThing(picks, name, () => picks.Fit(name)))
            {
                Messages.Center(Full);
                Load();
                Refresh();
                return;
            }
            Changed();
            ShowHover(cell.Listing, cell.Picture);
        }

        // A thing named by itself loses its name; otherwise it is named: left out where the setup takes it, taken where not
        internal static bool ClickThing(ItemPicks picks, string name, int fit)
        {
            var item = ItemPick.OfItem(name);
            // A name of the thing's own, taken or left out, is dropped first. Only without one is
            // it named, and it is named as left out when the setup already takes it by a group.
            if (picks.Has(item, false) || picks.Has(item, true)) { picks.Remove(item); return true; }
            return picks.Add(item, fit > 0);
        }

        internal static bool RemoveThing(ItemPicks picks, string name, Func<int> fit)
        {
            var item = ItemPick.OfItem(name);
            if (picks.Has(item, false)) picks.Remove(item);
            // A take by name is dropped first. If the thing is still taken through a group it is
            // left out by name; false only when that leave-out doesn't fit.
            return fit() <= 0 || picks.Add(item, true);
        }

        internal static bool TakeBack(ItemPicks picks, string name) => TakeBack(picks, name, setup => setup.Fit(name));

        internal static bool TakeBack(ItemPicks picks, string name, Func<ItemPicks, int> fitOf)
        {
            var item = ItemPick.OfItem(name);
            // Nothing to take back unless the thing was left out by name.
            if (!picks.Has(item, true) || !picks.Remove(item)) return false;
            // After the leave-out goes, a thing still not taken through a group gets taken by
            // name, so "take back" always ends with the thing taken.
            return fitOf(picks) > 0 || picks.Add(item, false);
        }

        private static void GroupClicked(ItemPick group)
        {
            SaveTyped();
            if (!CanChange()) return;
            // Recorded before the click, for Widening to compare.
            bool wasAll = picks.TakesGroups;
            var refused = ClickGroup(picks, group);
            if (refused != null) { Messages.Center(refused); return; }
            if (Changed()) Say(Widening(wasAll, picks));
        }

        private static void GroupRightClicked(ItemPick group)
        {
            SaveTyped();
            if (picks == null) return;
            var state = StateOf(picks, group);
            // A right-click has nothing to take out from a group not taken, or one already left
            // out.
            if (state == GroupState.None || state == GroupState.LeftOut) return;
            // A member outside the biomes is only untaken when it was taken by name.
            if (state == GroupState.OutsideBiomes && !picks.Has(group, false)) return;
            if (!CanChange()) return;
            bool wasAll = picks.TakesGroups;
            var refused = RightClickGroup(picks, group);
            if (refused != null) { Messages.Center(refused); return; }
            if (Changed()) Say(Widening(wasAll, picks));
        }

        private static void Say(string text)
        {
            if (text != null) Messages.Center(text);
        }

        // What a click on a group's button does, per its state; returns why not, or null
        internal static string ClickGroup(ItemPicks picks, ItemPick group)
        {
            switch (StateOf(picks, group))
            {
                case GroupState.Taken:
                    picks.Remove(group);
                    return null;
                case GroupState.LeftOut:
                    if (picks.Has(group, true))
                    {
                        picks.Remove(group);
                        // Taking back the leave-out alone already let the group in.
                        if (StateOf(picks, group) != GroupState.LeftOut) return null;
                        // Taking back the leave-out left the group out through a larger group.
                        // Where the From: row stands alone, taking the group by name would stop
                        // the row from taking everything, so the leave-out is restored and the
                        // click refused.
                        if (BiomesAlone(picks)) { picks.Add(group, true); return LeftOutWithLarger; }
                        // Otherwise the group is taken by name on top of the broader leave-out.
                        return picks.Add(group, false) ? null : Full;
                    }
                    // The group is left out only through a larger group here: the same refusal as
                    // above, with nothing to undo.
                    if (BiomesAlone(picks)) return LeftOutWithLarger;
                    break;
                case GroupState.TakenWithin:
                    // A click on a group taken through a larger one leaves it out, and does not
                    // take it again.
                    return picks.Add(group, true) ? null : Full;
                case GroupState.InBiomes:
                    return picks.Add(group, false) ? null : Full;
                case GroupState.OutsideBiomes:
                    // A member outside the biomes is only untaken here when it was taken by name.
                    // Otherwise the reason names the biome to pick first.
                    return picks.Has(group, false) && picks.Remove(group) ? null : OutsideWhy(group);
            }
            return picks.Add(group, false) ? null : Full;
        }

        // What a right-click on a group's button does: takes it out; returns why not, or null
        internal static string RightClickGroup(ItemPicks picks, ItemPick group)
        {
            switch (StateOf(picks, group))
            {
                case GroupState.Taken:
                {
                    // The own biomes are copied before Remove, so they can be restored if the
                    // removal has to be undone.
                    var own = picks.OwnBiomesOf(group).ToList();
                    picks.Remove(group);
                    // Untaking the last group would turn the From: row, left alone, into
                    // "everything from its biomes". The take and its own biomes are put back and
                    // the click refused.
                    if (BiomesAlone(picks))
                    {
                        picks.Add(group, false);
                        picks.SetOwnBiomes(group, own);
                        return LastBesideBiomes;
                    }
                    // Untaken, the group may still be taken through a larger group. A right-click
                    // means "out", so it is left out as well, and if the setup is full the whole
                    // step is undone.
                    if (StateOf(picks, group) == GroupState.TakenWithin && !picks.Add(group, true))
                    {
                        picks.Add(group, false);
                        picks.SetOwnBiomes(group, own);
                        return Full;
                    }
                    return null;
                }
                case GroupState.TakenWithin:
                case GroupState.InBiomes:
                    return picks.Add(group, true) ? null : Full;
                case GroupState.OutsideBiomes:
                    return picks.Has(group, false) ? UnpickOutside(picks, group) : null;
                default:
                    return null;
            }
        }

        private static string UnpickOutside(ItemPicks picks, ItemPick group)
        {
            picks.Remove(group);
            // Untaking the last group beside a lone From: row would widen it, so the take is put
            // back.
            if (!BiomesAlone(picks)) return null;
            picks.Add(group, false);
            return LastOutsideWhy(group);
        }

        // A setup that took groups and now has only its biomes left takes everything from them: say so
        internal static string Widening(bool hadGroups, ItemPicks picks)
        {
            // Widening is told only after a change that used to take groups and now has the From:
            // row alone, which takes everything from its biomes.
            if (!hadGroups || picks == null || !picks.Readable || !BiomesAlone(picks)) return null;
            return "This chest now takes " + Setups.EverythingFrom(picks.InBiomes) + ": nothing is left for its biomes to narrow. Click them off, or Clear, to empty it.";
        }

        private static string OutsideWhy(ItemPick group)
        {
            string where = group.Member == "Other" ? "no biome" : "the " + group.Member;
            return Setups.GroupLabel(group) + " come only from " + where + ", which this chest's From: row leaves out: pick " + group.Member + " there first.";
        }

        private static string LastOutsideWhy(ItemPick group)
        {
            string where = group.Member == "Other" ? "Other" : "the " + group.Member;
            return Setups.GroupLabel(group) + " take nothing here already (the From: row leaves " + where + " out), and without them this chest would take everything from its biomes. Click the biomes off first, or Clear.";
        }

        private static void BiomeClicked(string biome)
        {
            SaveTyped();
            if (!CanChange()) return;
            bool wasAlone = BiomesAlone(picks);
            var refused = ClickBiome(picks, biome);
            if (refused != null) { Messages.Center(refused); return; }
            if (Changed()) Say(ByNameWidened(wasAlone, picks));
        }

        // Biomes picked beside things picked by name only: they take everything from those biomes too
        internal static string ByNameWidened(bool alone, ItemPicks picks)
        {
            // This is told when a biome change made the row stand alone beside picks by name.
            // Takes.Count > 0 here means single things only, because TakesGroups is false.
            if (alone || picks == null || !picks.Readable || !BiomesAlone(picks) || picks.Takes.Count <= 0) return null;
            return "This chest now takes " + Setups.EverythingFrom(picks.InBiomes) + ", as well as what's picked by name: biomes on their own take everything from them. Take a family to narrow them to it.";
        }

        internal static string ClickBiome(ItemPicks picks, string biome)
        {
            // Turning a biome on needs no check beyond room in the setup.
            if (!picks.InBiomes.Contains(biome)) return picks.AddBiome(biome) ? null : Full;
            // Taking off the last biome, while there are leave-outs but no take, would leave only
            // leave-outs: a setup that takes nothing, with the leave-outs lost. That is refused.
            if (picks.InBiomes.Count == 1 && picks.Takes.Count == 0 && picks.Excepts.Count > 0)
                return "Pick the other biome first, then take this one off: without a biome this chest's setup would be empty, and what it leaves out lost. (Clear empties it.)";
            picks.RemoveBiome(biome);
            return null;
        }

        private static void ClearClicked()
        {
            SaveTyped();
            // Clear is refused only for an unowned, changed or newer setup. A too-long one may be
            // cleared, and an empty one needs nothing.
            if (!CanChange(clearing: true) || picks.IsEmpty) return;
            picks = new ItemPicks();
            Changed();
            Messages.Center("Setup cleared: it's an ordinary chest again.");
        }

        // === rules ===

        // What one group's place is in the setup: named itself, outside the biomes, or taken or left out with a broader group
        internal static GroupState StateOf(ItemPicks picks, ItemPick group)
        {
            // Order matters: a biome member outside the From: row reads as outside before its own
            // take or leave-out is looked at, so a member taken by name but from a biome the row
            // leaves out shows "Biome not picked", not "Taken".
            if (OutsideBiomes(picks, group)) return GroupState.OutsideBiomes;
            if (picks.Has(group, false)) return GroupState.Taken;
            if (picks.Has(group, true)) return GroupState.LeftOut;

            // The strongest broader pick decides: taken where a taking outweighs every leaving out.
            int takenStrength = 0;
            bool inGroup = IsBiomeMember(group);
            foreach (var broader in picks.Takes)
                if (Within(group, broader))
                    if (!inGroup || Allows(picks, broader, group.Member)) takenStrength = Math.Max(takenStrength, broader.Strength);
            // With no broader take and only the From: row set, the row takes everything from its
            // biomes, so every group counts as taken at the weakest strength, 1. Any leave-out of
            // strength 1 or more then outweighs it.
            bool allOfIt = takenStrength == 0 && BiomesAlone(picks);
            if (allOfIt) takenStrength = 1;

            int exceptStrength = 0;
            foreach (var broader in picks.Excepts) if (Within(group, broader)) exceptStrength = Math.Max(exceptStrength, broader.Strength);
            // InBiomes means taken only because the From: row stands alone. TakenWithin means
            // taken through a broader group.
            if (takenStrength > 0 && takenStrength > exceptStrength) return allOfIt ? GroupState.InBiomes : GroupState.TakenWithin;
            // With no take and no leave-out above it, the group is simply not in the setup.
            return exceptStrength <= 0 ? GroupState.None : GroupState.LeftOut;
        }

        // The From: row alone, with no group it narrows: it takes everything from its biomes
        internal static bool BiomesAlone(ItemPicks picks) => !picks.TakesGroups && picks.InBiomes.Count > 0;

        // A biome member of a family grouped by biome, which this chest's biomes leave out
        internal static bool OutsideBiomes(ItemPicks picks, ItemPick group)
        {
            if (!IsBiomeMember(group)) return false;
            // A member taken by name is outside its biome exactly when its own take no longer
            // allows that biome, whatever broader groups say.
            if (picks.Has(group, false)) return !Allows(picks, group, group.Member);
            // An empty From: row narrows nothing, so no member can be outside it.
            if (picks.InBiomes.Count == 0 || picks.InBiomes.Contains(group.Member)) return false;
            // A broader take whose own biomes name this member's biome lets it in even where the
            // From: row leaves that biome out.
            foreach (var broader in picks.Takes)
                if (Within(group, broader) && picks.OwnBiomesOf(broader).Contains(group.Member)) return false;
            return true;
        }

        private static bool IsBiomeMember(ItemPick group) => group.Level == PickLevel.Member && Setups.IsBiomeFamily(group.Family);

        // Whether a taken group takes from a biome: its own biomes if it has any, otherwise the From: row's
        internal static bool Allows(ItemPicks picks, ItemPick take, string biome)
        {
            var own = picks.OwnBiomesOf(take);
            // Own biomes replace the From: row and are not added to it. With own {Plains} and
            // From: {Meadows}, Plains is allowed and Meadows is not. An empty row allows every
            // biome.
            return own.Count > 0 ? own.Contains(biome) : picks.InBiomes.Count == 0 || picks.InBiomes.Contains(biome);
        }

        // Whether a group lies within a broader one of its family
        internal static bool Within(ItemPick group, ItemPick broader)
        {
            // Single things and quick-pick groups never contain other groups, and nothing crosses
            // families.
            if (broader.Level == PickLevel.Item || broader.Level == PickLevel.Group || broader.Family != group.Family) return false;
            if (group.Level == PickLevel.Group) return broader.Level == PickLevel.Family ||
                // A quick pick lies within the member it names
                (broader.Level == PickLevel.Member && Taxonomy.QuickPickOf(group.Family, group.Group) is { } quick && quick.Member.Length > 0 && quick.Member == broader.Member);
            // This relies on the PickLevel order: a broader level has a smaller number. A family
            // contains every deeper level of its family, and a member or kind contains only picks
            // of the same member.
            int groupRank = (int)group.Level, broaderRank = (int)broader.Level;
            return broaderRank < groupRank && (broader.Level == PickLevel.Family || broader.Member == group.Member);
        }

        // === building ===

        private static void Build(InventoryGui gui)
        {
            builtRoom = SetupUi.Room;
            var parent = gui.m_crafting != null ? gui.m_crafting.parent : gui.m_inventoryRoot;
            if (parent == null) return;

            window = GUIManager.Instance.CreateWoodpanel(parent, new Vector2(1, 1), new Vector2(1, 1), Vector2.zero, Width, Height, false);
            window.name = "StoreStash_SetupWindow";
            var root = window.transform;

            // Title and name in one band
            titleText = SetupUi.Label(root, "Chest setup:", Pad, TitleY, 170f, FoodRowHeight, 22, TextAnchor.MiddleLeft, SetupUi.Orange, true);
            // The title's width decides where the name box starts. A measured width outside 60 to
            // 200 is replaced by 140.
            float titleFit = Mathf.Ceil(titleText.preferredWidth);
            if (titleFit < 60f || titleFit > 200f) titleFit = 140f; // a layout not done yet can report nonsense
            titleText.rectTransform.sizeDelta = new Vector2(titleFit, FoodRowHeight);
            float nameLeft = Pad + titleFit + 6f;                           // right after the title
            // The name box runs up to 60 short of the right edge, where the close button sits at
            // Width - 50.
            float nameWidth = Width - 60f - nameLeft;                       // up to the close button
            nameField = SetupUi.Field(root, nameLeft, TitleY, nameWidth, FoodRowHeight, 17);
            nameField.characterLimit = 32;
            nameField.onEndEdit.AddListener(text => Module.Guard("renaming the chest", () => NameEdited(text)));
            nameField.gameObject.AddComponent<SetupTypingWatch>().Selected = () => KeyGuard.Hold();

            // in the name field's place where renaming is off (ShowNameBox)
            nameLabel = SetupUi.Label(root, string.Empty, nameLeft + 4f, TitleY, nameWidth - 4f, FoodRowHeight, 20, TextAnchor.MiddleLeft, SetupUi.Plain, true);
            nameLabel.resizeTextForBestFit = true;
            nameLabel.resizeTextMinSize = 14;
            nameLabel.resizeTextMaxSize = 20;
            // Hidden when built, so the label and the box never show together before ShowNameBox
            // runs.
            nameLabel.gameObject.SetActive(false); // ShowNameBox shows it when the window opens

            SetupUi.Button(root, "X", Width - 50f, TitleY, 34f, FoodRowHeight, () => Module.Guard("closing the setup window", CloseClicked));

            // What the chest takes, in words
            summaryText = SetupUi.Label(root, string.Empty, Pad, SummaryY, Width - 2f * Pad, 46f, 15, TextAnchor.UpperLeft, SetupUi.Plain, false);
            summaryText.resizeTextForBestFit = true;
            summaryText.resizeTextMinSize = 12;
            summaryText.resizeTextMaxSize = 15;

            // The From: row: the biomes and Other, five to a line
            SetupUi.Label(root, "From:", Pad, BiomesY, 44f, 52f, 14, TextAnchor.MiddleLeft, SetupUi.Quiet, true);
            BiomeButtons.Clear();
            // Five columns after the 64-wide label: (570 - 16 - 64 - 4 × 6) / 5 = 93.2 wide. A
            // sixth choice wraps to a second line 28 lower.
            float column = (Width - Pad - 64f - 4f * BiomeGap) / 5f;
            for (int i = 0; i < BiomeChoices.Length; i++)
            {
                var biome = BiomeChoices[i];
                float x = 64f + (i % 5) * (column + BiomeGap), y = BiomesY + (i / 5) * (BiomeHeight + 4f);
                var biomeButton = SetupUi.Button(root, biome, x, y, column, BiomeHeight, () => Module.Guard("changing a chest's biomes", () => BiomeClicked(biome)));
                var fit = SetupUi.TextOf(biomeButton);
                // Best fit is turned off so every biome name keeps the same 13 size.
                if (fit != null) { fit.fontSize = 13; fit.resizeTextForBestFit = false; }
                BiomeButtons.Add((biome, biomeButton));
            }

            searchBox = SetupUi.Field(root, Pad, ListY, 150f, SearchHeight, 15, "Search");
            // Typed lands here first, applied a moment after (SearchState.Due)
            searchBox.onValueChanged.AddListener(text => Module.Guard("searching the setup window", () => SearchState.Typed(text, Time.time)));

            // Enter or a click elsewhere lets go of the box (LetGoOfBoxes).
            searchBox.onEndEdit.AddListener(_ => boxLetGo = true);
            searchBox.gameObject.AddComponent<SetupTypingWatch>().Selected = () => KeyGuard.Hold();

            // A cross beside the box clears the search
            clearSearch = SetupUi.Box("StoreStash_SetupSearchClear", root, 169f, 159f, ChipHeight, ChipHeight);
            var clearImage = clearSearch.AddComponent<Image>();
            clearImage.sprite = SetupMarks.Picture(MarkShape.Cross);
            clearImage.preserveAspect = true; ((Graphic)clearImage).color = SetupUi.Quiet;
            var clearClicks = clearSearch.AddComponent<SetupClicks>();
            clearClicks.Left = ClearSearch;
            clearClicks.Enter = () => ((Graphic)clearImage).color = SetupUi.Plain;
            clearClicks.Exit = () => ((Graphic)clearImage).color = SetupUi.Quiet;
            // the search box is empty when built
            clearSearch.SetActive(false);
            rail = SetupUi.Scroll("StoreStash_SetupList", root, Pad, RailY, RailWidth, ListBottom - RailY);
            SetupUi.List(rail, 0f);
            // The thing list starts at the search box's height. The rail starts below the box, at
            // RailY.
            grid = SetupUi.Scroll("StoreStash_SetupThings", root, ResultsX, ListY, ResultsWidth, ListBottom - ListY);
            SetupUi.List(grid, 2f);

            // The hover line: an icon and two lines of text
            hoverIcon = SetupUi.Icon(root, null, Pad, 564f, 38f);
            hoverIcon.enabled = false;
            hoverText = SetupUi.Label(root, Hint, 62f, HoverY, 492f, 40f, 14, TextAnchor.UpperLeft, SetupUi.Quiet, false);
            hoverText.resizeTextForBestFit = true;
            hoverText.resizeTextMinSize = 11;
            hoverText.resizeTextMaxSize = 14;
            // the bottom buttons share the width of the widest of their texts
            float button = Controls.ClusterWidth(SetupUi.Room, new[] { "Copy", "Paste", "Clear", "Done" }, 16, 104f);
            copyButton = SetupUi.Button(root, "Copy", Pad, ButtonsY, button, 34f, () => Module.Guard("copying a chest's setup", () =>
                { SaveTyped(); SetupClipboard.Copy(chest); }));
            pasteButton = SetupUi.Button(root, "Paste", Pad + button + 8f, ButtonsY, button, 34f, () => Module.Guard("pasting a chest's setup", () =>
                { SaveTyped(); SetupClipboard.Paste(chest); }));
            SetupUi.Button(root, "Clear", Pad + 2f * (button + 8f), ButtonsY, button, 34f, () => Module.Guard("clearing a chest's setup", ClearClicked));
            SetupUi.Button(root, "Done", Width - Pad - button, ButtonsY, button, 34f, () => Module.Guard("closing the setup window", CloseClicked));
            bool showButtons = SetupSettings.CopyButtons.Value;
            copyButton.gameObject.SetActive(showButtons);
            pasteButton.gameObject.SetActive(showButtons);

            // A new window has typed no search yet. searchedIn is null, so the first Open clears
            // again for its chest.
            SearchState.Clear(); // search box is empty: typed for no chest yet
            searchedIn = null;
            // Built hidden. Open shows it once docked and loaded.
            window.SetActive(false);
        }

        // Docked where the game's crafting panel stands, or at the top right when it has another parent.
        private static void Dock(InventoryGui gui)
        {
            var rt = (RectTransform)window.transform;
            var crafting = gui.m_crafting;
            // The window takes the crafting panel's anchors and position only when both share a
            // parent, since anchors mean nothing across parents.
            if (crafting != null && rt.parent == crafting.parent)
            {
                rt.anchorMin = crafting.anchorMin;
                rt.anchorMax = crafting.anchorMax;
                rt.pivot = crafting.pivot;
                rt.anchoredPosition = crafting.anchoredPosition;
            }
            else
            {
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1, 1);
                rt.anchoredPosition = new Vector2(-40f, -200f);
            }
            // Set after the anchors, because copying another panel's anchors can change the rect's
            // size.
            rt.sizeDelta = new Vector2(Width, Height);
        }
    }
}
