/*
 * Runs the in-game window that lists the saved loadouts, shows the picked one on a grid shaped
 * like the player's inventory, and lets the player edit, save, share, assign to armor stands and
 * put on a loadout. Update runs every frame: it opens or closes the window on the window key or
 * Escape and, while the window is open, calls Refresh. Refresh compares version counters (Store,
 * Picks, Settings, the loadout highlights, the cell clipboard) with the values last shown, and
 * redraws the list, grid and controls only when one of them moved or once a second. Edits go
 * through Apply, which saves through Store, keeps the loadout as it was on an undo list (merging
 * quick repeats of one edit), and writes the outcome to the status line. Build creates every
 * widget once for each UI scale and wires the callbacks of the grid, the drag handler and the side
 * panels. SetBeside chooses which one side panel shows next to the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using Outfitter.Study;
using DrareVex.Chests;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window
{
    using Text = UnityEngine.UI.Text;

    internal static class LoadoutWindow
    {
        /// <summary>
        /// Total window height in canvas units. ContentSize uses it, and so do the side panels
        /// built beside the window.
        /// </summary>
        internal const float Height = 760f;
        /// <summary>
        /// Vertical offset of the loadout grid; the info column to the right of the grid starts at
        /// the same height.
        /// </summary>
        private const float GridTop = 100f;
        /// <summary>
        /// Room handed to grid.Shape each refresh, which sizes the cells to fit the current
        /// inventory shape.
        /// </summary>
        private const float GridRoom = 440f;
        /// <summary>
        /// Undo depth: when a push makes the list longer than this, the oldest entry is dropped.
        /// </summary>
        private const int MostUndos = 30;
        /// <summary>
        /// Two edits that carry the same fold key and come within this many seconds of each other
        /// share one undo entry, so a burst of count steps is undone in one go.
        /// </summary>
        private const float FoldSeconds = 1.5f;
        private const float ToolsY = 548f;
        private const float ModeHeadingY = 588f;
        private const float ModesY = 610f;
        private const float WeightY = 650f;
        private const float EquipY = 680f;
        private const float StatusY = 726f;
        /// <summary>
        /// Top of the two-column block of list buttons under the loadout list; ListGap and
        /// ListButtonHeight size that block.
        /// </summary>
        private const float ListTop = 456f;
        private const float ListGap = 6f;
        private const float ListButtonHeight = 34f;
        /// <summary>
        /// Horizontal distance from the left edge of the grid to the info column, so InfoX = RightX
        /// + GridToInfo.
        /// </summary>
        private const float GridToInfo = 430f;
        private const float ToolsGap = 7f;
        private const float ModesGap = 4f;
        private const float StandGap = 4f;
        private const float HeaderLeast = 318f;

        private static GameObject window;
        /// <summary>
        /// True while this window holds GUIManager.BlockInput(true); Unblock clears it, so the
        /// block is released once and only if it was taken here.
        /// </summary>
        private static bool blocking;
        /// <summary>
        /// Set by CloseSoon: the input block stays on for the rest of the frame in which the
        /// closing key was read, and Update lifts it at the start of the next frame.
        /// </summary>
        private static bool unblockNextFrame;
        /// <summary>
        /// Set once reading the window shortcut has thrown; that same shortcut is then skipped, so
        /// the warning is logged only once, until the settings hold a different shortcut.
        /// </summary>
        private static bool keyFailed;
        /// <summary>
        /// Id of the picked loadout. The loadout itself is looked up through Store each time (see
        /// Selected), so this still works after the stored instance is replaced by a save.
        /// </summary>
        private static string selectedId;
        /// <summary>
        /// Equip mode used when the settings ask for a mode in the window. modeChosen records that
        /// the player picked it here, and settingMode mirrors Settings.Mode so that a change in the
        /// settings resets the mode.
        /// </summary>
        private static EquipMode mode;
        private static bool modeChosen;
        private static EquipMode settingMode;
        /// <summary>
        /// Latch for Module being switched off, so the window, popup and pick frames are closed
        /// once rather than every frame.
        /// </summary>
        private static bool wentOff;
        /// <summary>
        /// The player's inventory layout, read from GameHooks.Shape on every real refresh; the
        /// grid, cell lookups and edits all go through it.
        /// </summary>
        private static GridShape shape;
        /// <summary>
        /// Goes up whenever loadoutHighlights changes; Refresh compares it with shownHighlights to
        /// decide whether to redraw.
        /// </summary>
        private static int loadoutHighlightsVersion;
        private static string shownSelected;
        /// <summary>
        /// Unscaled time of the next forced refresh. Handlers set it to 0 to force a full redraw on
        /// the next frame after they change anything.
        /// </summary>
        private static float nextLook;
        /// <summary>
        /// Plan that Outfit.Preview builds for the picked loadout, or null when no loadout is
        /// picked or it holds no items. Missing marks, the weight line, food choices and the info
        /// text are all read from it.
        /// </summary>
        private static EquipPlan preview;
        /// <summary>
        /// Grid cell under the pointer, if any; ShowInfo describes this one before the selected
        /// cell.
        /// </summary>
        private static Vector2i? hovered;
        private static RectTransform list;
        /// <summary>
        /// Stand the player pointed at when the key opened the window; it drives the stand bar and
        /// is cleared when the window closes.
        /// </summary>
        private static IStand standFocus;
        private static GameObject standBar;
        private static Text standLabel;
        private static Button renameStandButton;
        private static Button unassignButton;
        private static Button assignButton;
        private static OnOff personalSwitch;
        private static Text header;
        private static Text info;
        private static Text weight;
        private static Text status;
        private static Text anywhereTitle;
        private static GridView grid;
        private static Button[] modeButtons;
        private static Text modeHeading;
        private static Button equipButton;
        private static Button duplicateButton;
        private static Button saveCellsButton;
        private static Button newFromInventoryButton;
        private static Button replaceButton;
        private static Button renameButton;
        private static Button deleteButton;
        private static Button copyButton;
        private static Button pasteButton;
        private static Button moveStandButton;
        private static Button standSlotsButton;
        private static OnOff favouritesSwitch;
        private static Button copyCellsButton;
        private static Button pasteCellsButton;
        private static Button clearHighlightsButton;
        private static Button inventoryButton;
        /// <summary>
        /// Cell being edited (count, worn, displayed, food). ShowGrid clears it as soon as nothing
        /// sits in that cell any more.
        /// </summary>
        private static Vector2i? selectedCell;
        /// <summary>
        /// Fold key and time of the last Apply; Apply compares them with the next edit to decide
        /// whether to merge.
        /// </summary>
        private static string lastFold;
        private static float lastFoldTime;
        private static Button newButton;
        private static Button undoButton;
        private static Button lessButton;
        private static Button moreButton;
        private static InputField countField;
        private static OnOff wornSwitch;
        private static OnOff shownSwitch;
        private static Button takeOutButton;
        private static Button foodButton;
        private static Button drawerButton;
        /// <summary>
        /// Stand that Equip would go through for the picked loadout (StandJob.WindowStand), or
        /// null; it also decides the mode of the preview.
        /// </summary>
        private static IStand equipStand;
        /// <summary>
        /// Why the picked item can't be made into a food slot, worked out in ShowEditControls; the
        /// food button's hover help shows it.
        /// </summary>
        private static string foodWhyNot;
        /// <summary>
        /// Built-in font for the arrow glyphs, looked up once; arrowFontRead stays true even when
        /// the lookup failed, so it is never retried.
        /// </summary>
        private static Font arrowFont;
        private static bool arrowFontRead;
        private static bool highlightKeyFailed;

        /// <summary>
        /// Layout sizes with defaults here; Lay recomputes them from the button texts and Ui.Room
        /// before each Build.
        /// </summary>
        private static float Width = 900f;
        private static float RightX = 290f;
        private static float RightWidth = 590f;
        private static float InfoX = 730f;
        private static float InfoWidth = 150f;
        private static float ListWidth = 250f;
        private static float listButton = 122f;
        /// <summary>
        /// Ui.Room at the last Build. The starting -1 matches no room, and Show rebuilds the window
        /// whenever this differs from the current room.
        /// </summary>
        private static float builtRoom = -1f;
        private static KeyboardShortcut failedKey = KeyboardShortcut.Empty;
        /// <summary>
        /// Cells highlighted in the loadout grid. These are separate from Picks, which are the
        /// highlighted cells of the player's own inventory.
        /// </summary>
        private static readonly HashSet<Vector2i> loadoutHighlights = new HashSet<Vector2i>();
        /// <summary>
        /// Versions last drawn. -1 never equals a real version, so the first Refresh after Show
        /// redraws everything.
        /// </summary>
        private static int shownStore = -1;
        private static int shownPicks = -1;
        private static int shownSettings = -1;
        private static int shownHighlights = -1;
        private static int shownClipboard = -1;
        /// <summary>
        /// Picks.Version last seen by the check that clears loadout highlights when new inventory
        /// picks appear. It is kept apart from shownPicks so that clearing the picks here can be
        /// marked as already seen.
        /// </summary>
        private static int seenPicks = -1;
        /// <summary>
        /// List rows, matched to Store.All by position. The list only grows; ShowList hides the
        /// rows beyond the number of loadouts.
        /// </summary>
        private static readonly List<ListRow> rows = new List<ListRow>();
        private static List<StandEdits.Listed> standsNear = new List<StandEdits.Listed>();
        /// <summary>
        /// The six icons that show items with no fixed cell; ShowGrid counts any further ones in
        /// the title above them.
        /// </summary>
        private static readonly List<Image> anywhere = new List<Image>();
        /// <summary>
        /// Loadouts as they were before each edit, oldest first; Undo takes the last one off.
        /// </summary>
        private static readonly List<Loadout> undo = new List<Loadout>();
        /// <summary>
        /// Store.Version right after this window's own last save. If Refresh sees a different
        /// version while undo entries exist, something else changed the store and the undo list is
        /// dropped.
        /// </summary>
        private static int undoVersion = -1;
        /// <summary>
        /// Last side panel other than the food panel. Show reopens it when DrawerOpening is left at
        /// its remembering setting.
        /// </summary>
        private static Beside leftBeside = Beside.None;
        /// <summary>
        /// Side panel that was open before the food panel; FoodPanel.Done goes back to it.
        /// </summary>
        private static Beside beforeFood = Beside.None;
        private static KeyboardShortcut failedHighlightKey = KeyboardShortcut.Empty;
        /// <summary>
        /// Lay sizes each button group from these texts, so they hold every text the matching
        /// buttons can show, including both forms of the show/hide toggles.
        /// </summary>
        private static readonly string[] ListLabels = new string[] { "New (empty)", "Duplicate", "New from inventory", "Replace from inventory", "Save cells as new", "Undo", "Rename", "Delete", "Copy code", "Paste as new", "Move to stand…", "Stand slots", "Hide stand slots" };
        private static readonly string[] PanelLabels = new string[] { "Show inventory", "Hide inventory", "Show nearby items", "Hide nearby items" };
        /// <summary>
        /// The "(888)" forms keep room for a three-digit count on the copy and paste buttons.
        /// </summary>
        private static readonly string[] ToolLabels = new string[] { "Copy cells (888)", "Paste cells (888)", "Clear highlights" };
        /// <summary>
        /// The position of each name is taken as the EquipMode value of its button in Build.
        /// </summary>
        private static readonly string[] ModeNames = new string[] { "Fully replace", "Swap gear only", "Swap gear + the rest" };
        private static readonly string[] InfoLabels = new string[] { "Remove", "Edit food slot", "Make a food slot", "Add a food slot" };
        private static readonly string[] StandLabels = new string[] { "Rename stand", "Unassign", "Assign to stand" };
        private static readonly string[] EndLabels = new string[] { "Equip now", "Close" };
        private static float panelButton = 130f;
        private static float toolsButton = 142f;
        private static float modeButton = 144f;
        private static float standButton = 104f;
        private static float endButton = 150f;
        private static float titleWidth = 160f;

        internal static bool Open
        {
            // False before the first Build, and after the window was destroyed or hidden.
            get { return window != null && window.activeSelf; }
        }

        /// <summary>
        /// Per-frame entry. Popup.Update runs first so that a key the popup used (popupTookKey)
        /// doesn't also close the window through Escape.
        /// </summary>
        internal static void Update()
        {
            bool popupTookKey = Popup.Update();
            // With the module off, everything is shut once through the wentOff latch and nothing
            // else in Update runs.
            if (!Module.IsOn)
            {
                if (!wentOff)
                {
                    wentOff = true;
                    Close();
                    Popup.Close();
                    Picks.HideFrames();
                }
                return;
            }
            wentOff = false;
            if (unblockNextFrame)
            {
                unblockNextFrame = false;
                Unblock();
            }
            // Tips get the closed or popup state here; while the window is open and free of popups
            // they are updated again further down.
            if (!Open || Popup.Showing)
            {
                Tips.Update(false, Popup.Showing);
            }
            if (Open)
            {
                Ui.FitCanvas();
                // While a popup is up, any drag running in the window is cancelled and no other
                // window input is read.
                if (Popup.Showing)
                {
                    if (Drag.Current != null)
                    {
                        Drag.Cancel();
                    }
                    return;
                }
                bool escape = !popupTookKey && ZInput.GetKeyDown(KeyCode.Escape, false);
                // The | operator reads both the window key and Escape, and the Typing check stops
                // either from closing the window while a text field has focus.
                if (!Ui.Typing() && KeyPressed() | escape)
                {
                    CloseSoon();
                    return;
                }
                Refresh();
                Player player = Player.m_localPlayer;
                // Refresh can call Close when there is no player, so Open is checked again before
                // the side panels are refreshed.
                if (Open && player != null)
                {
                    Drawer.Refresh(player);
                    InventoryPanel.Refresh(player, Picks.Version);
                    FoodPanel.Refresh(Selected, shape, preview, FoodNow);
                    StandPanel.Refresh(Selected);
                }
                Tips.Update(Open && !Popup.Showing);
                return;
            }
            // The window object is gone (destroyed by something else) while input is still
            // blocked: release the block and clear the session state.
            if (window == null && blocking)
            {
                Unblock();
                Closed();
                return;
            }
            // Closed path: the window key opens it when no popup is up and CanOpen finds no other
            // game screen in the way. The stand under the pointer, if allowed, becomes the stand
            // bar's focus, and a refusal note goes to the status line.
            if (!Popup.Showing && KeyPressed() && CanOpen())
            {
                Show(StandAtPointer(out string note));
                if (status != null)
                {
                    status.text = note ?? string.Empty;
                }
            }
        }

        private static IStand StandAtPointer(out string note)
        {
            note = null;
            if (!Stands.Stands.Active || !StandSettings.PanelKey.Value)
            {
                return null;
            }
            IStand stand = null;
            string why = null;
            Module.Guard("finding the stand he points at", () =>
            {
                IStand hoveredStand = Stands.Stands.Hovered();
                if (hoveredStand == null || !hoveredStand.Valid)
                {
                    return;
                }
                bool onlyMine = StandSettings.Which.Value == WhichStands.OnlyOnesIBuilt;
                if (hoveredStand.MayUse(onlyMine, false))
                {
                    stand = hoveredStand;
                    return;
                }
                why = onlyMine && hoveredStand.MayUse(false, false)
                    ? "You didn't build this stand (your settings: only stands you built), so no stand bar."
                    : "You may not use this stand (a ward), so no stand bar.";
            });
            note = why;
            return stand;
        }

        /// <summary>
        /// Closes and lifts the input block at once; it is used when the module goes off or no
        /// player exists, where no key press needs to be held back.
        /// </summary>
        internal static void Close()
        {
            if (window != null)
            {
                window.SetActive(false);
            }
            Closed();
            unblockNextFrame = false;
            Unblock();
        }

        /// <summary>
        /// Closes on the window key, Escape or the Close button, and leaves the input block to be
        /// lifted on the next frame (see unblockNextFrame).
        /// </summary>
        private static void CloseSoon()
        {
            if (window != null)
            {
                window.SetActive(false);
            }
            Closed();
            unblockNextFrame = true;
        }

        /// <summary>
        /// Clears everything that only lives while the window is open; in particular the undo list
        /// goes, so Undo works only within one opening of the window.
        /// </summary>
        private static void Closed()
        {
            ClearLoadoutHighlights();
            Drag.Cancel();
            StandMenu.Close();
            Tips.Forget();
            undo.Clear();
            selectedCell = null;
            standFocus = null;
            Ui.Content = Popup.Size;
        }

        /// <summary>
        /// Side panel now shown, checked in this order. If several were shown at once, the first
        /// one found here is reported.
        /// </summary>
        private static Beside Shown
        {
            get
            {
                if (Drawer.Shown)
                {
                    return Beside.NearbyItems;
                }
                if (InventoryPanel.Shown)
                {
                    return Beside.MyInventory;
                }
                if (FoodPanel.Shown)
                {
                    return Beside.FoodSlot;
                }
                if (StandPanel.Shown)
                {
                    return Beside.StandSlots;
                }
                return Beside.None;
            }
        }

        private static Vector2 ContentSize
        {
            // Widens the content to make room when any side panel is shown; the height stays
            // Height.
            get { return new Vector2(WindowSizes.ContentWidth(Width, Shown != Beside.None, 640f), Height); }
        }

        /// <summary>
        /// Shows one side panel and hides the others. Panels turned off in the settings, stand
        /// slots without stands, and the food slot when FoodPanel isn't already open all fall back
        /// to None. Any choice but the food slot is remembered in leftBeside. With a panel shown,
        /// the window shifts 320 units left so both fit, and the toggle buttons switch between
        /// their show and hide texts.
        /// </summary>
        private static void SetBeside(Beside which)
        {
            if (which == Beside.NearbyItems && !Settings.Drawer.Value)
            {
                which = Beside.None;
            }
            if (which == Beside.MyInventory && !Settings.InventoryPanel.Value)
            {
                which = Beside.None;
            }
            if (which == Beside.FoodSlot && !FoodPanel.Shown)
            {
                which = Beside.None;
            }
            if (which == Beside.StandSlots && !Stands.Stands.Active)
            {
                which = Beside.None;
            }
            Drawer.SetShown(which == Beside.NearbyItems);
            InventoryPanel.SetShown(which == Beside.MyInventory);
            StandPanel.SetShown(which == Beside.StandSlots);
            if (which != Beside.FoodSlot)
            {
                FoodPanel.Hide();
                leftBeside = which;
            }
            if (window != null)
            {
                ((RectTransform)window.transform).anchoredPosition = new Vector2(which != Beside.None ? -320f : 0f, 0f);
            }
            Ui.Content = ContentSize;
            if (drawerButton != null)
            {
                Ui.SetButtonText(drawerButton, which == Beside.NearbyItems ? "Hide nearby items" : "Show nearby items");
            }
            if (inventoryButton != null)
            {
                Ui.SetButtonText(inventoryButton, which == Beside.MyInventory ? "Hide inventory" : "Show inventory");
            }
            if (standSlotsButton != null)
            {
                Ui.SetButtonText(standSlotsButton, which == Beside.StandSlots ? "Hide stand slots" : "Stand slots");
            }
        }

        private static void ToggleBeside(Beside which)
        {
            // Pressing the button of the panel already shown hides it; any other panel replaces
            // the one shown.
            SetBeside(Shown == which ? Beside.None : which);
        }

        /// <summary>
        /// Opens the food panel for one cell of the picked loadout. beforeFood is set only when the
        /// food panel wasn't already shown, so moving from one food slot to another still returns
        /// to the panel that was open before either.
        /// </summary>
        private static void OpenFood(Vector2i cell)
        {
            Loadout loadout = Selected;
            if (loadout == null)
            {
                return;
            }
            if (Shown != Beside.FoodSlot)
            {
                beforeFood = Shown;
            }
            Drawer.SetShown(false);
            InventoryPanel.SetShown(false);
            StandPanel.SetShown(false);
            // FoodPanel.Open comes before SetBeside, because SetBeside only keeps FoodSlot when
            // FoodPanel already reports itself shown.
            FoodPanel.Open(loadout.Id, cell);
            SetBeside(Beside.FoodSlot);
        }

        private static void Unblock()
        {
            if (blocking)
            {
                blocking = false;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// True in the frame the shortcut's main key goes down while every modifier is held.
        /// Example: for Ctrl+L, pressing L while holding Ctrl returns true, and L alone returns
        /// false. A shortcut with no main key never fires.
        /// </summary>
        private static bool KeyPressed()
        {
            KeyboardShortcut key = Settings.WindowKey.Value;
            if (key.MainKey == KeyCode.None || keyFailed && key.Equals(failedKey))
            {
                return false;
            }
            keyFailed = false;
            try
            {
                if (!ZInput.GetKeyDown(key.MainKey, false))
                {
                    return false;
                }
                return key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
            }
            catch (Exception e)
            {
                keyFailed = true;
                failedKey = key;
                Module.Warn(string.Format("The window key {0} can't be read ({1}); choose another in the settings.", key, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Refuses to open while the player is missing, dead, in a cutscene or teleporting, while
        /// the GUI root is missing, or while chat, the console, a text box, a store, the menu, a
        /// text viewer, the map, free-fly camera, the build menu or a container owns the screen.
        /// </summary>
        private static bool CanOpen()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting() || GUIManager.CustomGUIFront == null)
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible())
            {
                return false;
            }
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            {
                return false;
            }
            if (Minimap.IsOpen() || GameCamera.InFreeFly() || Hud.IsPieceSelectionVisible())
            {
                return false;
            }
            return InventoryGui.instance == null || !InventoryGui.instance.IsContainerOpen();
        }

        /// <summary>
        /// Opens the window, building it first, or again when the UI room changed since the last
        /// Build. A stand marked by this player with a loadout that still exists picks that
        /// loadout. The mode resets to the settings unless it was chosen in the window and the
        /// setting stayed the same. A missing pick falls back to the first loadout. The shown*
        /// versions go to -1 so the first Refresh redraws everything.
        /// </summary>
        private static void Show(IStand stand)
        {
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            if (window != null && !Mathf.Approximately(builtRoom, Ui.Room))
            {
                UnityEngine.Object.Destroy(window);
                window = null;
            }
            if (window == null)
            {
                Build();
            }
            standFocus = stand;
            if (stand != null)
            {
                StandMark mark = StandMark.Read(stand);
                if (mark.Marked && mark.By == Stands.Stands.Me() && Store.Find(mark.Id) != null)
                {
                    selectedId = mark.Id;
                }
            }
            if (!modeChosen || Settings.Mode.Value != settingMode)
            {
                settingMode = Settings.Mode.Value;
                mode = settingMode;
                modeChosen = false;
            }
            if (Store.Find(selectedId ?? string.Empty) == null)
            {
                selectedId = Store.All.Count > 0 ? Store.All[0].Id : null;
            }
            shownClipboard = shownHighlights = shownSettings = shownPicks = shownStore = -1;
            shownSelected = null;
            nextLook = 0f;
            // DrawerOpening decides which side panel opens with the window; the remaining setting
            // reopens whatever was shown last (leftBeside).
            switch (Settings.DrawerOpening.Value)
            {
                case DrawerOpens.Always:
                    SetBeside(Beside.NearbyItems);
                    break;
                case DrawerOpens.AlwaysMyInventory:
                    SetBeside(Beside.MyInventory);
                    break;
                case DrawerOpens.Never:
                    SetBeside(Beside.None);
                    break;
                default:
                    SetBeside(leftBeside);
                    break;
            }
            Ui.FitCanvas();
            // The window is activated and moved last among its siblings so it draws above them,
            // then it takes the input block unless it already holds it.
            window.SetActive(true);
            window.transform.SetAsLastSibling();
            if (!blocking)
            {
                blocking = true;
                GUIManager.BlockInput(true);
            }
            unblockNextFrame = false;
            Refresh();
        }

        private static Loadout Selected
        {
            // Looked up through Store each time: null when nothing is picked or the picked loadout
            // was deleted.
            get { return selectedId == null ? null : Store.Find(selectedId); }
        }

        internal static Loadout Picked
        {
            get { return Selected; }
        }

        /// <summary>
        /// Brings the window up to date, cheaply when nothing changed. A store change rebuilds the
        /// list and repicks if the loadout vanished; a settings mode change resets the window mode;
        /// once a second the list is rebuilt anyway, since worn marks and nearby stands change
        /// without any version. When nothing moved it returns early; otherwise it recomputes the
        /// shape, the equip stand and the preview, and redraws the grid and controls.
        /// </summary>
        private static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Close();
                return;
            }
            bool storeChanged = Store.Version != shownStore;
            // Undo entries only stay while the store is at the version this window's last save
            // left it at; any other change makes them stale.
            if (undo.Count > 0 && Store.Version != undoVersion)
            {
                undo.Clear();
                lastFold = null;
            }
            if (storeChanged)
            {
                shownStore = Store.Version;
                if (Selected == null)
                {
                    selectedId = Store.All.Count > 0 ? Store.All[0].Id : null;
                }
                ShowList();
            }
            bool settingsChanged = Settings.Version != shownSettings;
            if (Settings.Mode.Value != settingMode)
            {
                settingMode = Settings.Mode.Value;
                mode = settingMode;
                modeChosen = false;
            }
            shownSettings = Settings.Version;
            float now = Time.unscaledTime;
            bool lookAgain = now >= nextLook;
            if (lookAgain)
            {
                nextLook = now + 1f;
            }
            // New inventory picks wipe the loadout highlights, so only one of the two highlight
            // sets is active at a time.
            if (Picks.Version != seenPicks)
            {
                seenPicks = Picks.Version;
                if (Picks.Count > 0)
                {
                    ClearLoadoutHighlights();
                }
            }
            if (!(storeChanged | settingsChanged | lookAgain)
                && shownSelected == selectedId
                && Picks.Version == shownPicks
                && loadoutHighlightsVersion == shownHighlights
                && CellClipboard.Version == shownClipboard)
            {
                return;
            }
            // Highlights belong to one loadout; picking another loadout drops them.
            if (shownSelected != selectedId)
            {
                ClearLoadoutHighlights();
            }
            shownSelected = selectedId;
            shownPicks = Picks.Version;
            shownHighlights = loadoutHighlightsVersion;
            shownClipboard = CellClipboard.Version;
            if (lookAgain | storeChanged | settingsChanged)
            {
                ShowList();
            }
            Loadout loadout = Selected;
            shape = GameHooks.Shape(player);
            equipStand = EquipStand(loadout);
            // Empty loadouts get no preview, so the rest of the window treats them as having
            // nothing to fetch.
            preview = loadout != null && loadout.Items.Count > 0 ? Outfit.Preview(PreviewOf(loadout), true) : null;
            ShowGrid(player, loadout);
            ShowControls(player, loadout);
        }

        /// <summary>
        /// Bumps the version only when something was actually cleared, so an empty clear doesn't
        /// force a redraw.
        /// </summary>
        private static void ClearLoadoutHighlights()
        {
            if (loadoutHighlights.Count > 0)
            {
                loadoutHighlights.Clear();
                loadoutHighlightsVersion++;
            }
        }

        /// <summary>
        /// Equip request for a loadout: the window's mode when the settings ask for one, otherwise
        /// the mode from the settings.
        /// </summary>
        private static EquipRequest Request(Loadout loadout)
        {
            return new EquipRequest
            {
                Loadout = loadout,
                Mode = Settings.AskMode.Value ? mode : Settings.Mode.Value,
                Source = "Outfitter"
            };
        }

        /// <summary>
        /// Request used only for the preview. When Equip would go through a stand and no mode is
        /// asked for, the stand's mode is used, so the preview matches what Equip would do;
        /// StandJob then adjusts the request further.
        /// </summary>
        private static EquipRequest PreviewOf(Loadout loadout)
        {
            EquipRequest request = Request(loadout);
            if (equipStand != null && !Settings.AskMode.Value)
            {
                request.Mode = StandJob.Mode();
            }
            StandJob.PreviewRequest(request);
            return request;
        }

        /// <summary>
        /// Words for the stand Equip would use. Examples: a stand with its own title gives that
        /// title; untitled with loadout "Archer" gives "Archer's stand"; untitled with "Boss stand"
        /// keeps that name, since it already holds "stand"; no title and no loadout gives "its
        /// stand".
        /// </summary>
        private static string StandCalled(IStand stand, Loadout loadout)
        {
            string title = StandTitle.Read(stand);
            if (title.Length > 0 || loadout == null)
            {
                return title.Length > 0 ? title : "its stand";
            }
            if (loadout.Name.IndexOf("stand", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return loadout.Name + "'s stand";
            }
            return loadout.Name;
        }

        private static IStand EquipStand(Loadout loadout)
        {
            Player player = Player.m_localPlayer;
            if (loadout == null || player == null)
            {
                return null;
            }
            return StandJob.WindowStand(loadout, player.transform.position);
        }

        /// <summary>
        /// The request carries a clone of the loadout rather than the instance held by Store.
        /// </summary>
        private static EquipRequest EquipFor(Loadout loadout)
        {
            EquipRequest request = Request(loadout);
            request.Loadout = loadout.Clone();
            return request;
        }

        /// <summary>
        /// Draws the loadout rows, adding rows as needed and hiding those past the last loadout.
        /// When stands are enabled, it groups the stands near the player that this player marked by
        /// loadout id: the count of stands, and a name preferring a stand the player may use. Only
        /// the picked row shows move arrows, and only when there are at least two loadouts.
        /// </summary>
        private static void ShowList()
        {
            IReadOnlyList<Loadout> all = Store.All;
            while (rows.Count < all.Count)
            {
                rows.Add(MakeRow(rows.Count));
            }
            Player player = Player.m_localPlayer;
            bool standsShown = Stands.Stands.Active && player != null;
            var onStands = new Dictionary<string, (string Name, bool Usable, int Count)>();
            standsNear = standsShown ? StandEdits.Near(player.transform.position) : new List<StandEdits.Listed>();
            foreach (StandEdits.Listed near in standsNear)
            {
                if (!near.Mine || !near.Mark.Marked)
                {
                    continue;
                }
                // Example: a loadout on three of this player's stands nearby, only the second
                // usable, keeps that stand's name and a count of 3, shown as "Stand: <name> (+2)".
                if (onStands.TryGetValue(near.Mark.Id, out var seen))
                {
                    bool better = !seen.Usable && near.Usable;
                    onStands[near.Mark.Id] = (better ? near.Name : seen.Name, seen.Usable || near.Usable, seen.Count + 1);
                }
                else
                {
                    onStands[near.Mark.Id] = (near.Name, near.Usable, 1);
                }
            }
            for (int i = 0; i < rows.Count; i++)
            {
                ListRow row = rows[i];
                bool used = i < all.Count;
                if (row.Clicks.gameObject.activeSelf != used)
                {
                    row.Clicks.gameObject.SetActive(used);
                }
                if (!used)
                {
                    continue;
                }
                Loadout loadout = all[i];
                bool picked = loadout.Id == selectedId;
                row.Clicks.Normal = picked ? Ui.RowPicked : Ui.RowPlain;
                row.Background.color = row.Clicks.Normal;
                bool arrows = picked && all.Count > 1;
                Show(row.Up, arrows);
                Show(row.Down, arrows);
                if (arrows)
                {
                    bool writable = Store.Writable;
                    // Up is dimmed on the first row and Down on the last, and both are dimmed
                    // while the store is read-only.
                    Ui.Set(row.Up, i > 0 & writable ? Ui.Look.On : Ui.Look.Off);
                    Ui.Set(row.Down, i < all.Count - 1 & writable ? Ui.Look.On : Ui.Look.Off);
                }
                // The name label narrows when the arrows show, so the text doesn't run under them.
                Ui.Place(row.Name.gameObject, 8f, 2f, arrows ? ListWidth - 78f : ListWidth - 22f, 22f);
                string worn = player != null && Outfit.Wears(player, loadout) ? "  (worn)" : string.Empty;
                row.Name.text = loadout.Name + worn;
                if (row.StandBox.activeSelf != standsShown)
                {
                    row.StandBox.SetActive(standsShown);
                }
                row.Stand.text = !standsShown
                    ? string.Empty
                    : onStands.TryGetValue(loadout.Id, out var onStand)
                        ? "Stand: " + onStand.Name + (onStand.Count > 1 ? string.Format(" (+{0})", onStand.Count - 1) : string.Empty)
                        : "Stand: none nearby";
            }
        }

        /// <summary>
        /// Creates one list row under the scroll list. The row index is captured by its click and
        /// arrow handlers, so a row always acts on whichever loadout is at that position when it is
        /// clicked.
        /// </summary>
        private static ListRow MakeRow(int index)
        {
            GameObject rowObject = new GameObject("Row", typeof(RectTransform));
            rowObject.transform.SetParent(list, false);
            LayoutElement layout = rowObject.AddComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = 46f;
            Image background = rowObject.AddComponent<Image>();
            background.color = Ui.RowPlain;
            Clicks clicks = rowObject.AddComponent<Clicks>();
            clicks.Background = background;
            clicks.OnLeft = () => Pick(index);
            Text name = Ui.Label(rowObject.transform, string.Empty, 8f, 2f, ListWidth - 22f, 22f, 16, TextAnchor.MiddleLeft, null, false);
            GameObject standBox = Ui.Box("Stand", rowObject.transform, 8f, 24f, ListWidth - 22f, 20f, null);
            Text stand = Ui.Label(standBox.transform, string.Empty, 0f, 0f, ListWidth - 22f, 20f, 13, TextAnchor.MiddleLeft, Ui.Quiet, false);
            Button up = Arrow(rowObject.transform, "↑", ListWidth - 66f, () => MoveRow(index, -1));
            Ui.Help(up, "Moves this loadout up the list.");
            Button down = Arrow(rowObject.transform, "↓", ListWidth - 38f, () => MoveRow(index, 1));
            Ui.Help(down, "Moves this loadout down the list.");
            up.gameObject.SetActive(false);
            down.gameObject.SetActive(false);
            return new ListRow
            {
                Clicks = clicks,
                Background = background,
                Name = name,
                Stand = stand,
                StandBox = standBox,
                Up = up,
                Down = down
            };
        }

        /// <summary>
        /// Small arrow button for moving a row, run under Module.Guard. When the built-in font
        /// can't be loaded, the label falls back to plain "^" and "v".
        /// </summary>
        private static Button Arrow(Transform row, string arrow, float x, Action clicked)
        {
            Button button = Ui.Button(row, arrow, x, 2f, 26f, 22f, () => Module.Guard("moving a loadout in the list", clicked));
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                Font font = ArrowFont();
                if (font != null)
                {
                    label.font = font;
                }
                else
                {
                    label.text = arrow == "↑" ? "^" : "v";
                }
                label.fontSize = 16;
                label.resizeTextForBestFit = false;
            }
            return button;
        }

        /// <summary>
        /// Loads the built-in font once; any exception leaves it null, and that result is kept for
        /// the rest of the session.
        /// </summary>
        private static Font ArrowFont()
        {
            if (!arrowFontRead)
            {
                arrowFontRead = true;
                try
                {
                    arrowFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                catch (Exception)
                {
                    arrowFont = null;
                }
            }
            return arrowFont;
        }

        /// <summary>
        /// Moves the loadout at index by the given step (-1 up, +1 down); a move past either end
        /// does nothing. A successful move keeps the undo list valid, since only the order changed,
        /// and keeps the moved loadout picked.
        /// </summary>
        private static void MoveRow(int index, int by)
        {
            IReadOnlyList<Loadout> all = Store.All;
            if (index < 0 || index >= all.Count || index + by < 0 || index + by >= all.Count)
            {
                return;
            }
            if (!Store.Writable)
            {
                status.text = Store.WhyNotWritable;
                return;
            }
            Loadout loadout = all[index];
            if (Store.Move(loadout.Id, index + by))
            {
                UndoStaysGood();
                selectedId = loadout.Id;
                status.text = "Moved " + loadout.Name + " " + (by < 0 ? "up" : "down") + ".";
            }
            else
            {
                status.text = Store.WhyNotWritable;
            }
            nextLook = 0f;
        }

        /// <summary>
        /// Opens the stand menu for the picked loadout; nothing happens without one.
        /// </summary>
        private static void MoveToStand()
        {
            Loadout loadout = Selected;
            if (loadout != null)
            {
                StandsFor(loadout);
            }
        }

        /// <summary>
        /// Builds the stand menu from the stands near the player. The first choice takes the
        /// loadout off its stand and is enabled only if one of this player's nearby stands holds
        /// it. Each stand's entry gives its name, rounded distance, what it holds and any personal
        /// or ward note. It is enabled only if the stand is free or this player's, doesn't already
        /// hold this loadout, may be used, and isn't another player's personal stand.
        /// </summary>
        private static void StandsFor(Loadout loadout)
        {
            Player player = Player.m_localPlayer;
            if (loadout == null || player == null || !Stands.Stands.Active)
            {
                return;
            }
            standsNear = StandEdits.Near(player.transform.position);
            var choices = new List<(string, bool, Action)>();
            bool onAStand = standsNear.Exists(each => each.Mine && each.Mark.Id == loadout.Id);
            choices.Add(("Off its stand", onAStand, new Action(() => StandEdits.MoveTo(loadout, null))));
            foreach (StandEdits.Listed near in standsNear)
            {
                string holds;
                if (!near.Mark.Marked)
                {
                    holds = "free";
                }
                else if (!near.Mine)
                {
                    holds = near.Mark.ByName.Length > 0 ? near.Mark.ByName + "'s" : "another player's";
                }
                else if (near.Mark.Id != loadout.Id)
                {
                    holds = "holds " + (near.Loadout != null ? near.Loadout.Name : near.Mark.Name);
                }
                else
                {
                    holds = "holds it now";
                }
                string note = near.Blocked
                    ? ", " + (near.PersonalName.Length > 0 ? near.PersonalName + "'s" : "another player's") + " personal stand"
                    : near.Usable ? string.Empty : ", not yours to use";
                bool mayAssign = (!near.Mark.Marked || near.Mine) && near.Mark.Id != loadout.Id && near.Usable && !near.Blocked;
                IStand stand = near.Stand;
                choices.Add((string.Format("{0}, {1:0} m: {2}{3}", near.Name, near.Distance, holds, note), mayAssign, new Action(() => StandEdits.Assign(stand, loadout))));
            }
            if (standsNear.Count == 0)
            {
                choices.Add((string.Format("No armor stand within {0:0} m", StandSettings.ListRange.Value), false, null));
            }
            float bottom = MoveStandY + ListButtonHeight;
            // The menu opens right of the list, with its bottom on the bottom of the "Move to
            // stand" button, and never higher than 8 units from the top of the window.
            StandMenu.Show(window.transform, 20f + ListWidth + 6f, Mathf.Max(8f, bottom - StandMenu.HeightFor(choices.Count)), "Put " + loadout.Name + " on a stand", choices);
        }

        /// <summary>
        /// Row click: picks the loadout at that position, clears the cell selection and the status,
        /// and redraws the list at once so the highlight moves without waiting for Refresh.
        /// </summary>
        private static void Pick(int index)
        {
            IReadOnlyList<Loadout> all = Store.All;
            if (index >= 0 && index < all.Count)
            {
                selectedId = all[index].Id;
                selectedCell = null;
                status.text = string.Empty;
                ShowList();
            }
        }

        /// <summary>
        /// Draws the picked loadout on the grid. Slot labels drop a "Quick" prefix (e.g. "Quick3"
        /// becomes "3"). Items the preview can't fully supply, or whose prefab the game doesn't
        /// know, are marked lacking. Quality shows only for items that can have more than one
        /// quality level. Items with no fixed cell go to the six loose icons. Example: eight loose
        /// items show six icons titled "In any free cell (+2 more)".
        /// </summary>
        private static void ShowGrid(Player player, Loadout loadout)
        {
            grid.Shape(shape, GridRoom);
            if (selectedCell.HasValue && LoadoutEdit.At(loadout, shape, selectedCell.Value.x, selectedCell.Value.y) == null)
            {
                selectedCell = null;
            }
            grid.Select(selectedCell);
            foreach (KeyValuePair<string, SlotCell> slot in shape.Slots)
            {
                grid.Label(slot.Value.X, slot.Value.Y, slot.Key.StartsWith("Quick", StringComparison.Ordinal) ? slot.Key.Substring(5) : slot.Key);
            }
            foreach (Image spot in anywhere)
            {
                spot.enabled = false;
            }
            anywhereTitle.text = string.Empty;
            if (loadout == null)
            {
                // With no loadout the header tells how to make one, or why the store can't be
                // written when it is read-only and empty.
                header.text = Store.Writable || Store.All.Count > 0 ? "No loadout yet: New from inventory, or New (empty)" : Store.WhyNotWritable;
                return;
            }
            header.text = loadout.Name + (Outfit.Wears(player, loadout) ? "  (you wear it)" : string.Empty);
            var missing = new HashSet<LoadoutItem>();
            if (preview != null)
            {
                foreach (Want want in preview.Wants)
                {
                    if (want.Missing > 0)
                    {
                        foreach (LoadoutItem item in want.Items)
                        {
                            missing.Add(item);
                        }
                    }
                }
            }
            int loose = 0;
            foreach (LoadoutItem item in loadout.Items)
            {
                bool food = item.Food != null;
                ItemDrop.ItemData template = food ? null : Codes.Template(item.Prefab);
                Sprite icon = food ? FoodIcon(item) : IconOf(template, item.Variant);
                int quality = template != null && template.m_shared.m_maxQuality > 1 ? item.Quality : 0;
                bool worn = item.Worn != WornAs.None;
                bool lacking = missing.Contains(item) || !food && template == null;
                if (Places.CellFor(item, shape, out int x, out int y))
                {
                    ItemDrop.ItemData chosen = food ? FoodOf(item) : null;
                    // A food slot shows how many of its chosen food would come; other cells show
                    // the stored count.
                    int count = chosen != null ? FoodComing(item, chosen) : item.Count;
                    grid.Set(x, y, icon, count, quality, worn, lacking, false, food ? "Food" : null, food);
                }
                else
                {
                    if (loose < anywhere.Count)
                    {
                        Image spot = anywhere[loose];
                        spot.sprite = icon;
                        spot.enabled = icon != null;
                        spot.color = lacking ? Ui.Missing : Color.white;
                    }
                    loose++;
                }
            }
            foreach (Vector2i cell in loadoutHighlights)
            {
                grid.Pick(cell.x, cell.y, true);
            }
            if (loose > 0)
            {
                anywhereTitle.text = loose > anywhere.Count ? string.Format("In any free cell (+{0} more)", loose - anywhere.Count) : "In any free cell";
            }
        }

        /// <summary>
        /// Food the preview would put in this food slot, or null for plain items or when there is
        /// no preview.
        /// </summary>
        private static ItemDrop.ItemData FoodOf(LoadoutItem slot)
        {
            if (slot?.Food == null)
            {
                return null;
            }
            return preview?.FoodFor(slot);
        }

        private static string ChosenFood(LoadoutItem slot)
        {
            ItemDrop.ItemData food = FoodOf(slot);
            if (food != null)
            {
                return string.Format("{0} x{1}", Messages.Localize(food.m_shared.m_name), FoodComing(slot, food));
            }
            return null;
        }

        /// <summary>
        /// Count to show for a food slot: the target FoodPick sets for that food, capped by what
        /// the preview actually has or takes for the slot. Example: target 10 with 4 coming shows
        /// 4; with nothing coming it shows the target 10 rather than 0.
        /// </summary>
        private static int FoodComing(LoadoutItem slot, ItemDrop.ItemData food)
        {
            int target = FoodPick.Target(slot, food);
            Want want = preview?.Wants.Find(each => each.IsFoodSlot && ReferenceEquals(each.First, slot));
            int coming = want != null && want.Template != null ? want.HaveCount + want.TakeCount : 0;
            if (coming <= 0)
            {
                return target;
            }
            return Mathf.Min(coming, target);
        }

        /// <summary>
        /// Text for the food panel on what putting the loadout on would do to this slot, in the
        /// same mode the preview uses. In Swap gear only food slots stay untouched; otherwise it
        /// names the chosen food, or the preview's reason the slot stays empty.
        /// </summary>
        private static string FoodNow(LoadoutItem slot)
        {
            if (slot?.Food == null)
            {
                return null;
            }
            EquipMode now = equipStand != null && !Settings.AskMode.Value
                ? StandJob.Mode()
                : Settings.AskMode.Value ? mode : Settings.Mode.Value;
            if (now == EquipMode.SwapGearOnly)
            {
                return "Put on now in Swap gear only, food slots are left alone (as all food is).";
            }
            string chosen = ChosenFood(slot);
            if (chosen != null)
            {
                return "Put on now, it would take " + chosen + ".";
            }
            string why = preview != null && preview.Foods.TryGetValue(slot, out FoodChoice choice) ? choice?.Why : null;
            if (why == null)
            {
                return "Put on now, no food nearby fits it.";
            }
            return "Put on now, it would stay empty: " + why + ".";
        }

        /// <summary>
        /// Food button. A selected food slot opens its panel. A selected item becomes a food slot
        /// in place. With no cell selected, a food slot is added in the first free cell counted
        /// from the bottom. On success the cell is selected and its panel opened.
        /// </summary>
        private static void FoodClicked()
        {
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            LoadoutItem item = selectedCell.HasValue ? LoadoutEdit.At(loadout, shape, selectedCell.Value.x, selectedCell.Value.y) : null;
            if (item?.Food != null)
            {
                OpenFood(selectedCell.Value);
                return;
            }
            Vector2i cell;
            if (item != null)
            {
                cell = selectedCell.Value;
            }
            else if (!LoadoutEdit.FreeFromBottom(loadout, shape, out cell))
            {
                status.text = loadout.Name + " has no free cell left for a food slot.";
                return;
            }
            Loadout changed = LoadoutEdit.MakeFoodSlot(loadout, shape, cell.x, cell.y, Settings.FoodSlotCount.Value, Codes.Template, out why);
            Apply(loadout, changed, item != null
                ? Messages.NameOf(item) + " is a food slot now: it may take any food you tick."
                : "Added a food slot: it takes any food until you give it a rule.", why);
            if (changed != null)
            {
                selectedCell = cell;
                OpenFood(cell);
            }
        }

        /// <summary>
        /// Food panel callback. The fold key names the loadout and cell, so quick changes to one
        /// slot's rule make one undo entry.
        /// </summary>
        private static void FoodRuleChanged(Vector2i cell, FoodRule rule)
        {
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            Loadout changed = LoadoutEdit.SetFoodRule(loadout, shape, cell.x, cell.y, rule, out why);
            Apply(loadout, changed,
                "Food slot: " + rule.Describe(Messages.FoodName) + ", " + (rule.First == FoodFirst.Amount ? "a whole count first" : "its stat first") + ".",
                why,
                string.Format("food {0} {1},{2}", loadout.Id, cell.x, cell.y));
        }

        /// <summary>
        /// Icon for a food slot: the food the preview chose, else the first food in the slot's list
        /// that the game knows; null when neither exists.
        /// </summary>
        private static Sprite FoodIcon(LoadoutItem slot)
        {
            ItemDrop.ItemData food = FoodOf(slot);
            if (food == null && slot?.Food != null)
            {
                foreach (string prefab in slot.Food.Foods)
                {
                    food = Codes.Template(prefab);
                    if (food != null)
                    {
                        break;
                    }
                }
            }
            if (food == null)
            {
                return null;
            }
            return IconOf(food, 0);
        }

        /// <summary>
        /// The variant is clamped into the icon array. Example: variant 5 with three icons shows
        /// icons[2].
        /// </summary>
        private static Sprite IconOf(ItemDrop.ItemData template, int variant)
        {
            Sprite[] icons = template?.m_shared?.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            return icons[Mathf.Clamp(variant, 0, icons.Length - 1)];
        }

        /// <summary>
        /// Updates every button and switch from the current state. Acts turns "does something" into
        /// On, or Lit for the highlight tools, and Off otherwise. The copy and clear tools count
        /// the loadout highlights when there are any, else the inventory picks. The weight line
        /// turns red when the weight after equipping passes the capacity after equipping and the
        /// warning is enabled.
        /// </summary>
        private static void ShowControls(Player player, Loadout loadout)
        {
            Ui.Look Acts(bool does, bool onHighlights)
            {
                if (!does)
                {
                    return Ui.Look.Off;
                }
                return onHighlights ? Ui.Look.Lit : Ui.Look.On;
            }

            bool hasLoadout = loadout != null;
            bool writable = Store.Writable;
            bool codes = Settings.ShareCodes.Value;
            int picks = Picks.Count;
            int highlights = loadoutHighlights.Count;
            SaveState state = SaveStateNow(loadout);
            Show(SaveRules.Duplicate(state), duplicateButton);
            Show(SaveRules.SaveCells(state), saveCellsButton);
            Show(SaveRules.NewFromInventory(state), newFromInventoryButton);
            Show(SaveRules.Replace(state), replaceButton);
            Ui.Set(renameButton, Acts(hasLoadout & writable, false));
            Ui.Set(deleteButton, Acts(hasLoadout & writable, false));
            Show(copyButton, codes);
            Show(pasteButton, codes);
            Ui.Set(copyButton, Acts(hasLoadout, false));
            Ui.Set(pasteButton, Acts(writable && !Store.Full, false));
            Ui.Set(newButton, Acts(writable && !Store.Full, false));
            Ui.Set(undoButton, Acts(undo.Count > 0 & writable, false));
            Show(moveStandButton, Stands.Stands.Active);
            Show(standSlotsButton, Stands.Stands.Active);
            // Stand slots stays active while its panel is shown, so it can still be hidden with no
            // loadout picked.
            Ui.Set(standSlotsButton, StandPanel.Shown | hasLoadout ? Ui.Look.On : Ui.Look.Off);
            if (StandPanel.Shown && !Stands.Stands.Active)
            {
                SetBeside(Beside.None);
            }
            Ui.Set(moveStandButton, Acts(hasLoadout && !StandJob.Busy && !Outfit.Busy, false));
            int cells = highlights > 0 ? highlights : picks;
            Ui.Set(copyCellsButton, Acts(cells > 0, true));
            Ui.SetButtonText(copyCellsButton, cells > 0 ? string.Format("Copy cells ({0})", cells) : "Copy cells");
            Ui.Set(pasteCellsButton, Acts(CellClipboard.Count > 0 & hasLoadout & writable, false));
            Ui.SetButtonText(pasteCellsButton, CellClipboard.Count > 0 ? string.Format("Paste cells ({0})", CellClipboard.Count) : "Paste cells");
            Ui.Set(clearHighlightsButton, Acts(cells > 0, true));
            bool askMode = Settings.AskMode.Value;
            Show(modeHeading, askMode);
            favouritesSwitch.Show(hasLoadout);
            if (hasLoadout)
            {
                favouritesSwitch.Set(FavouritesGo(loadout));
                favouritesSwitch.SetInteractable(writable);
            }
            for (int i = 0; i < modeButtons.Length; i++)
            {
                modeButtons[i].gameObject.SetActive(askMode);
                Ui.SetChoice(modeButtons[i], i == (int)mode, true);
            }
            Ui.Set(equipButton, Acts(hasLoadout && loadout.Items.Count > 0 && !Outfit.Busy && !StandJob.Busy, false));
            Ui.SetButtonText(equipButton, "Equip now");
            weight.text = WeightLine(player);
            weight.color = Ui.Plain;
            if (preview != null && Settings.WeightWarning.Value && After(player) > MaxAfter(player))
            {
                weight.color = Ui.Bad;
            }
            Show(drawerButton, Settings.Drawer.Value);
            Show(inventoryButton, Settings.InventoryPanel.Value);
            // A panel whose setting was switched off while it was shown is closed here.
            if (!Settings.Drawer.Value && Drawer.Shown || !Settings.InventoryPanel.Value && InventoryPanel.Shown)
            {
                SetBeside(Beside.None);
            }
            ShowEditControls(loadout);
            ShowStandBar(loadout);
            ShowInfo(player, loadout);
        }

        /// <summary>
        /// Stand bar for the stand the window was opened at, shown only while that stand is still
        /// valid and stands are enabled. It shows the stand's title, what it holds and whose
        /// personal stand it is. Assign is dimmed with no loadout, when the stand already holds
        /// this loadout, when another player marked it, or when it is someone else's personal
        /// stand.
        /// </summary>
        private static void ShowStandBar(Loadout loadout)
        {
            bool showBar = standFocus != null && standFocus.Valid && Stands.Stands.Active;
            if (standBar.activeSelf != showBar)
            {
                standBar.SetActive(showBar);
            }
            if (!showBar)
            {
                return;
            }
            string title = StandTitle.Shown(standFocus, Stands.Stands.GameName(standFocus));
            StandMark mark = StandMark.Read(standFocus);
            long me = Stands.Stands.Me();
            bool mine = mark.Marked && mark.By == me;
            string holds;
            if (!mark.Marked)
            {
                holds = "holds no loadout";
            }
            else if (mine)
            {
                Loadout held = Store.Find(mark.Id);
                holds = "holds " + (held != null ? held.Name : mark.Name);
            }
            else
            {
                holds = "holds " + (mark.ByName.Length > 0 ? mark.ByName + "'s" : "another player's") + " " + mark.Name;
            }
            // An owner of 0 means the stand isn't anyone's personal stand.
            var (owner, ownerName) = StandPersonal.Read(standFocus);
            bool blocked = owner != 0L && owner != me;
            string personal = owner == 0L
                ? string.Empty
                : owner == me ? ", personal" : ", " + (ownerName.Length > 0 ? ownerName + "'s" : "another player's") + " personal stand";
            standLabel.text = title + "\n" + holds + personal;
            Show(unassignButton, mine);
            Ui.Set(unassignButton, blocked ? Ui.Look.Off : Ui.Look.On);
            bool mayNotAssign = loadout == null || mine && mark.Id == loadout.Id || mark.Marked && !mine || blocked;
            Ui.Set(assignButton, mayNotAssign ? Ui.Look.Off : Ui.Look.On);
            Ui.Set(renameStandButton, mark.Marked && !mine || blocked ? Ui.Look.Off : Ui.Look.On);
            personalSwitch.Set(owner == me);
            personalSwitch.SetInteractable(StandPersonal.MayToggle(standFocus));
        }

        private static void RenameStand()
        {
            IStand stand = standFocus;
            if (stand == null || !stand.Valid)
            {
                return;
            }
            StandEdits.AskRename(stand);
        }

        /// <summary>
        /// Puts the picked loadout on the stand the window was opened at, then forces a refresh so
        /// the bar and list show the new mark.
        /// </summary>
        private static void AssignHere()
        {
            Loadout loadout = Selected;
            if (standFocus == null || loadout == null)
            {
                return;
            }
            StandEdits.Assign(standFocus, loadout);
            nextLook = 0f;
        }

        /// <summary>
        /// Shows the editing controls for the selected cell. The count controls appear for
        /// stackable items and food slots, up to 100 for a food slot and one full stack otherwise.
        /// The food button's text depends on the cell: edit a food slot, turn a food into one, or
        /// add one to an empty selection.
        /// </summary>
        private static void ShowEditControls(Loadout loadout)
        {
            LoadoutItem item = selectedCell.HasValue && shape != null ? LoadoutEdit.At(loadout, shape, selectedCell.Value.x, selectedCell.Value.y) : null;
            ItemDrop.ItemData template = item != null && item.Food == null ? Codes.Template(item.Prefab) : null;
            bool foodSlot = item?.Food != null;
            bool counted = LoadoutEdit.Stackable(template) | foodSlot;
            bool wearable = template != null && (Matching.BodyPlace(template.m_shared.m_itemType) != WornAs.None || template.IsEquipable());
            Show(lessButton, counted);
            Show(moreButton, counted);
            Show(countField, counted);
            if (counted)
            {
                int most = foodSlot ? 100 : Mathf.Max(1, template.m_shared.m_maxStackSize);
                Ui.Set(lessButton, item.Count <= 1 || !Store.Writable ? Ui.Look.Off : Ui.Look.On);
                Ui.Set(moreButton, item.Count >= most || !Store.Writable ? Ui.Look.Off : Ui.Look.On);
            }
            // The field isn't rewritten while it has focus, or the refresh once a second would
            // overwrite what the player is typing.
            if (counted && !countField.isFocused)
            {
                countField.text = item.Count.ToString(CultureInfo.InvariantCulture);
            }
            string foodLabel = foodSlot
                ? "Edit food slot"
                : FoodPick.IsFood(template) ? "Make a food slot" : item == null && loadout != null ? "Add a food slot" : null;
            Show(foodButton, foodLabel != null);
            if (foodLabel != null)
            {
                Ui.SetButtonText(foodButton, foodLabel);
                // A new food slot needs a writable store, fewer than 16 food slots, and either a
                // selected item or a free cell.
                bool may = Store.Writable && (foodSlot || loadout.FoodSlots < 16 && (item != null || LoadoutEdit.FreeFromBottom(loadout, shape, out Vector2i _)));
                foodWhyNot = null;
                // A trial conversion, whose result is thrown away, finds whether the selected food
                // can become a slot. On failure the reason goes to foodWhyNot; with hover help on,
                // the button is dimmed and its tooltip explains; with it off, the button stays
                // active so clicking reports the reason in the status line.
                if (may && !foodSlot && item != null
                    && LoadoutEdit.MakeFoodSlot(loadout, shape, selectedCell.Value.x, selectedCell.Value.y, 1, Codes.Template, out string why) == null)
                {
                    foodWhyNot = why;
                    may = !Settings.HoverHelp.Value;
                }
                Ui.Set(foodButton, foodSlot && FoodPanel.Edits(loadout.Id, selectedCell.Value) ? Ui.Look.Lit : may ? Ui.Look.On : Ui.Look.Off);
            }
            wornSwitch.Show(item != null & wearable);
            if (item != null & wearable)
            {
                bool slotWears = LoadoutEdit.SlotWears(shape, selectedCell.Value.x, selectedCell.Value.y) != WornAs.None;
                wornSwitch.Set(item.Worn != WornAs.None);
                // In a gear slot the item is always worn, so the switch shows the state but can't
                // be changed.
                wornSwitch.SetInteractable(!slotWears && Store.Writable);
            }
            // Displayed only applies to items that a stand prototype has a place for (a fit of 0
            // or more).
            bool displayable = item != null && template != null && Stands.Stands.Active && StandPrototype.FitForPrefab(item.Prefab) >= 0;
            shownSwitch.Show(displayable);
            if (displayable)
            {
                shownSwitch.Set(item.Displayed);
                shownSwitch.SetInteractable(Store.Writable);
            }
            Show(takeOutButton, item != null);
        }

        /// <summary>
        /// A loadout's own favourites setting wins; without one, the global setting applies.
        /// </summary>
        private static bool FavouritesGo(Loadout loadout)
        {
            bool? own = loadout?.FavouritesGo;
            if (!own.HasValue)
            {
                return Settings.FavouritesGo.Value;
            }
            return own.Value;
        }

        /// <summary>
        /// Stores the inverse of the value in effect as the loadout's own setting, so from then on
        /// this loadout no longer follows the global setting.
        /// </summary>
        private static void ToggleFavourites()
        {
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            Loadout changed = loadout.Clone();
            changed.FavouritesGo = !FavouritesGo(loadout);
            Apply(loadout, changed, changed.FavouritesGo.GetValueOrDefault()
                ? "Putting " + loadout.Name + " on puts your favorites away too, like any other item."
                : "Putting " + loadout.Name + " on leaves your favorites as your settings say (Leave my favorites alone, My favorite gear in an equip).", null);
        }

        /// <summary>
        /// Toggles whether the selected item shows on a loadout stand. With no cell selected, why
        /// stays null and the status line keeps its text.
        /// </summary>
        private static void ToggleShown()
        {
            string why = null;
            if (!selectedCell.HasValue || !CanEdit(out why))
            {
                status.text = why ?? status.text;
                return;
            }
            Vector2i cell = selectedCell.Value;
            Loadout loadout = Selected;
            LoadoutItem item = LoadoutEdit.At(loadout, shape, cell.x, cell.y);
            if (item == null)
            {
                return;
            }
            bool shown = !item.Displayed;
            Loadout changed = LoadoutEdit.SetShown(loadout, shape, cell.x, cell.y, shown);
            Apply(loadout, changed, shown
                ? Messages.NameOf(item) + " shows on a loadout stand now" + (item.Worn != WornAs.None ? string.Empty : ", and stays carried when you put it on") + "."
                : Messages.NameOf(item) + " doesn't show on a loadout stand now.", null);
        }

        /// <summary>
        /// Calls SetActive only on a change; a null component is skipped.
        /// </summary>
        private static void Show(Component thing, bool shown)
        {
            if (thing != null && thing.gameObject.activeSelf != shown)
            {
                thing.gameObject.SetActive(shown);
            }
        }

        /// <summary>
        /// Maps a SaveRules verdict to a button look: Off when it doesn't act, Lit when it is
        /// highlighted, otherwise On.
        /// </summary>
        private static void Show(SaveButton look, Button button)
        {
            Ui.Set(button, !look.Acts ? Ui.Look.Off : look.Lit ? Ui.Look.Lit : Ui.Look.On);
        }

        /// <summary>
        /// Snapshot of everything SaveRules needs to decide the save buttons and their words;
        /// without a loadout, its highlight count is 0.
        /// </summary>
        private static SaveState SaveStateNow(Loadout loadout)
        {
            return new SaveState
            {
                Open = loadout?.Name,
                Writable = Store.Writable,
                WhyNotWritable = Store.WhyNotWritable,
                Full = Store.Full,
                FullWords = Store.FullWords,
                LoadoutHighlights = loadout != null ? loadoutHighlights.Count : 0,
                Picks = Picks.Count,
                SavesPicks = Settings.SaveOnlyPicked.Value,
                KeyWords = HighlightKeyWords(),
                PickKeyWords = PickKeyWords()
            };
        }

        /// <summary>
        /// Help text computed at hover time from a fresh snapshot, so it matches the state at that
        /// moment.
        /// </summary>
        private static Func<string> SaveWords(Func<SaveState, SaveButton> rule)
        {
            return () => rule(SaveStateNow(Selected)).Words;
        }

        /// <summary>
        /// Weight carried after equipping: current weight minus what the preview puts away, plus
        /// what it takes (the exact copy if known, else the template), never below 0. Example: 120
        /// carried, 30 put away and 15 taken gives 105.
        /// </summary>
        private static float After(Player player)
        {
            float carried = player.GetInventory().GetTotalWeight();
            if (preview == null)
            {
                return carried;
            }
            foreach (Away away in preview.Aways)
            {
                carried -= away.Item.GetWeight(away.Amount);
            }
            foreach (Take take in preview.Takes)
            {
                ItemDrop.ItemData item = take.Copy ?? take.Want.Template;
                if (item != null)
                {
                    carried += item.GetWeight(take.Amount);
                }
            }
            return Mathf.Max(0f, carried);
        }

        /// <summary>
        /// Carry capacity after equipping. It sums equip effects that change max carry weight,
        /// keyed by effect name so two items with the same effect count once, before and after the
        /// equip. Equipped items stay unless the preview takes them off and they go without a chest
        /// or their body place is filled by the loadout; worn wants are added. The difference is
        /// scaled by Game.m_carryWeightRate.
        /// </summary>
        private static float MaxAfter(Player player)
        {
            float most = player.GetMaxCarryWeight();
            if (preview == null)
            {
                return most;
            }
            EquipRules rules = EquipRules.FromSettings(Settings.Mode.Value);
            var now = new Dictionary<string, float>();
            var then = new Dictionary<string, float>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!player.IsItemEquiped(item))
                {
                    continue;
                }
                CarryBonus(item, now);
                bool goesOff = preview.TakeOff.Contains(item) && (rules.OffWithoutChestFor(item) || FilledByLoadout(item));
                if (!goesOff)
                {
                    CarryBonus(item, then);
                }
            }
            foreach (Want want in preview.Wants)
            {
                if (want.Worn == WornAs.None)
                {
                    continue;
                }
                ItemDrop.ItemData worn;
                // The worn piece after equipping is the one already held, else the first one
                // taken, else nothing.
                if (want.Have.Count > 0)
                {
                    worn = want.Have[0].Item;
                }
                else if (want.Takes.Count > 0)
                {
                    worn = want.Takes[0].Copy ?? want.Template;
                }
                else
                {
                    worn = null;
                }
                CarryBonus(worn, then);
            }
            float change = 0f;
            foreach (float bonus in then.Values)
            {
                change += bonus;
            }
            foreach (float bonus in now.Values)
            {
                change -= bonus;
            }
            // Example: an item that adds 150 comes off with nothing replacing it, so "then" lacks
            // the 150 that "now" has and the change is -150 times the rate.
            return Mathf.Max(0f, most + change * Game.m_carryWeightRate);
        }

        /// <summary>
        /// True when the item's body place is one the loadout fills with at least one item held or
        /// taken; items with no body place never count.
        /// </summary>
        private static bool FilledByLoadout(ItemDrop.ItemData item)
        {
            WornAs place = Matching.BodyPlace(item.m_shared.m_itemType);
            if (place == WornAs.None)
            {
                return false;
            }
            foreach (Want want in preview.Wants)
            {
                if (want.Worn == place && want.HaveCount + want.TakeCount > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records an equip effect's carry bonus under the effect's name; a later item with the
        /// same effect overwrites the earlier entry instead of adding to it.
        /// </summary>
        private static void CarryBonus(ItemDrop.ItemData item, Dictionary<string, float> bonuses)
        {
            if (item?.m_shared.m_equipStatusEffect is SE_Stats stats && stats.m_addMaxCarryWeight != 0f)
            {
                bonuses[stats.name] = stats.m_addMaxCarryWeight;
            }
        }

        /// <summary>
        /// Line under the grid. Without a preview it is empty, except for an empty loadout, which
        /// gets a hint. With a preview: weight after equipping, then items from chests and from
        /// stands, then the missing items. Example: FetchCount 7 with 2 lent gives "5 from chests.
        /// 2 from your stands." The chests' last items are counted with the way the settings treat
        /// them.
        /// </summary>
        private static string WeightLine(Player player)
        {
            if (preview == null)
            {
                Loadout picked = Selected;
                if (picked == null || picked.Items.Count != 0)
                {
                    return string.Empty;
                }
                return picked.Name + " is empty: drag items into it from the nearby items or your inventory (beside the window) before you put it on.";
            }
            string carry = string.Format("You'll carry {0:0} of {1:0}.", After(player), MaxAfter(player));
            int missing = preview.MissingCount;
            string missingWords = missing > 0 ? string.Format(" {0} missing: {1}.", missing, Messages.MissingWords(preview, 2)) : string.Empty;
            int lent = 0;
            foreach (Take take in preview.Takes)
            {
                if (Exchange.IsLent(take))
                {
                    lent += take.Amount;
                }
            }
            int fromChests = preview.FetchCount - lent;
            int lastOnes = 0;
            foreach (Want want in preview.Wants)
            {
                lastOnes += EquipPlanner.LastOnesOf(want);
            }
            string lastOneWay;
            switch (LastOneSettings.AnswerOf(Settings.LastOneAnswer))
            {
                case LastOneAnswer.TakeAllButOne:
                    lastOneWay = "left in their chests, as set";
                    break;
                case LastOneAnswer.TakeItAnyway:
                    lastOneWay = "taken, as set";
                    break;
                default:
                    lastOneWay = "it asks first";
                    break;
            }
            string fetched = (fromChests > 0
                    ? string.Format(" {0} from chests{1}.", fromChests, lastOnes > 0 ? string.Format(" ({0} of them a chest's last: {1})", lastOnes, lastOneWay) : string.Empty)
                    : string.Empty)
                + (lent > 0 ? string.Format(" {0} from your stands.", lent) : string.Empty);
            return carry + fetched + missingWords;
        }

        /// <summary>
        /// Info column: describes the hovered cell, else the selected cell. With neither, it shows
        /// the item count, whether the loadout came from a code (SavedBy 0), and how to edit. For a
        /// cell it shows the first item placed there: its count, worn or displayed state, chosen
        /// food, and from the preview what is missing or where it comes from.
        /// </summary>
        private static void ShowInfo(Player player, Loadout loadout)
        {
            Vector2i? shownCell = hovered ?? selectedCell;
            if (!shownCell.HasValue)
            {
                string key = HighlightKeyWords();
                info.text = loadout == null
                    ? string.Empty
                    : string.Format("{0} item{1}.", loadout.Items.Count, loadout.Items.Count == 1 ? "" : "s")
                        + (loadout.SavedBy == 0L ? " From a code." : string.Empty)
                        + "\n\nDrag items in from the panel beside the window, or between cells; click a cell to change it"
                        + (key != null ? ", " + key + " + click to highlight it." : ".");
                return;
            }
            Vector2i at = shownCell.Value;
            if (shape == null)
            {
                return;
            }
            // A missing loadout iterates an empty list, so the text is cleared at the end.
            foreach (LoadoutItem item in loadout?.Items ?? new List<LoadoutItem>())
            {
                if (!Places.CellFor(item, shape, out int x, out int y) || x != at.x || y != at.y)
                {
                    continue;
                }
                string text = Messages.NameOf(item) + (item.Count > 1 ? " x" + item.Count : string.Empty);
                if (item.Worn != WornAs.None)
                {
                    text += item.Shown == false && Stands.Stands.Active ? "\nWorn, not shown on a stand" : "\nWorn";
                }
                else if (item.Displayed && Stands.Stands.Active)
                {
                    text += "\nShown on a stand, carried";
                }
                string food = item.Food != null ? ChosenFood(item) : null;
                if (food != null)
                {
                    text += "\nNow it would take " + food;
                }
                if (preview != null)
                {
                    foreach (Want want in preview.Wants)
                    {
                        if (want.Items.Contains(item) && want.Missing > 0)
                        {
                            text += "\nMissing: " + want.Why;
                        }
                        else if (want.Items.Contains(item) && want.TakeCount > 0)
                        {
                            text += want.Takes.TrueForAll(Exchange.IsLent) ? "\nFrom your stands" : "\nFrom a chest nearby";
                            int lastOnes = EquipPlanner.LastOnesOf(want);
                            if (lastOnes > 0)
                            {
                                text += "\n(" + Messages.LastWords(lastOnes, want.TakeCount) + ": True counts)";
                            }
                        }
                    }
                }
                info.text = text;
                return;
            }
            info.text = string.Empty;
        }

        /// <summary>
        /// Grid click. CellRules decides from the highlight key, whether editing is possible and
        /// whether the cell is usable. Highlight toggles the cell; when the loadout highlights take
        /// over, the inventory picks are cleared and seenPicks is synced so Refresh doesn't treat
        /// that clear as new picks. ClearAndEdit clears highlights, then selects the cell, or
        /// deselects when the cell is empty or clicked a second time.
        /// </summary>
        private static void CellClicked(Vector2i cell)
        {
            CellClick click = CellRules.OnLoadout(HighlightHeld(), Selected != null && shape != null, shape != null && shape.Usable(cell.x, cell.y));
            if (click == CellClick.Highlight)
            {
                CellRules.Toggle(loadoutHighlights, cell);
                loadoutHighlightsVersion++;
                if (CellRules.LoadoutTakesOver(loadoutHighlights.Count))
                {
                    Picks.Clear();
                    seenPicks = Picks.Version;
                }
                nextLook = 0f;
                return;
            }
            if (click != CellClick.ClearAndEdit)
            {
                return;
            }
            ClearAsShown(click);
            LoadoutItem item = shape != null ? LoadoutEdit.At(Selected, shape, cell.x, cell.y) : null;
            bool again = selectedCell.HasValue && selectedCell.Value.x == cell.x && selectedCell.Value.y == cell.y;
            selectedCell = item == null || again ? null : (Vector2i?)cell;
            grid.Select(selectedCell);
            nextLook = 0f;
            // A food slot's first click opens its panel; a second click on the same slot closes
            // the panel when it is editing that slot.
            if (item?.Food != null && Selected != null)
            {
                if (!again)
                {
                    OpenFood(cell);
                    return;
                }
                if (FoodPanel.Edits(Selected.Id, cell))
                {
                    FoodPanel.Done?.Invoke();
                }
            }
        }

        /// <summary>
        /// Click in the inventory side panel. Highlight toggles that inventory cell and drops the
        /// loadout highlights. PickedOnlyByKey explains that the settings allow picking only in the
        /// game's own inventory. Clear clears highlights and, if nothing was highlighted and
        /// picking with the key works here, tells how to highlight.
        /// </summary>
        private static void InventoryCellClicked(Vector2i cell)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            switch (CellRules.OnInventory(HighlightHeld(), WindowMayPick(), GameHooks.Shape(player).Usable(cell.x, cell.y)))
            {
                case CellClick.Highlight:
                    Picks.Toggle(cell);
                    ClearLoadoutHighlights();
                    nextLook = 0f;
                    return;
                case CellClick.PickedOnlyByKey:
                    status.text = "Your settings pick your inventory's cells only with the key in the game's own inventory (Picking the cells to save: HeldKeyAndClicks).";
                    return;
                case CellClick.Clear:
                    break;
                default:
                    return;
            }
            bool hadHighlights = loadoutHighlights.Count + Picks.Count > 0;
            ClearAsShown(CellClick.Clear);
            string key = HighlightKeyWords();
            if (!hadHighlights && key != null && WindowMayPick())
            {
                status.text = "Hold " + key + " and click cells to highlight them, then Copy cells or New from inventory.";
            }
        }

        /// <summary>
        /// Inventory cells may be picked in this window unless the settings keep picking to the
        /// game's own inventory.
        /// </summary>
        private static bool WindowMayPick()
        {
            return Settings.Picking.Value != PickingCells.HeldKeyAndClicks;
        }

        private static bool InventoryHighlights()
        {
            return WindowMayPick() && HighlightKeyWords() != null;
        }

        /// <summary>
        /// Display text of the highlight key, or null when none is set. Callers treat null as "no
        /// highlight key".
        /// </summary>
        internal static string HighlightKeyWords()
        {
            KeyboardShortcut key = Settings.HighlightKey != null ? Settings.HighlightKey.Value : KeyboardShortcut.Empty;
            if (key.MainKey != KeyCode.None)
            {
                return StandInput.Text(key);
            }
            return null;
        }

        /// <summary>
        /// True while the highlight key combination is held. A key that throws is remembered and
        /// skipped afterwards, with one warning, the same way as in KeyPressed.
        /// </summary>
        private static bool HighlightHeld()
        {
            KeyboardShortcut key = Settings.HighlightKey.Value;
            if (key.MainKey == KeyCode.None || highlightKeyFailed && key.Equals(failedHighlightKey))
            {
                return false;
            }
            highlightKeyFailed = false;
            try
            {
                return Held.Pick(key, code => ZInput.GetKey(code, false));
            }
            catch (Exception e)
            {
                highlightKeyFailed = true;
                failedHighlightKey = key;
                Module.Warn(string.Format("The key {0} of \"Highlight cells: hold this and click\" can't be read ({1}); choose another in the settings.", key, e.Message));
                return false;
            }
        }

        private static void BackgroundClicked()
        {
            ClearAsShown(CellRules.OnBackground(HighlightHeld()));
        }

        /// <summary>
        /// Clears the highlight sets that CellRules says this click clears, given whether the
        /// inventory panel is visible.
        /// </summary>
        private static void ClearAsShown(CellClick click)
        {
            Cleared cleared = CellRules.ClearedBy(click, InventoryPanel.Shown);
            if ((cleared & Cleared.Loadout) != 0)
            {
                ClearLoadoutHighlights();
            }
            if ((cleared & Cleared.Inventory) != 0)
            {
                Picks.Clear();
                seenPicks = Picks.Version;
            }
            nextLook = 0f;
        }

        /// <summary>
        /// Clears both highlight sets regardless of which panel shows.
        /// </summary>
        private static void ClearHighlights()
        {
            ClearLoadoutHighlights();
            Picks.Clear();
            seenPicks = Picks.Version;
            nextLook = 0f;
        }

        /// <summary>
        /// Copies to the cell clipboard: the loadout's highlighted cells when there are any, else
        /// the inventory picks, else it explains how to highlight. Highlighted cells that hold
        /// nothing are reported instead of copied.
        /// </summary>
        private static void CopyCells()
        {
            Player player = Player.m_localPlayer;
            Loadout loadout = Selected;
            if (player == null)
            {
                return;
            }
            List<LoadoutItem> items;
            string from;
            if (loadoutHighlights.Count > 0 && loadout != null && shape != null)
            {
                items = CellClipboard.FromLoadout(loadout, shape, loadoutHighlights);
                from = loadout.Name;
            }
            else if (Picks.Count > 0)
            {
                items = Capture.Cells(player, string.Empty, Picks.All()).Items.ToList();
                from = "your inventory";
            }
            else
            {
                string key = HighlightKeyWords();
                status.text = key != null
                    ? "Highlight cells first: hold " + key + " and click them, in the loadout or in your inventory (Show inventory)."
                    : "Highlight cells first: set a key in \"Highlight cells: hold this and click\" (F1, Outfitter).";
                return;
            }
            if (items.Count == 0)
            {
                status.text = "The highlighted cells are empty: nothing to copy.";
                return;
            }
            CellClipboard.Set(items, from);
            status.text = string.Format("Copied {0} item{1} from {2}: pick a loadout and press Paste cells.", items.Count, items.Count == 1 ? "" : "s", from);
        }

        /// <summary>
        /// Pastes the clipboard into the picked loadout. When CellClipboard.Paste refuses, it
        /// returns null with a reason and Apply only shows the reason.
        /// </summary>
        private static void PasteCells()
        {
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            List<LoadoutItem> items = CellClipboard.Items();
            Loadout changed = CellClipboard.Paste(loadout, shape, items, Codes.Template, out why);
            Apply(loadout, changed, string.Format("Pasted {0} item{1} from {2} into {3}.", items.Count, items.Count == 1 ? "" : "s", CellClipboard.From, loadout.Name), why);
        }

        /// <summary>
        /// First reason editing is impossible, checked in order: no loadout, read-only store, no
        /// inventory shape yet; null reason means editing is possible.
        /// </summary>
        private static bool CanEdit(out string why)
        {
            why = null;
            if (Selected == null)
            {
                why = "Pick a loadout on the left first, or press New.";
            }
            else if (!Store.Writable)
            {
                why = Store.WhyNotWritable;
            }
            else if (shape == null)
            {
                why = "Your inventory isn't there yet.";
            }
            return why == null;
        }

        /// <summary>
        /// Saves an edit and records it for undo. A null change only shows the reason. A failed
        /// save shows the store's reason and records nothing. Example: three wheel steps on one
        /// cell within 1.5 s carry the same fold key, so only the first pushes the earlier loadout,
        /// and one Undo goes back past all three. undoVersion is set after the save so Refresh
        /// keeps the undo list.
        /// </summary>
        private static void Apply(Loadout before, Loadout changed, string done, string why, string fold = null)
        {
            if (changed == null)
            {
                if (!string.IsNullOrEmpty(why))
                {
                    status.text = why;
                }
                return;
            }
            if (!Store.Save(changed))
            {
                status.text = Store.WhyNotSaved;
                return;
            }
            float now = Time.unscaledTime;
            bool folds = fold != null
                && fold == lastFold
                && now - lastFoldTime <= FoldSeconds
                && undo.Count > 0
                && undo[undo.Count - 1].Id == before.Id;
            if (!folds)
            {
                // A clone is kept, so later edits can't reach the saved earlier state through a
                // shared instance.
                undo.Add(before.Clone());
                if (undo.Count > MostUndos)
                {
                    undo.RemoveAt(0);
                }
            }
            lastFold = fold;
            lastFoldTime = now;
            undoVersion = Store.Version;
            // Food slots that this edit left unable to take any of their listed foods get a
            // warning added to the message.
            int starved = NewlyStarved(before, changed);
            if (starved > 0)
            {
                done = (done + " " + (starved == 1 ? "A food slot" : starved + " food slots") + " of it can take none of " + (starved == 1 ? "its" : "their") + " ticked foods now: the loadout names them as items (you eat one of each).").Trim();
            }
            status.text = done;
            nextLook = 0f;
        }

        /// <summary>
        /// Counts food slots that are starved after the edit but weren't before, matched by place
        /// key.
        /// </summary>
        private static int NewlyStarved(Loadout before, Loadout after)
        {
            HashSet<string> starvedBefore = Starved(before);
            int count = 0;
            foreach (string place in Starved(after))
            {
                if (!starvedBefore.Contains(place))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Place keys of food slots that pick from a non-empty list in which every listed food is
        /// also a plain item of the loadout. Example: a slot listing A and B, in a loadout that
        /// also holds A and B as plain items, is starved.
        /// </summary>
        private static HashSet<string> Starved(Loadout loadout)
        {
            var items = new HashSet<string>();
            var starved = new HashSet<string>();
            if (loadout == null)
            {
                return starved;
            }
            foreach (LoadoutItem item in loadout.Items)
            {
                if (item.Food == null)
                {
                    items.Add(item.Prefab);
                }
            }
            foreach (LoadoutItem slot in loadout.Items)
            {
                if (slot.Food != null && slot.Food.Mode == FoodMode.FromList && slot.Food.Foods.Count > 0 && slot.Food.Foods.TrueForAll(items.Contains))
                {
                    starved.Add(PlaceKey(slot));
                }
            }
            return starved;
        }

        /// <summary>
        /// Identifies a slot by cell, column, rows up and slot id together, so slots can be
        /// compared across two versions of a loadout.
        /// </summary>
        private static string PlaceKey(LoadoutItem item)
        {
            return string.Format("{0}/{1}/{2}/{3}", item.Cell, item.Column, item.RowsUp, item.SlotId);
        }

        /// <summary>
        /// Joined place keys of all food slots; Undo compares it before and after restoring to see
        /// whether the food slots moved.
        /// </summary>
        private static string SlotPlaces(Loadout loadout)
        {
            if (loadout == null)
            {
                return string.Empty;
            }
            var places = new List<string>();
            foreach (LoadoutItem item in loadout.Items)
            {
                if (item.Food != null)
                {
                    places.Add(PlaceKey(item));
                }
            }
            return string.Join("|", places);
        }

        /// <summary>
        /// After a rename or delete, drops every undo entry for that loadout, so Undo never brings
        /// back its old state.
        /// </summary>
        private static void ForgetUndo(string id)
        {
            undo.RemoveAll(each => each.Id == id);
            lastFold = null;
            undoVersion = Store.Version;
        }

        /// <summary>
        /// Pushes the earlier loadout without folding; Replace from inventory uses it so a replace
        /// can be undone.
        /// </summary>
        private static void KeepForUndo(Loadout before)
        {
            undo.Add(before.Clone());
            if (undo.Count > MostUndos)
            {
                undo.RemoveAt(0);
            }
            lastFold = null;
            undoVersion = Store.Version;
        }

        /// <summary>
        /// Marks the store's new version as one made by the window, so Refresh keeps the undo list
        /// after a reorder or a new loadout.
        /// </summary>
        private static void UndoStaysGood()
        {
            undoVersion = Store.Version;
        }

        /// <summary>
        /// Turns a dragged item into what goes into the cell. Non-stackables get 1. Stackables
        /// follow the settings: one, what the chests hold capped at a stack, or a full stack.
        /// Example: stack 50 with 120 in the chests gives 50 under WhatTheChestsHold; with 7 in the
        /// chests it gives 7.
        /// </summary>
        private static Putting PuttingOf(DragItem item)
        {
            ItemDrop.ItemData template = Codes.Template(item.Prefab);
            int count = 1;
            if (LoadoutEdit.Stackable(template))
            {
                int stack = template.m_shared.m_maxStackSize;
                switch (Settings.StackDragged.Value)
                {
                    case DraggedStack.One:
                        count = 1;
                        break;
                    case DraggedStack.WhatTheChestsHold:
                        count = Mathf.Clamp(item.Count, 1, stack);
                        break;
                    default:
                        count = stack;
                        break;
                }
            }
            return new Putting
            {
                Prefab = item.Prefab,
                Quality = item.Quality,
                Variant = item.Variant,
                Count = count,
                Template = template
            };
        }

        private static bool WearDragged
        {
            get { return Settings.GearDragged.Value == DraggedGear.WhenNothingElseIsWornThere; }
        }

        /// <summary>
        /// Drop on a grid cell, in three kinds. A drag from another grid cell moves the item, and
        /// the food panel follows the move. An exact item from the inventory panel goes in as it
        /// is, worn if it was worn or if dragged gear is worn and it can be equipped. Otherwise a
        /// new item is built by PuttingOf. Each success selects the target cell.
        /// </summary>
        private static void DroppedOnCell(DragItem item, Vector2i cell)
        {
            string why = null;
            if (!Open || Popup.Showing || !CanEdit(out why))
            {
                status.text = why ?? status.text;
                return;
            }
            Loadout loadout = Selected;
            if (item.FromCell.HasValue)
            {
                Vector2i from = item.FromCell.Value;
                Loadout moved = LoadoutEdit.Move(loadout, shape, from.x, from.y, cell.x, cell.y, Codes.Template, out why);
                Apply(loadout, moved, "Moved.", why);
                if (moved != null)
                {
                    selectedCell = cell;
                    FoodPanel.Moved(moved, shape, from, cell);
                }
                return;
            }
            if (item.Exact != null)
            {
                ItemDrop.ItemData template = Codes.Template(item.Exact.Prefab);
                bool wear = item.Exact.Worn != WornAs.None || WearDragged && template != null && template.IsEquipable();
                Loadout withExact = CellClipboard.PutExact(loadout, shape, cell.x, cell.y, item.Exact, Codes.Template, wear, out why);
                Apply(loadout, withExact, "Put your " + Messages.NameOf(item.Exact) + " in " + loadout.Name + ".", why);
                if (withExact != null)
                {
                    selectedCell = cell;
                }
                return;
            }
            Putting putting = PuttingOf(item);
            Loadout changed = LoadoutEdit.Put(loadout, shape, cell.x, cell.y, putting, WearDragged, out why);
            Apply(loadout, changed, "Put " + Messages.NameOf(new LoadoutItem { Prefab = putting.Prefab, Quality = putting.Quality }) + " in " + loadout.Name + ".", why);
            if (changed != null)
            {
                selectedCell = cell;
            }
        }

        /// <summary>
        /// Left click on a nearby item, only when DrawerClicks holds its default value: puts the
        /// item into the first free cell that fits and selects it.
        /// </summary>
        private static void DrawerClicked(DragItem item, bool right)
        {
            if (!Open | right || Settings.DrawerClicks.Value != default)
            {
                return;
            }
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            Putting putting = PuttingOf(item);
            if (!LoadoutEdit.FirstFree(loadout, shape, putting.Template, WearDragged, out int x, out int y))
            {
                status.text = loadout.Name + " has no free cell left: drag it onto a cell to put it there instead.";
                return;
            }
            Loadout changed = LoadoutEdit.Put(loadout, shape, x, y, putting, WearDragged, out why);
            Apply(loadout, changed, "Put " + Messages.NameOf(new LoadoutItem { Prefab = putting.Prefab, Quality = putting.Quality }) + " in " + loadout.Name + ".", why);
            if (changed != null)
            {
                selectedCell = new Vector2i(x, y);
            }
        }

        /// <summary>
        /// Start of a drag from the grid; a null result means nothing to drag, so no drag starts
        /// when editing isn't possible or the cell is empty.
        /// </summary>
        private static DragItem DragFrom(Vector2i cell)
        {
            if (!Open || !CanEdit(out string _))
            {
                return null;
            }
            LoadoutItem item = LoadoutEdit.At(Selected, shape, cell.x, cell.y);
            if (item == null)
            {
                return null;
            }
            ItemDrop.ItemData template = Codes.Template(item.Prefab);
            return new DragItem
            {
                Prefab = item.Prefab,
                Quality = item.Quality,
                Variant = item.Variant,
                Count = item.Count,
                FromCell = cell,
                Icon = item.Food != null ? FoodIcon(item) : IconOf(template, item.Variant)
            };
        }

        /// <summary>
        /// Removes the item at a cell and clears the selection if it was that cell. With no item
        /// there the message is empty.
        /// </summary>
        private static void TakeOut(Vector2i cell)
        {
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            LoadoutItem item = LoadoutEdit.At(loadout, shape, cell.x, cell.y);
            Loadout changed = LoadoutEdit.Remove(loadout, shape, cell.x, cell.y);
            Apply(loadout, changed, item != null ? "Removed " + Messages.NameOf(item) + " from " + loadout.Name + "." : string.Empty, null);
            if (changed != null && selectedCell.HasValue && selectedCell.Value.x == cell.x && selectedCell.Value.y == cell.y)
            {
                selectedCell = null;
            }
        }

        /// <summary>
        /// Sets the count at a cell. A null result from SetCount means nothing changed, so nothing
        /// is saved or reported. The fold key is per loadout and cell, so wheel and button steps on
        /// one cell make one undo entry.
        /// </summary>
        private static void Count(Vector2i cell, int to)
        {
            if (!CanEdit(out string why))
            {
                status.text = why;
                return;
            }
            Loadout loadout = Selected;
            LoadoutItem item = LoadoutEdit.At(loadout, shape, cell.x, cell.y);
            if (item == null)
            {
                return;
            }
            Loadout changed = LoadoutEdit.SetCount(loadout, shape, cell.x, cell.y, to, Codes.Template(item.Prefab));
            if (changed != null)
            {
                Apply(loadout, changed,
                    string.Format("{0}: {1}.", Messages.NameOf(item), LoadoutEdit.At(changed, shape, cell.x, cell.y)?.Count),
                    null,
                    string.Format("count {0} {1},{2}", loadout.Id, cell.x, cell.y));
            }
        }

        /// <summary>
        /// Mouse wheel over a cell steps its count by the notches turned, a larger step with Shift.
        /// </summary>
        private static void Scrolled(Vector2i cell, int notches)
        {
            LoadoutItem item = Open ? LoadoutEdit.At(Selected, shape, cell.x, cell.y) : null;
            if (item != null)
            {
                Count(cell, Held.Stepped(item.Count, notches, Shift(), Settings.ShiftStep.Value));
            }
        }

        private static void Step(int by)
        {
            LoadoutItem item = selectedCell.HasValue ? LoadoutEdit.At(Selected, shape, selectedCell.Value.x, selectedCell.Value.y) : null;
            if (item != null)
            {
                Count(selectedCell.Value, Held.Stepped(item.Count, by, Shift(), Settings.ShiftStep.Value));
            }
        }

        /// <summary>
        /// Count typed in the field. Text that isn't an integer is ignored; the forced refresh then
        /// writes the stored count back into the field.
        /// </summary>
        private static void Typed(string text)
        {
            if (selectedCell.HasValue && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
            {
                Count(selectedCell.Value, count);
            }
            nextLook = 0f;
        }

        /// <summary>
        /// Toggles worn and carried for the selected item. The message also says whether the item
        /// still shows on a loadout stand, when stands are enabled and a stand has a place for it.
        /// </summary>
        private static void ToggleWorn()
        {
            string why = null;
            if (!selectedCell.HasValue || !CanEdit(out why))
            {
                status.text = why ?? status.text;
                return;
            }
            Vector2i cell = selectedCell.Value;
            Loadout loadout = Selected;
            LoadoutItem item = LoadoutEdit.At(loadout, shape, cell.x, cell.y);
            if (item == null)
            {
                return;
            }
            bool wear = item.Worn == WornAs.None;
            Loadout changed = LoadoutEdit.SetWorn(loadout, shape, cell.x, cell.y, wear, Codes.Template(item.Prefab), out why);
            string onStand = !Stands.Stands.Active || StandPrototype.FitForPrefab(item.Prefab) < 0
                ? string.Empty
                : item.Displayed ? ", and still shown on a loadout stand" : ", not shown on a loadout stand (Displayed: off)";
            Apply(loadout, changed, Messages.NameOf(item) + " is " + (wear ? "worn" : "carried") + " now" + onStand + ".", why);
        }

        /// <summary>
        /// Restores the newest undo entry as the whole loadout and picks it. If the food panel is
        /// editing that loadout and its food slot places differ after the restore, the panel is
        /// closed, since its cell may no longer be a food slot.
        /// </summary>
        private static void Undo()
        {
            if (undo.Count == 0 || !Store.Writable)
            {
                return;
            }
            Loadout earlier = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            lastFold = null;
            string placesNow = SlotPlaces(Store.Find(earlier.Id));
            if (Store.Save(earlier))
            {
                undoVersion = Store.Version;
                selectedId = earlier.Id;
                status.text = "Undone: " + earlier.Name + " as it was.";
                if (FoodPanel.EditsLoadout(earlier.Id) && SlotPlaces(earlier) != placesNow)
                {
                    FoodPanel.Done?.Invoke();
                }
            }
            else
            {
                status.text = Store.WhyNotSaved;
            }
            nextLook = 0f;
        }

        /// <summary>
        /// Asks for a name with "Loadout N+1" as default and saves an empty loadout under a new id.
        /// The save happens in the popup's callback, after the checks done here.
        /// </summary>
        private static void NewEmpty()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (!Store.Writable)
            {
                status.text = Store.WhyNotWritable;
                return;
            }
            if (Store.Full)
            {
                status.text = Store.FullWords;
                return;
            }
            Popup.Name("Name the new, empty loadout", "Loadout " + (Store.All.Count + 1), name =>
            {
                Loadout made = LoadoutEdit.Empty(Store.NewId(), name, player.GetPlayerID(), player.GetPlayerName());
                if (Store.Save(made))
                {
                    UndoStaysGood();
                    selectedId = made.Id;
                    selectedCell = null;
                    status.text = "Made " + made.Name + ": drag items into it from the panel beside the window.";
                    return;
                }
                status.text = Store.WhyNotSaved;
            });
        }

        /// <summary>
        /// Text of the pick key, or null when none is set or the settings choose cells only in the
        /// window.
        /// </summary>
        private static string PickKeyWords()
        {
            KeyboardShortcut key = Settings.PickKey.Value;
            if (key.MainKey != KeyCode.None && Settings.Picking.Value != PickingCells.ChooseCellsInTheWindow)
            {
                return StandInput.Text(key);
            }
            return null;
        }

        /// <summary>
        /// Size of one Shift step, found by stepping 0 once with Shift; used in the help of the −
        /// and + buttons.
        /// </summary>
        private static int ShiftStepNow()
        {
            return Held.Stepped(0, 1, true, Settings.ShiftStep.Value);
        }

        /// <summary>
        /// Either Shift key held; an exception reading the keys counts as not held.
        /// </summary>
        private static bool Shift()
        {
            try
            {
                return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks that a new loadout can be made, writing the store's reason to the status line
        /// when not.
        /// </summary>
        private static bool CanMakeNew(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (!Store.Writable)
            {
                status.text = Store.WhyNotWritable;
                return false;
            }
            if (Store.Full)
            {
                status.text = Store.FullWords;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Names and saves a copy of the picked loadout. At confirm time it copies the stored
        /// version when one still exists, so edits made while the popup was open are copied too.
        /// </summary>
        private static void Duplicate()
        {
            Player player = Player.m_localPlayer;
            Loadout from = Selected;
            if (from == null)
            {
                status.text = "Pick a loadout on the left first, then Duplicate copies it.";
                return;
            }
            if (!CanMakeNew(player))
            {
                return;
            }
            Popup.Name("Name the copy of " + from.Name, SaveRules.CopyName(from.Name, 40), name =>
            {
                Loadout copy = SaveRules.Duplicate(Store.Find(from.Id) ?? from, Store.NewId(), name, player.GetPlayerID(), player.GetPlayerName());
                if (Store.Save(copy))
                {
                    UndoStaysGood();
                    selectedId = copy.Id;
                    selectedCell = null;
                    status.text = string.Format("Made {0}, a copy of {1}: {2} item{3}.", copy.Name, from.Name, copy.Items.Count, copy.Items.Count == 1 ? "" : "s");
                    return;
                }
                status.text = Store.WhyNotSaved;
            });
        }

        /// <summary>
        /// Saves the highlighted cells of the picked loadout as a new loadout. The highlight set is
        /// copied before the popup, and the items are read again from the stored loadout at confirm
        /// time, so an empty result then is reported instead of saved. The new loadout keeps the
        /// source's favourites setting.
        /// </summary>
        private static void SaveCellsAsNew()
        {
            Player player = Player.m_localPlayer;
            Loadout from = Selected;
            if (from == null || loadoutHighlights.Count == 0 || shape == null)
            {
                status.text = SaveRules.SaveCells(SaveStateNow(from)).Words;
                return;
            }
            if (!CanMakeNew(player))
            {
                return;
            }
            List<LoadoutItem> items = CellClipboard.FromLoadout(from, shape, loadoutHighlights);
            if (items.Count == 0)
            {
                status.text = "The highlighted cells are empty: nothing to save.";
                return;
            }
            var cells = new HashSet<Vector2i>(loadoutHighlights);
            Popup.Name(string.Format("Name the new loadout ({0} item{1} of {2})", items.Count, items.Count == 1 ? "" : "s", from.Name), "Loadout " + (Store.All.Count + 1), name =>
            {
                Loadout made = LoadoutEdit.Empty(Store.NewId(), name, player.GetPlayerID(), player.GetPlayerName());
                made.FavouritesGo = from.FavouritesGo;
                made.Items.AddRange(CellClipboard.FromLoadout(Store.Find(from.Id) ?? from, shape, cells));
                if (made.Items.Count == 0)
                {
                    status.text = "The highlighted cells are empty now: nothing saved.";
                    return;
                }
                if (Store.Save(made))
                {
                    UndoStaysGood();
                    selectedId = made.Id;
                    selectedCell = null;
                    status.text = string.Format("Saved {0}: {1} item{2} of {3}.", made.Name, made.Items.Count, made.Items.Count == 1 ? "" : "s", from.Name);
                    return;
                }
                status.text = Store.WhyNotSaved;
            });
        }

        /// <summary>
        /// Saves the inventory as a new loadout: only the picked cells when SaveRules says so, else
        /// everything carried. The picks are read before the popup and cleared after a successful
        /// save.
        /// </summary>
        private static void NewFromInventory()
        {
            Player player = Player.m_localPlayer;
            if (!CanMakeNew(player))
            {
                return;
            }
            List<Vector2i> picked = Picks.All();
            bool onlyPicked = SaveRules.Takes(Settings.SaveOnlyPicked.Value, picked.Count) == InventoryTake.Picked;
            Popup.Name("Name the new loadout", "Loadout " + (Store.All.Count + 1), name =>
            {
                Loadout made = Capture.Cells(player, name, onlyPicked ? picked : null);
                if (made.Items.Count == 0)
                {
                    status.text = onlyPicked ? "There's nothing in the highlighted cells to save." : "You carry nothing to save.";
                    return;
                }
                if (Store.Save(made))
                {
                    UndoStaysGood();
                    selectedId = made.Id;
                    selectedCell = null;
                    Picks.Clear();
                    status.text = string.Format("Saved {0}: {1} item{2}.", made.Name, made.Items.Count, made.Items.Count == 1 ? "" : "s");
                    return;
                }
                status.text = Store.WhyNotSaved;
            });
        }

        /// <summary>
        /// Replaces the picked loadout's items from the inventory after asking. The question is
        /// worded from what would be taken. On yes it captures the items, keeps the loadout's id,
        /// food slots and own settings, and pushes the loadout as it was so Undo can take the
        /// replace back.
        /// </summary>
        private static void ReplaceFromInventory()
        {
            Player player = Player.m_localPlayer;
            Loadout loadout = Selected;
            if (player == null || loadout == null)
            {
                status.text = SaveRules.Replace(SaveStateNow(loadout)).Words;
                return;
            }
            if (!Store.Writable)
            {
                status.text = Store.WhyNotWritable;
                return;
            }
            List<Vector2i> picked = Picks.All();
            InventoryTake takes = SaveRules.Takes(Settings.SaveOnlyPicked.Value, picked.Count);
            bool onlyPicked = takes == InventoryTake.Picked;
            int carried = onlyPicked ? 0 : Capture.Cells(player, string.Empty, null).Items.Count;
            Popup.Ask(SaveRules.ReplaceQuestion(loadout.Name, takes, picked.Count, carried, loadout.FoodSlots), "Replace", "Cancel", yes =>
            {
                if (!yes)
                {
                    return;
                }
                Loadout captured = Capture.Cells(player, loadout.Name, onlyPicked ? picked : null);
                if (captured.Items.Count == 0)
                {
                    status.text = "There's nothing there to save.";
                    return;
                }
                captured.Id = loadout.Id;
                Loadout current = Store.Find(loadout.Id) ?? loadout;
                captured = LoadoutEdit.KeepFoodSlots(current, captured, shape, out string why, out string kept, Settings.FoodStatAtLeast.Value);
                if (captured == null)
                {
                    status.text = why;
                    return;
                }
                captured = LoadoutEdit.KeepOwnSettings(current, captured);
                if (Store.Save(captured))
                {
                    KeepForUndo(current);
                    Picks.Clear();
                    status.text = string.Format("Replaced {0}'s items: {1} item{2}{3}. Undo takes it back while the window is open.", captured.Name, captured.Items.Count, captured.Items.Count == 1 ? "" : "s", kept != null ? "; " + kept : string.Empty);
                    return;
                }
                status.text = Store.WhyNotSaved;
            });
        }

        /// <summary>
        /// Renames through a clone. After a successful save the loadout's undo entries are dropped.
        /// </summary>
        private static void Rename()
        {
            Loadout loadout = Selected;
            if (loadout == null)
            {
                return;
            }
            Popup.Name("Rename the loadout", loadout.Name, name =>
            {
                Loadout renamed = loadout.Clone();
                renamed.Name = name;
                if (Store.Save(renamed))
                {
                    ForgetUndo(renamed.Id);
                    status.text = "Renamed to " + renamed.Name + ".";
                    return;
                }
                status.text = Store.WhyNotSaved;
            });
        }

        /// <summary>
        /// Asks, then deletes the loadout from the store only, drops its undo entries and clears
        /// the pick.
        /// </summary>
        private static void Delete()
        {
            Loadout loadout = Selected;
            if (loadout == null)
            {
                return;
            }
            Popup.Ask("Delete " + loadout.Name + "? Only the loadout goes: no item is touched.", "Delete", "Cancel", yes =>
            {
                if (!yes)
                {
                    return;
                }
                if (Store.Delete(loadout.Id))
                {
                    ForgetUndo(loadout.Id);
                    selectedId = null;
                    status.text = "Deleted " + loadout.Name + ".";
                    return;
                }
                status.text = Store.WhyNotWritable;
            });
        }

        /// <summary>
        /// Writes the picked loadout as a share code and puts it on the system clipboard, unless
        /// the code would be longer than ShareCode.MaxCode.
        /// </summary>
        private static void CopyCode()
        {
            Loadout loadout = Selected;
            if (loadout == null)
            {
                return;
            }
            string code = Codes.Write(loadout);
            if (code.Length > ShareCode.MaxCode)
            {
                status.text = string.Format("{0}'s code would be {1} characters, more than a code may be ({2}): ", loadout.Name, code.Length, ShareCode.MaxCode)
                    + "copy fewer of its items into a new loadout (Copy cells, Paste cells) and copy that one's code.";
                return;
            }
            GUIUtility.systemCopyBuffer = code;
            status.text = string.Format("Copied {0}'s code to the clipboard ({1} characters): paste it to a friend.", loadout.Name, code.Length);
        }

        /// <summary>
        /// Reads the clipboard as a loadout and saves it as a new one. The message counts the
        /// non-food items whose prefab the game doesn't know.
        /// </summary>
        private static void PasteCode()
        {
            if (!Store.Writable)
            {
                status.text = Store.WhyNotWritable;
                return;
            }
            if (Store.Full)
            {
                status.text = Store.FullWords;
                return;
            }
            Loadout pasted = Codes.Read(GUIUtility.systemCopyBuffer, out string why);
            if (pasted == null)
            {
                status.text = "Couldn't read the clipboard as a loadout: " + why + ".";
                return;
            }
            // Food slots are left out of this count, since they name no single prefab.
            int unknown = pasted.Items.Count(item => item.Food == null && Codes.Template(item.Prefab) == null);
            if (Store.Save(pasted))
            {
                UndoStaysGood();
                selectedId = pasted.Id;
                status.text = string.Format("Added {0} from the code: {1} item{2}", pasted.Name, pasted.Items.Count, pasted.Items.Count == 1 ? "" : "s")
                    + (unknown > 0 ? string.Format(", {0} not in your game.", unknown) : ".");
                return;
            }
            status.text = Store.WhyNotSaved;
        }

        /// <summary>
        /// Puts the picked loadout on, trying three routes in order: through a stand
        /// (StandJob.EquipFromWindow), then with gear lent by stands, then a plain Outfit.Begin.
        /// The first route that accepts ends the method. Each route's callback writes its result to
        /// the status line and forces a refresh.
        /// </summary>
        private static void Equip()
        {
            Loadout loadout = Selected;
            if (loadout == null || Outfit.Busy || StandJob.Busy)
            {
                return;
            }
            if (loadout.Items.Count == 0)
            {
                status.text = loadout.Name + " is empty: drag items into it from the panel beside the window first.";
                return;
            }
            if (StandJob.EquipFromWindow(loadout, Settings.AskMode.Value ? mode : StandJob.Mode(), said =>
            {
                if (status != null)
                {
                    status.text = said;
                }
                nextLook = 0f;
            }))
            {
                nextLook = 0f;
                return;
            }
            EquipRequest request = EquipFor(loadout);
            if (StandJob.EquipLending(request, said =>
            {
                if (status != null)
                {
                    status.text = said;
                }
                nextLook = 0f;
            }))
            {
                if (status != null && Outfit.Busy)
                {
                    status.text = "Putting " + loadout.Name + " on...";
                }
                nextLook = 0f;
                return;
            }
            if (Outfit.Begin(request, result =>
            {
                if (status != null)
                {
                    status.text = result.Line;
                }
                nextLook = 0f;
            }) && Outfit.Busy)
            {
                status.text = "Putting " + loadout.Name + " on...";
            }
            nextLook = 0f;
        }

        /// <summary>
        /// Sets the window's mode. modeChosen keeps this choice when the window reopens, until
        /// Settings.Mode changes, and the choice is written to the study log.
        /// </summary>
        private static void ChooseMode(EquipMode chosen)
        {
            mode = chosen;
            modeChosen = true;
            nextLook = 0f;
            StudyLog.Choice("equip mode", chosen.ToString());
        }

        /// <summary>
        /// One log line of key-value pairs describing the window's current choices.
        /// </summary>
        internal static string Choices()
        {
            return LogText.Pair("mode", (Settings.AskMode.Value ? mode : Settings.Mode.Value).ToString())
                + " " + LogText.Pair("mode_chosen_in_window", modeChosen)
                + " " + LogText.Pair("picked", Selected?.Name ?? string.Empty)
                + " " + LogText.Pair("beside", Shown.ToString())
                + " " + LogText.Pair("open", Open)
                + " " + LogText.Pair("true_counts", Settings.TrueCounts.Value);
        }

        /// <summary>
        /// Top edge of list button 10, "Move to stand…", in the two-column list grid; StandsFor
        /// aligns the stand menu to it.
        /// </summary>
        private static float MoveStandY
        {
            get { return ListTop + WidgetRules.Top(10, 2, ListButtonHeight, ListGap); }
        }

        /// <summary>
        /// Computes the layout for the current UI room. Each button group is as wide as its widest
        /// text needs; the list is at least 250 wide and holds two buttons; the right side is at
        /// least 590 and wide enough for every row of buttons there. Example: list buttons 130 wide
        /// with the 6 gap give max(250, Across(2, 130, 6)).
        /// </summary>
        private static void Lay()
        {
            builtRoom = Ui.Room;
            listButton = Controls.ClusterWidth(Ui.Room, ListLabels);
            ListWidth = Mathf.Max(250f, WidgetRules.Across(2, listButton, ListGap));
            RightX = 20f + ListWidth + 20f;
            panelButton = Controls.ClusterWidth(Ui.Room, PanelLabels);
            toolsButton = Controls.ClusterWidth(Ui.Room, ToolLabels);
            modeButton = Controls.ClusterWidth(Ui.Room, ModeNames);
            standButton = Controls.ClusterWidth(Ui.Room, StandLabels);
            endButton = Controls.ClusterWidth(Ui.Room, EndLabels, 16, 150f);
            InfoWidth = Mathf.Max(150f, Controls.ClusterWidth(Ui.Room, InfoLabels));
            RightWidth = Mathf.Max(
                590f,
                GridToInfo + InfoWidth,
                WidgetRules.Across(3, toolsButton, ToolsGap),
                WidgetRules.Across(3, modeButton, ModesGap),
                326f + WidgetRules.Across(2, panelButton, 6f),
                WidgetRules.Across(2, endButton, 10f) + 200f);
            InfoX = RightX + GridToInfo;
            Width = RightX + RightWidth + 20f;
            titleWidth = Mathf.Max(120f, Controls.Measure("Outfitter", GUIManager.Instance.AveriaSerifBold, 26) + 12f);
        }

        /// <summary>
        /// List button at a grid position in two columns under the list, run under Module.Guard
        /// with the given description.
        /// </summary>
        private static Button ListButton(Transform root, string text, int index, string doing, Action act)
        {
            float x = 20f + WidgetRules.Left(index, 2, listButton, ListGap);
            float y = ListTop + WidgetRules.Top(index, 2, ListButtonHeight, ListGap);
            return Ui.Button(root, text, x, y, listButton, ListButtonHeight, () => Module.Guard(doing, act));
        }

        /// <summary>
        /// Creates the whole window, hidden. Lay runs first because every position below uses its
        /// widths. rows and anywhere are emptied since their objects belonged to any earlier
        /// window. Besides the widgets, it wires the side panels, grid and drag handler to this
        /// class's methods.
        /// </summary>
        private static void Build()
        {
            Lay();
            window = GUIManager.Instance.CreateWoodpanel(Ui.CanvasRoot(), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, true);
            window.name = "Outfitter_Window";
            Transform root = window.transform;
            rows.Clear();
            anywhere.Clear();
            // Clicks on empty window space go to BackgroundClicked, without a hover light and not
            // set off by drags.
            Clicks backgroundClicks = window.AddComponent<Clicks>();
            backgroundClicks.Lights = false;
            backgroundClicks.IgnoreDrags = true;
            backgroundClicks.OnLeft = BackgroundClicked;
            Ui.Label(root, "Outfitter", 20f, 12f, titleWidth, ListButtonHeight, 26, TextAnchor.MiddleLeft, Ui.Orange, true);
            Ui.Label(root, "Loadouts", 20f, 56f, ListWidth, 26f, 18, TextAnchor.MiddleLeft, Ui.Orange, true);

            // The stand bar fills the space right of the title; its three buttons sit
            // right-aligned and the Personal switch just left of them.
            float barX = 20f + titleWidth + 12f;
            float barWidth = Width - 20f - barX;
            standBar = Ui.Box("Outfitter_StandBar", root, barX, 6f, barWidth, 46f, new Color(0f, 0f, 0f, 0.25f));
            float standButtonsX = barWidth - 8f - WidgetRules.Across(3, standButton, StandGap);
            renameStandButton = Ui.Button(standBar.transform, "Rename stand", standButtonsX, 7f, standButton, 32f, () => Module.Guard("renaming a stand", RenameStand));
            Ui.Help(renameStandButton, "Gives this stand a name of its own, shown where the game shows \"Armor stand\". Leave the box empty for the game's name again.");
            unassignButton = Ui.Button(standBar.transform, "Unassign", standButtonsX + standButton + StandGap, 7f, standButton, 32f, () => Module.Guard("unassigning a stand", () =>
            {
                StandEdits.Unassign(standFocus);
                nextLook = 0f;
            }));
            Ui.Help(unassignButton, "Makes this an ordinary stand again: its gear stays on it, and the loadout stays in your list.");
            assignButton = Ui.Button(standBar.transform, "Assign to stand", standButtonsX + 2f * (standButton + StandGap), 7f, standButton, 32f, () => Module.Guard("assigning a loadout to a stand", AssignHere));
            Ui.Help(assignButton, () => "Puts the loadout picked on the left on this stand: hang it back there with " + StandInput.Text(StandSettings.EquipKey.Value) + ".");
            personalSwitch = Controls.Switch(standBar.transform, "Personal", 0f, 7f, 32f, on => Module.Guard("a personal stand", () =>
            {
                StandEdits.TogglePersonal(standFocus);
                nextLook = 0f;
            }), 15, 22f);
            float switchX = standButtonsX - 12f - personalSwitch.Width;
            Ui.Place(personalSwitch.Root, switchX, 7f, personalSwitch.Width, 32f);
            Ui.Help(personalSwitch.Root.transform, () =>
            {
                IStand stand = standFocus;
                if (stand == null || !stand.Valid)
                {
                    return null;
                }
                string whyNot = StandPersonal.WhyNotToggle(stand);
                if (whyNot != null)
                {
                    return whyNot;
                }
                if (!StandPersonal.Mine(stand))
                {
                    return "Tick to make this your personal stand: other players' Outfitter keys and buttons (save, put on, hang back, rename, assign) leave it alone. The game's own E is the ward's to allow, as for any stand.";
                }
                return "Your personal stand: other players' Outfitter keys and buttons leave it alone. Untick to make it an ordinary stand again.";
            });
            standLabel = Ui.Label(standBar.transform, string.Empty, 8f, 0f, Mathf.Max(120f, switchX - 16f), 46f, 13, TextAnchor.MiddleLeft, null, false);
            standBar.SetActive(false);

            // Scroll list that MakeRow adds rows to.
            list = Ui.Scroll("Outfitter_List", root, 20f, 86f, ListWidth, 360f);
            newButton = ListButton(root, "New (empty)", 0, "making an empty loadout", NewEmpty);
            Ui.Help(newButton, "Makes an empty loadout, to fill by dragging items in from the panel beside the window.");
            duplicateButton = ListButton(root, "Duplicate", 1, "duplicating a loadout", Duplicate);
            Ui.Help(duplicateButton, SaveWords(SaveRules.Duplicate));
            newFromInventoryButton = ListButton(root, "New from inventory", 2, "saving a loadout", NewFromInventory);
            Ui.Help(newFromInventoryButton, SaveWords(SaveRules.NewFromInventory));
            replaceButton = ListButton(root, "Replace from inventory", 3, "replacing a loadout's items", ReplaceFromInventory);
            Ui.Help(replaceButton, SaveWords(SaveRules.Replace));
            saveCellsButton = ListButton(root, "Save cells as new", 4, "saving highlighted cells", SaveCellsAsNew);
            Ui.Help(saveCellsButton, SaveWords(SaveRules.SaveCells));
            undoButton = ListButton(root, "Undo", 5, "undoing an edit", Undo);
            Ui.Help(undoButton, "Takes back your last edit to a loadout, a Replace from inventory too (up to 30, while the window stays open). A rename or a delete can't be taken back.");
            renameButton = ListButton(root, "Rename", 6, "renaming a loadout", Rename);
            Ui.Help(renameButton, "Renames the loadout picked on the left.");
            deleteButton = ListButton(root, "Delete", 7, "deleting a loadout", Delete);
            Ui.Help(deleteButton, "Deletes the loadout picked on the left, after asking. Only the loadout goes: no item is touched.");
            copyButton = ListButton(root, "Copy code", 8, "copying a loadout's code", CopyCode);
            Ui.Help(copyButton, "Copies the loadout picked as a share code to the clipboard, to paste to a friend.");
            pasteButton = ListButton(root, "Paste as new", 9, "reading a loadout's code", PasteCode);
            Ui.Help(pasteButton, "Adds a new loadout from a share code on the clipboard: the loadout you have open stays as it is. A code is only a list: it never makes an item.");
            moveStandButton = ListButton(root, "Move to stand…", 10, "choosing a stand", MoveToStand);
            Ui.Help(moveStandButton, "Puts the loadout picked on an armor stand near you, moves it to another, or takes it off its stand: the stands within reach, in a list.");
            standSlotsButton = ListButton(root, "Stand slots", 11, "showing the stand slots", () => ToggleBeside(Beside.StandSlots));
            Ui.Help(standSlotsButton, () => StandPanel.Shown
                ? "Hides the stand's slots."
                : "Shows beside the window each place of a loadout stand and what of the loadout picked it shows there (each cell's Displayed, beside the grid), and what doesn't fit.");

            float panelX = RightX + RightWidth - WidgetRules.Across(2, panelButton, 6f);
            header = Ui.Label(root, string.Empty, RightX, 56f, panelX - RightX - 8f, 30f, 18, TextAnchor.MiddleLeft, Ui.Orange, true);
            header.resizeTextForBestFit = true;
            header.resizeTextMinSize = 12;
            header.resizeTextMaxSize = 18;
            inventoryButton = Ui.Button(root, "Show inventory", panelX, 54f, panelButton, 32f, () => Module.Guard("showing your inventory", () => ToggleBeside(Beside.MyInventory)));
            Ui.Help(inventoryButton, () => InventoryPanel.Shown
                ? "Hides your inventory beside the window."
                : "Shows your own inventory beside the window: drag a cell into the loadout (that very item goes in), or highlight cells to copy them or save them.");
            drawerButton = Ui.Button(root, "Show nearby items", panelX + panelButton + 6f, 54f, panelButton, 32f, () => Module.Guard("showing the nearby items", () => ToggleBeside(Beside.NearbyItems)));
            Ui.Help(drawerButton, () => Drawer.Shown
                ? "Hides the nearby items beside the window."
                : "Shows every item in the chests near you beside the window, to drag into the loadout and build it from what your base holds.");

            // Side panels are built at x = Width, just right of the window; SetBeside shifts the
            // window so both fit.
            Drawer.Build(root, Width, 0f);
            InventoryPanel.Build(root, Width, 0f, Height);
            FoodPanel.Build(root, Width, 0f, Height);
            StandPanel.Build(root, Width, 0f, Height);
            // Panel callbacks: hiding stand slots clears the side panel, and closing the food
            // panel returns to the panel shown before it.
            StandPanel.Hidden = () => SetBeside(Beside.None);
            FoodPanel.Changed = FoodRuleChanged;
            FoodPanel.Done = () => SetBeside(beforeFood);
            InventoryPanel.Clicked = InventoryCellClicked;
            InventoryPanel.Highlighting = InventoryHighlights;

            grid = new GridView(root, RightX, GridTop, true);
            grid.Clicked = CellClicked;
            // Right click removes the item in that cell; empty cells are ignored.
            grid.RightClicked = cell =>
            {
                if (LoadoutEdit.At(Selected, shape, cell.x, cell.y) != null)
                {
                    TakeOut(cell);
                }
            };
            grid.DragFrom = DragFrom;
            grid.Scrolled = Scrolled;
            // Hover redraws the info column at once instead of waiting for Refresh.
            grid.Hovered = cell =>
            {
                hovered = cell;
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    ShowInfo(player, Selected);
                }
            };
            // The drag handler is shared, so assigning here makes drops and clicks from any panel
            // reach this window.
            Drag.DroppedOnCell = DroppedOnCell;
            Drag.Clicked = DrawerClicked;

            info = Ui.Label(root, string.Empty, InfoX, GridTop, InfoWidth, 150f, 14, TextAnchor.UpperLeft, Ui.Plain, false);
            lessButton = Ui.Button(root, "−", InfoX, 256f, 36f, 30f, () => Module.Guard("changing a count", () => Step(-1)));
            Ui.Help(lessButton, () => string.Format("One fewer (with Shift: {0} fewer). The wheel over its cell does the same.", ShiftStepNow()));
            GameObject countObject = GUIManager.Instance.CreateInputField(root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, InputField.ContentType.IntegerNumber, "1", 14, InfoWidth - 80f, 30f);
            Ui.Place(countObject, InfoX + 40f, 256f, InfoWidth - 80f, 30f);
            countField = countObject.GetComponent<InputField>();
            // Four characters at most, so typed counts stay at 9999 or below.
            countField.characterLimit = 4;
            countField.lineType = InputField.LineType.SingleLine;
            countField.onEndEdit.AddListener(text => Module.Guard("typing a count", () => Typed(text)));
            moreButton = Ui.Button(root, "+", InfoX + InfoWidth - 36f, 256f, 36f, 30f, () => Module.Guard("changing a count", () => Step(1)));
            Ui.Help(moreButton, () => string.Format("One more (with Shift: {0} more), up to a stack (a food slot: up to 100). The wheel over its cell does the same.", ShiftStepNow()));
            wornSwitch = Controls.Switch(root, "Worn", InfoX, 292f, 30f, on => Module.Guard("wearing or carrying an item", () =>
            {
                ToggleWorn();
                nextLook = 0f;
            }), 15, 22f);
            Ui.Help(wornSwitch.Root.transform, () => selectedCell.HasValue && shape != null && LoadoutEdit.SlotWears(shape, selectedCell.Value.x, selectedCell.Value.y) != WornAs.None
                ? "An item in a gear slot is always worn."
                : "Worn (ticked): putting the loadout on puts it on you; unticked, it's carried in its cell. Wearing one piece takes \"worn\" off another in its place, by the game's own rules for hands. Whether a stand shows it is Displayed's.");
            shownSwitch = Controls.Switch(root, "Displayed", InfoX, 328f, 30f, on => Module.Guard("showing an item on a stand", () =>
            {
                ToggleShown();
                nextLook = 0f;
            }), 15, 22f);
            Ui.Help(shownSwitch.Root.transform, "Displayed (ticked): a loadout stand holding this loadout shows it, worn or not: a build hammer on the stand that never goes into your hands when you put it on. One item a place: Stand slots (under the list) shows which.");
            takeOutButton = Ui.Button(root, "Remove", InfoX, 364f, InfoWidth, 30f, () => Module.Guard("removing an item", () =>
            {
                if (selectedCell.HasValue)
                {
                    TakeOut(selectedCell.Value);
                }
            }));
            Text takeOutLabel = takeOutButton.GetComponentInChildren<Text>();
            if (takeOutLabel != null)
            {
                takeOutLabel.color = Ui.Bad;
            }
            Ui.Help(takeOutButton, "Removes the item from the loadout, never from your inventory or a chest (a right click on its cell does the same).");
            foodButton = Ui.Button(root, "Add a food slot", InfoX, 292f, InfoWidth, 30f, () => Module.Guard("a food slot", FoodClicked));
            Ui.Help(foodButton, () =>
            {
                string label = foodButton.GetComponentInChildren<Text>()?.text;
                if (label == "Edit food slot")
                {
                    return "Opens this food slot's rule beside the window: by its stats or from a list of foods, and which it prefers.";
                }
                if (label == "Make a food slot")
                {
                    return foodWhyNot ?? "Makes this food a food slot: instead of this one food, it takes one of the foods you tick (this one ticked to start).";
                }
                return "Adds a food slot in the first free cell: a cell that takes, at each equip, a food nearby that meets its rule (its stats, or a list you tick).";
            });
            anywhereTitle = Ui.Label(root, string.Empty, InfoX, 402f, InfoWidth, 20f, 14, TextAnchor.MiddleLeft, Ui.Quiet, false);
            // Six loose icons in two rows of three. Example: i = 4 goes to column 4 % 3 = 1, row 4
            // / 3 = 1.
            for (int i = 0; i < 6; i++)
            {
                anywhere.Add(Ui.Icon(root, InfoX + i % 3 * 46f, 426f + i / 3 * 46f, 42f));
            }

            copyCellsButton = Ui.Button(root, "Copy cells", RightX, ToolsY, toolsButton, 32f, () => Module.Guard("copying cells", CopyCells));
            Ui.Help(copyCellsButton, () =>
            {
                if (loadoutHighlights.Count + Picks.Count != 0)
                {
                    return "Copies the items in the highlighted cells (" + (loadoutHighlights.Count > 0 ? "the loadout's" : "your inventory's") + ") to Outfitter's own clipboard, to paste into a loadout.";
                }
                string key = HighlightKeyWords();
                if (key == null)
                {
                    return "Copies the highlighted cells' items: set a key in \"Highlight cells: hold this and click\" (F1, Outfitter) to highlight some.";
                }
                return "Copies the highlighted cells' items: highlight some first (hold " + key + " and click them).";
            });
            pasteCellsButton = Ui.Button(root, "Paste cells", RightX + toolsButton + ToolsGap, ToolsY, toolsButton, 32f, () => Module.Guard("pasting cells", PasteCells));
            Ui.Help(pasteCellsButton, () =>
            {
                if (CellClipboard.Count != 0)
                {
                    return string.Format("Puts the {0} item{1} copied from {2} into the loadout picked: each into the cell it came from when that's free, else the first free cell. All or nothing.", CellClipboard.Count, CellClipboard.Count == 1 ? "" : "s", CellClipboard.From);
                }
                return "Puts copied cells into the loadout picked: copy some first (Copy cells).";
            });
            clearHighlightsButton = Ui.Button(root, "Clear highlights", RightX + 2f * (toolsButton + ToolsGap), ToolsY, toolsButton, 32f, () => Module.Guard("clearing the highlights", ClearHighlights));
            Ui.Help(clearHighlightsButton, "Takes every highlight off, in the loadout and in your inventory, the cells you picked in the game's own inventory too (a plain click on a cell, or on the window's empty space, takes off only the ones the window shows).");

            modeHeading = Ui.Label(root, "Equip mode", RightX, ModeHeadingY, 200f, 20f, 14, TextAnchor.MiddleLeft, Ui.Orange, true);
            favouritesSwitch = Controls.Switch(root, "Favorites go too", 0f, 586f, 22f, on => Module.Guard("the favorites switch", () =>
            {
                ToggleFavourites();
                nextLook = 0f;
            }), 14, 20f);
            Ui.Place(favouritesSwitch.Root, RightX + RightWidth - favouritesSwitch.Width, 586f, favouritesSwitch.Width, 22f);
            Ui.Help(favouritesSwitch.Root.transform, () =>
            {
                Loadout loadout = Selected;
                bool go = FavouritesGo(loadout);
                bool fromSettings = loadout == null || !loadout.FavouritesGo.HasValue;
                string whose = fromSettings ? " (as \"Equip modes put away my favorites\" says, until you change it)" : " (this loadout's own)";
                if (!go)
                {
                    return "Unticked" + whose + ": your favorites follow Leave my favorites alone and My favorite gear in an equip (F1, Outfitter).";
                }
                return "Ticked" + whose + ": putting it on puts your favorites away like any other item, in every mode: Fully replace stores every favorite it doesn't hold, the swap modes your favorite gear.";
            });
            string[] modeHelp = new string[]
            {
                "Your inventory becomes the loadout: everything you carry and wear that it doesn't hold goes into the chests nearby (quest items, and your favorites by your settings, stay), and its items come from the chests into their cells.",
                "Only your gear changes: what you wear goes into the chests, and the loadout's gear comes on. Your food, materials and everything else stay as they are; the loadout's other items aren't fetched.",
                "Your gear changes as in Swap gear only, and the loadout's other items (food, arrows, materials) come from the chests too, topped up to its counts. Nothing else of yours goes away."
            };
            modeButtons = new Button[ModeNames.Length];
            // Each button passes EquipMode i, so ModeNames and modeHelp follow the order of the
            // enum values.
            for (int i = 0; i < ModeNames.Length; i++)
            {
                EquipMode chosen = (EquipMode)i;
                modeButtons[i] = Ui.Button(root, ModeNames[i], RightX + i * (modeButton + ModesGap), ModesY, modeButton, ListButtonHeight, () => Module.Guard("choosing the mode", () => ChooseMode(chosen)));
                Ui.Help(modeButtons[i], modeHelp[i]);
            }

            weight = Ui.Label(root, string.Empty, RightX, WeightY, RightWidth, 26f, 14, TextAnchor.MiddleLeft, null, false);
            weight.resizeTextForBestFit = true;
            weight.resizeTextMinSize = 10;
            weight.resizeTextMaxSize = 14;
            equipButton = Ui.Button(root, "Equip", RightX + RightWidth - 2f * endButton - 10f, EquipY, endButton, 38f, () => Module.Guard("putting a loadout on", Equip));
            Ui.Help(equipButton, () =>
            {
                IStand stand = equipStand;
                bool askMode = Settings.AskMode.Value;
                if (stand != null)
                {
                    return "Puts the loadout picked on as " + StandInput.Text(StandSettings.EquipKey.Value) + " at its stand does (" + StandCalled(stand, Selected) + "): the stand's gear comes to you, the rest from the chests around the stand, and what you wore goes home onto its own stands. "
                        + (askMode ? "In the mode chosen above." : string.Format("In the stands' Equip mode at a stand ({0}).", StandJob.Mode()));
                }
                return "Puts the loadout picked on, "
                    + (askMode ? "in the mode chosen above" : string.Format("in Outfitter's Equip mode ({0})", Settings.Mode.Value))
                    + ": its items from the chests nearby"
                    + (StandJob.Lending(false) ? " (and gear your stands nearby lend)" : string.Empty)
                    + ", what it replaces into them.";
            });
            Ui.Help(Ui.Button(root, "Close", RightX + RightWidth - endButton, EquipY, endButton, 38f, () => Module.Guard("closing", CloseSoon)), "Closes the window (L or Escape do too).");
            status = Ui.Label(root, string.Empty, 20f, StatusY, Width - 40f, 26f, 14, TextAnchor.MiddleLeft, Ui.Quiet, false);
            // Built hidden; Show activates it.
            window.SetActive(false);
        }

        /// <summary>
        /// Widgets of one list row, kept so ShowList can update the row without searching for them.
        /// </summary>
        private sealed class ListRow
        {
            internal Clicks Clicks;
            internal Image Background;
            internal Text Name;
            internal Text Stand;
            internal GameObject StandBox;
            internal Button Up;
            internal Button Down;
        }

        /// <summary>
        /// Which panel shows beside the window; only one at a time.
        /// </summary>
        private enum Beside
        {
            None,
            NearbyItems,
            MyInventory,
            FoodSlot,
            StandSlots
        }
    }
}
