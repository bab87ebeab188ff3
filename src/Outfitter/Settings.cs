/*
 * Declares the mod's configuration entries as static properties and fills them in Bind. Bind takes
 * a kit ModuleSettings and lets the shared kit classes bind their own entries first. It then adds
 * this mod's entries part by part, each part inside its own fold, and finally hands a second
 * binder, in a lower order band, to the stands. Every property stays null until Bind has run, so
 * Bind has to come before anything reads a setting. A few shared entries get handlers that raise
 * Version through Changed, so callers can cache what they derive and recompute when Version
 * differs. ChestRules turns the current chest settings into a fresh kit rules object on each call,
 * with OnVehicle as the skip test when carts and ships are left out.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Outfitter
{
    /// <summary>
    /// Outfitter's settings: the window and its keys, equipping, chests, which copy, places, saving and the log.
    /// </summary>
    internal static class Settings
    {
        // The parts inside the section
        internal const string WindowPart = "Window and keys";
        /// <summary>
        /// Each of these part names is passed to BeginFold and, as the first argument, to every Add
        /// inside that fold. ChestsPart is also handed to SectionOf, and the Which chests entry
        /// uses it as its key.
        /// </summary>
        internal const string EquipPart = "Equipping";
        internal const string ChestsPart = "Chests";
        internal const string CopyPart = "Which copy";
        internal const string PlacesPart = "Places";
        internal const string SavingPart = "Saving and codes";
        internal const string LogPart = "Log";

        // Order bands for the options list: this mod's own settings, then the stands'
        internal const int OwnTop = 990;
        /// <summary>
        /// The own band spans 990 down to 300, which is 691 order values for this mod's entries.
        /// </summary>
        internal const int OwnBottom = 300;
        /// <summary>
        /// The stands' band spans 299 down to 100, which is 200 values. Keeping StandsTop one below
        /// OwnBottom lets the two bands touch without overlapping, so every own entry sorts above
        /// every stand entry.
        /// </summary>
        internal const int StandsTop = 299;
        internal const int StandsBottom = 100;

        // Window and keys
        internal static ConfigEntry<bool> Enabled { get; private set; }
        /// <summary>
        /// Every property here has a private setter and no initializer, so each stays null until
        /// Bind assigns it. Reading .Value before Bind throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> WindowKey { get; private set; }
        /// <summary>
        /// KeyboardShortcut treats its first key as the main key and the rest as modifiers. The
        /// default built for this entry is therefore Left Shift with Left Alt as its modifier.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> PickKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> HighlightKey { get; private set; }
        /// <summary>
        /// Bound under the key ButtonRoomHere, using the widget kit's description and range. Bind
        /// watches WidgetSettings.ButtonRoom for Version, not this entry.
        /// </summary>
        internal static ConfigEntry<int> ButtonRoom { get; private set; }
        /// <summary>
        /// The default, Both, allows picking through the held key in the game's inventory and
        /// through highlighting in the window.
        /// </summary>
        internal static ConfigEntry<PickingCells> Picking { get; private set; }
        internal static ConfigEntry<WindowSize> Size { get; private set; }
        /// <summary>
        /// Drawer decides whether the nearby-items panel exists at all. DrawerOpening,
        /// DrawerCarried, StackDragged, GearDragged and DrawerClicks only shape that panel.
        /// </summary>
        internal static ConfigEntry<bool> Drawer { get; private set; }
        internal static ConfigEntry<DrawerOpens> DrawerOpening { get; private set; }
        internal static ConfigEntry<DraggedStack> StackDragged { get; private set; }
        internal static ConfigEntry<DraggedGear> GearDragged { get; private set; }
        internal static ConfigEntry<DrawerClick> DrawerClicks { get; private set; }
        internal static ConfigEntry<bool> DrawerCarried { get; private set; }
        /// <summary>
        /// The range given at binding keeps this between 1 and 100. The default step is 5.
        /// </summary>
        internal static ConfigEntry<int> ShiftStep { get; private set; }
        /// <summary>
        /// Like Drawer, this decides whether a side panel can show. DrawerOpening's
        /// AlwaysMyInventory value opens this panel rather than the drawer.
        /// </summary>
        internal static ConfigEntry<bool> InventoryPanel { get; private set; }
        internal static ConfigEntry<bool> HoverHelp { get; private set; }

        // Equipping
        internal static ConfigEntry<EquipMode> Mode { get; private set; }
        /// <summary>
        /// With this on, the window starts from Mode's value. With it off, Equip uses Mode
        /// directly.
        /// </summary>
        internal static ConfigEntry<bool> AskMode { get; private set; }
        internal static ConfigEntry<MissingItems> Missing { get; private set; }
        internal static ConfigEntry<MissingListLook> MissingList { get; private set; }
        /// <summary>
        /// This is bool, whereas NotWorn and UtilityNotWorn below are enums, each with its own
        /// default.
        /// </summary>
        internal static ConfigEntry<bool> KeepWornWhenMissing { get; private set; }
        internal static ConfigEntry<WornNotInLoadout> NotWorn { get; private set; }
        internal static ConfigEntry<WornUtilityNotInLoadout> UtilityNotWorn { get; private set; }
        /// <summary>
        /// The default is Swaps. This entry and FavouritesGo are bound in the Equipping fold, while
        /// LeaveFavourites is bound in Which copy.
        /// </summary>
        internal static ConfigEntry<FavouriteGear> GearFavourites { get; private set; }
        internal static ConfigEntry<bool> FavouritesGo { get; private set; }
        /// <summary>
        /// The range given at binding keeps this between 1 and 100. The default is 3.
        /// </summary>
        internal static ConfigEntry<int> FoodStatAtLeast { get; private set; }
        internal static ConfigEntry<bool> FoodInOrder { get; private set; }
        internal static ConfigEntry<EquipTime> Timing { get; private set; }
        internal static ConfigEntry<bool> Effects { get; private set; }
        /// <summary>
        /// The range given at binding keeps this between 0 and 30 seconds. The default is 10.
        /// </summary>
        internal static ConfigEntry<int> WaitSeconds { get; private set; }
        internal static ConfigEntry<bool> Confirm { get; private set; }
        internal static ConfigEntry<bool> WeightWarning { get; private set; }
        internal static ConfigEntry<ResultMessage> Result { get; private set; }

        // Chests
        internal static ConfigEntry<float> Range { get; private set; }
        /// <summary>
        /// This entry's config key is the part name Chests itself, not a separate key string.
        /// </summary>
        internal static ConfigEntry<WhichChests> Chests { get; private set; }
        /// <summary>
        /// The type comes from the shared chest kit. Its default, FollowChestsEveryMod, and the
        /// other kit enums below let each entry defer to the pack-wide chest setting.
        /// </summary>
        internal static ConfigEntry<DrareVex.Chests.LeaveOneHere> LeaveOneInChests { get; private set; }
        internal static ConfigEntry<bool> TrueCounts { get; private set; }
        internal static ConfigEntry<bool> TrueCountsSwitch { get; private set; }
        /// <summary>
        /// The kit enum is used with its FollowChestsEveryMod default. This entry applies only
        /// while TrueCounts is on.
        /// </summary>
        internal static ConfigEntry<DrareVex.Chests.LastOneAnswerHere> LastOneAnswer { get; private set; }
        internal static ConfigEntry<DrareVex.Chests.SwitchHere> SayGivenAnswer { get; private set; }
        /// <summary>
        /// Bound under the key ChestsBeyondReach, with its description taken from ChestSettings.
        /// </summary>
        internal static ConfigEntry<DrareVex.Chests.SwitchHere> FarChests { get; private set; }
        internal static ConfigEntry<DrareVex.Chests.SwitchHere> LogChestProblems { get; private set; }
        /// <summary>
        /// The default is SetUpChestsFirst. PutSetUpFirst, PutOverflow, PutOthers and PutAnyChest
        /// below govern the opposite direction, putting items away.
        /// </summary>
        internal static ConfigEntry<FetchFrom> Fetch { get; private set; }
        internal static ConfigEntry<bool> PutSetUpFirst { get; private set; }
        internal static ConfigEntry<bool> PutOverflow { get; private set; }
        internal static ConfigEntry<bool> PutOthers { get; private set; }
        internal static ConfigEntry<bool> PutAnyChest { get; private set; }
        internal static ConfigEntry<bool> KeepHeld { get; private set; }
        internal static ConfigEntry<bool> LeaveOthersMarked { get; private set; }
        /// <summary>
        /// When false, ChestRules passes OnVehicle as the Skip test. When true, Skip is null.
        /// </summary>
        internal static ConfigEntry<bool> CartsAndShips { get; private set; }

        // Which copy of it
        internal static ConfigEntry<GearQuality> Quality { get; private set; }
        /// <summary>
        /// Applies only to shields and capes, according to the description bound with it.
        /// </summary>
        internal static ConfigEntry<bool> MatchStyle { get; private set; }
        internal static ConfigEntry<bool> ExactItem { get; private set; }
        /// <summary>
        /// The default is LeastWorn.
        /// </summary>
        internal static ConfigEntry<PreferCopy> Prefer { get; private set; }
        internal static ConfigEntry<bool> AmmoIsGear { get; private set; }
        internal static ConfigEntry<bool> ToolsAreGear { get; private set; }
        internal static ConfigEntry<bool> TorchesAreGear { get; private set; }
        /// <summary>
        /// The default is PerItem, which counts the loadout's total of an item wherever it sits.
        /// PerSavedStack fills each saved cell separately.
        /// </summary>
        internal static ConfigEntry<TopUp> TopUps { get; private set; }
        internal static ConfigEntry<MoreThanCount> Extra { get; private set; }
        /// <summary>
        /// The default is on. This entry is bound in the Which copy fold, though it works together
        /// with the favourite settings in Equipping.
        /// </summary>
        internal static ConfigEntry<bool> LeaveFavourites { get; private set; }

        // Places
        internal static ConfigEntry<PlacesKept> Places { get; private set; }
        /// <summary>
        /// The default is MoveTheOtherItem.
        /// </summary>
        internal static ConfigEntry<CellTaken> Taken { get; private set; }
        internal static ConfigEntry<QuickSlotItemsWithout> QuickSlotsWithout { get; private set; }
        /// <summary>
        /// The default is off.
        /// </summary>
        internal static ConfigEntry<bool> QuickSlotsInFullyReplace { get; private set; }

        // Saving and codes
        internal static ConfigEntry<bool> SaveOnlyPicked { get; private set; }
        /// <summary>
        /// The default is WithTheCharacter.
        /// </summary>
        internal static ConfigEntry<KeptWhere> Kept { get; private set; }
        internal static ConfigEntry<bool> HiddenAsWorn { get; private set; }
        internal static ConfigEntry<bool> ShareCodes { get; private set; }
        internal static ConfigEntry<bool> CodesCarryPlaces { get; private set; }
        /// <summary>
        /// The range given at binding keeps this between 1 and 100. The default is 10.
        /// </summary>
        internal static ConfigEntry<int> FoodSlotCount { get; private set; }

        // Log
        internal static ConfigEntry<bool> StudyLog { get; private set; }

        /// <summary>
        /// Bind empties this list before binding, so a repeated Bind starts again from an empty
        /// list.
        /// </summary>
        internal static readonly List<ConfigEntryBase> All = new List<ConfigEntryBase>();

        /// <summary>
        /// Counts the changes of the settings that are watched (see Changed).
        /// </summary>
        internal static int Version { get; private set; }

        /// <summary> A watched setting changed. </summary>
        internal static void Changed()
        {
            // Version only ever grows in this class, and Bind does not reset it. A reader can keep
            // the number it last saw and treat any difference as a change.
            Version++;
        }

        /// <summary>
        /// Binds the settings into the module settings.
        /// </summary>
        internal static void Bind(DrareVex.Kit.ModuleSettings settings)
        {
            // Clearing before anything is bound keeps entries from an earlier Bind out of the
            // list.
            All.Clear();

            // Enabled is not created here; it is taken from the module settings. Watching it means
            // each switch on or off raises Version by one, so toggling twice from 0 leaves Version
            // at 2.
            Enabled = settings.Enabled;
            // Only four entries are watched in this method: Enabled, the widget kit's ButtonRoom,
            // and the two last-one settings. Other entries change without touching Version.
            Enabled.SettingChanged += (sender, args) => Changed();

            // Far chests, through the kit every mod of the pack shares
            DrareVex.Chests.ChestSettings.Bind(settings);

            // The window's own widgets, then its button's own settings
            DrareVex.Widgets.WidgetSettings.Bind(settings);
            // This subscription reads WidgetSettings.ButtonRoom, so it has to follow
            // WidgetSettings.Bind. Before that call the property may not yet hold the entry.
            DrareVex.Widgets.WidgetSettings.ButtonRoom.SettingChanged += (sender, args) => Changed();

            // The last-one switches on the pack's own key, before this mod's own grid
            DrareVex.Chests.LastOneSettings.BindLeaveOne(settings);
            // Both last-one entries are bound here before their SettingChanged events are
            // subscribed below, so the handlers attach to the entries these calls set.
            DrareVex.Chests.LastOneSettings.BindAnswer(settings);
            DrareVex.Chests.LastOneSettings.LeaveOne.SettingChanged += (sender, args) => Changed();
            // A change to either last-one setting raises Version, like a change to Enabled.
            DrareVex.Chests.LastOneSettings.Answer.SettingChanged += (sender, args) => Changed();

            // This binder gives this mod's entries order values between OwnTop and OwnBottom. The
            // stands get a separate binder at the end of Bind.
            var binder = new SettingsBinder(settings, OwnTop, OwnBottom);

            // Each part is wrapped in a BeginFold and EndFold pair, and every Add inside a pair
            // names that same part.
            binder.BeginFold(WindowPart);
            // The arguments are the part, the config key, the default, the shown name and the
            // description. The key string is what the config file uses, so it must stay as it is
            // for saved values to be found.
            WindowKey = binder.Add(WindowPart, "WindowKey", new KeyboardShortcut(KeyCode.L), "Window key", "Opens and closes Outfitter's window: your loadouts, the one you pick in its places, and Equip. Escape closes it too. Neither the game nor the pack's other mods use L.");
            PickKey = binder.Add(WindowPart, "PickKey", new KeyboardShortcut(KeyCode.LeftShift, KeyCode.LeftAlt), "Pick what you carry to save: hold this and click", "In the game's own inventory, hold these keys and left-click a cell of what you carry to pick it for saving (again to unpick it): New from inventory and Replace from inventory in Outfitter's window then take only the picked cells. Left Alt + Left Shift out of the box: the game's own click (a plain Shift + click splits a stack) doesn't happen while they're held, and neither does MyLittleUI's item link (Left Alt alone). None: no key; highlight your cells in the window instead.");
            // MovedDefault takes the entry itself as its argument, so it can only run after Add
            // has created PickKey.
            settings.MovedDefault(PickKey, new KeyboardShortcut(KeyCode.RightAlt), 2);
            // The default is Left Shift alone, with no modifier.
            HighlightKey = binder.Add(WindowPart, "HighlightKey", new KeyboardShortcut(KeyCode.LeftShift), "Highlight cells: hold this and click", "In Outfitter's window, hold this and left-click cells, of the loadout or of your inventory beside it, to highlight them (again to take a highlight off), then Copy cells, Save cells as new or New from inventory. A plain click on a cell, or on the window's empty space, takes off the highlights the window shows (your inventory's only while it shows beside the window); Clear highlights takes off every one. Left Shift out of the box (Shift with the wheel or − and + still steps a count). None: no highlighting in the window.");
            Picking = binder.Add(WindowPart, "Picking", PickingCells.Both, "Picking the cells to save", "Both: the key above in the game's own inventory, and the highlight key with a click on your inventory's cells in the window (Show inventory). HeldKeyAndClicks: only the key in the game's inventory. ChooseCellsInTheWindow: only the window. Highlighting a loadout's own cells works either way.");
            // The key is WindowSize, although the property is named Size.
            Size = binder.Add(WindowPart, "WindowSize", WindowSize.Medium, "Window size", "How big the window is drawn, over the game's own GUI scale, as Add to Cart's sizes. Small: as 0.2.0 drew it. Medium (the default): a quarter bigger. Large: half as big again. Every size is kept to what fits your screen (with the panel beside the window while one shows), smaller than the game's own scale too when even that wouldn't fit. The text stays sharp at every size. Changes at once.");
            Drawer = binder.Add(WindowPart, "Drawer", true, "Nearby items drawer", "On: \"Show nearby items\" on the window opens a panel beside it, like Add to Cart's Take tab: every item in the chests nearby (and what you carry, below), to drag into a loadout's cells and build it from what your base holds. Off: no button, no panel.");
            DrawerOpening = binder.Add(WindowPart, "DrawerOpens", DrawerOpens.AsILeftIt, "The panel beside the window opens with", "Which panel shows beside the window when it opens. AsILeftIt: the one that showed when you last closed it (or none). Always: the nearby items. AlwaysMyInventory: your inventory. Never: none.");
            DrawerCarried = binder.Add(WindowPart, "DrawerCarried", true, "The drawer lists what I carry", "On: what you carry shows in the drawer too, under a heading of its own, beside what the chests nearby hold.");
            StackDragged = binder.Add(WindowPart, "StackDragged", DraggedStack.OneFullStack, "A stackable dragged in comes as", "OneFullStack: as many as one stack of it holds (50 wood, 10 soups). One: one, for you to set (the scroll wheel over its cell, or the box beside the grid). WhatTheChestsHold: what the chests nearby and you hold of it, up to one stack.");
            GearDragged = binder.Add(WindowPart, "GearDragged", DraggedGear.WhenNothingElseIsWornThere, "Gear dragged in goes on", "WhenNothingElseIsWornThere: armor, a cape, a belt or a weapon dragged into a loadout is worn, unless the loadout already wears something there (the game's own rules for hands). Never: it's carried; mark it worn beside the grid. Into one of EquipmentAndQuickSlots' gear slots it's always worn.");
            // The range argument given here is what keeps ShiftStep between 1 and 100.
            ShiftStep = binder.Add(WindowPart, "ShiftStep", 5, "Shift step", "How many a count moves by with Shift held: the wheel over a loadout's cell, and the − and + beside the grid (without Shift: one). 5 out of the box, as the pack's other windows step; it was 10 before.", new AcceptableValueRange<int>(1, 100));
            // The key is DrawerClick, singular, although the property is DrawerClicks.
            DrawerClicks = binder.Add(WindowPart, "DrawerClick", DrawerClick.FirstFreeCell, "Left click on a drawer item", "FirstFreeCell: puts it in the loadout's first free cell (worn by the setting above). Nothing: only dragging puts it in.");
            InventoryPanel = binder.Add(WindowPart, "InventoryPanel", true, "My inventory panel", "On: \"Show inventory\" on the window shows your own inventory beside it, as the game has it (the hotbar, your rows, EquipmentAndQuickSlots' slots): drag a cell into the loadout (that very item goes in), or highlight cells to copy them into a loadout or save them as a new one. Off: no button, no panel.");
            HoverHelp = binder.Add(WindowPart, "HoverHelp", true, "Hover help", "On: pointing at one of the window's buttons for a moment shows a few words on what it does. Off: none.");
            // The description and range come from the widget kit rather than being written here.
            ButtonRoom = binder.Add(WindowPart, "ButtonRoomHere", 0, "Room beside a button's words", DrareVex.Widgets.WidgetSettings.OwnDescription, DrareVex.Widgets.WidgetSettings.OwnRange);
            // Closes the Window and keys fold before Equipping opens.
            binder.EndFold();

            binder.BeginFold(EquipPart);
            // The default is FullyReplace, and the window starts from this value whenever AskMode
            // is on.
            Mode = binder.Add(EquipPart, "Mode", EquipMode.FullyReplace, "Equip mode", "FullyReplace: everything you carry that the loadout doesn't hold goes into the chests nearby, and the loadout comes in its places. SwapGearOnly: only gear changes (what you wore goes away, the loadout's gear comes); the rest of your inventory and the loadout's other items are left as they are. SwapGearAndAddTheRest: the gear changes, and the loadout's other items come too (topped up to its counts), while your own food and materials stay. With \"Ask the mode\" on, the window starts at this one.");
            AskMode = binder.Add(EquipPart, "AskMode", true, "Ask the mode at every equip", "On: the window shows the three modes beside Equip, starting at the one above. Off: Equip uses the one above without asking.");
            Missing = binder.Add(EquipPart, "Missing", MissingItems.Ask, "Missing items", "When some of a loadout isn't in the chests nearby. Ask: a pop-up lists what's missing and offers \"Equip what's here\". EquipWhatsHere: without asking, and says what was missing. Cancel: nothing changes, and it says what's missing.");
            MissingList = binder.Add(EquipPart, "MissingList", MissingListLook.IconNameOnHover, "Missing items in the pop-up", "How the pop-up lists what's missing. IconNameOnHover: each item's icon with how many and why; point at the icon for its name. IconAndName: the icon, the name, how many and why. An item with no icon shows its name.");
            KeepWornWhenMissing = binder.Add(EquipPart, "KeepWornWhenMissing", true, "Keep wearing mine when a piece is missing", "On: when the loadout's helmet (or any piece of gear) can't be had, you keep wearing the one you have in that place, rather than being left without. Off: what you wore there goes away all the same.");
            NotWorn = binder.Add(EquipPart, "WornNotInLoadout", WornNotInLoadout.ComesOff, "What I wear that the loadout doesn't", "ComesOff: when you put a loadout on, whatever you wear that it doesn't wear comes off, arrows and bolts too (the game keeps them equipped with no bow in hand), so only the loadout's gear is on; what no chest takes stays in your inventory. ComesOffOnlyIntoAChest: it comes off only when a chest takes it or the loadout puts something in its place, so away from chests you keep wearing it. Belts and trinkets follow the setting below. Either way \"Keep wearing mine when a piece is missing\" keeps yours on where the loadout's own piece can't be had, and what never goes away stays as it is (favorites while they're left alone, and in the swap modes what isn't gear by the switches in Which copy).");
            UtilityNotWorn = binder.Add(EquipPart, "WornUtilityNotInLoadout", WornUtilityNotInLoadout.KeepWearing, "A belt or trinket the loadout doesn't name", "KeepWearing: a belt or trinket you wear that the loadout doesn't name comes off only when a chest takes it or the loadout puts one in its place, so away from chests you keep its bonus (a Megingjord's carry weight). ComesOff: it comes off like the rest, whether or not a chest takes it (the window's weight line counts the carry weight you'd lose).");
            // The key is FavouriteGear, and it is bound with the value Swaps as its default.
            GearFavourites = binder.Add(EquipPart, "FavouriteGear", FavouriteGear.Swaps, "My favorite gear in an equip", "Swaps: gear you marked as a favorite (StoreStash: Left Shift + right-click) comes off and goes away like any other gear when a loadout replaces it (armor, weapons, and by their switches in Which copy arrows, tools and torches), at the window and at a stand. StaysWithMe: favorite gear is one of your favorites like any other: with \"Leave my favorites alone\" (Which copy) on, it never goes away (0.3.0's way), so a loadout's own piece can go on only beside it. The rest of your favorites (food, materials) always follow that setting. Only for a loadout whose \"Favorites go too\" (beside the modes in the window) is off.");
            // The default is true. Each loadout's own switch starts from this value, according to
            // the description.
            FavouritesGo = binder.Add(EquipPart, "FavouritesGo", true, "Equip modes put away my favorites", "On: putting a loadout on puts your favorites (StoreStash: Left Shift + right-click) away like any other item, in all three modes: Fully replace stores every favorite the loadout doesn't hold, the swap modes your favorite gear. This is where each loadout's own \"Favorites go too\" switch (beside the modes in the window) starts; a loadout you've switched keeps its own. Off: favorites follow \"Leave my favorites alone\" (Which copy) and \"My favorite gear in an equip\" above, as in 0.4.");
            // The range argument keeps the threshold between 1 and 100.
            FoodStatAtLeast = binder.Add(EquipPart, "FoodStatAtLeast", 3, "Food slots by stat: at least", "A food slot set to \"Its stat\" first (its rule, beside the window) takes the food it prefers as long as at least this many are nearby (or its whole count, if that's fewer), even when another food would fill its count: 3 Honey glazed chickens before 10 Cooked deer meats for a slot of 10 wanting the most Health. With fewer than this, a food that fills the count comes first. A slot set to \"Amount\" first always fills its count first.", new AcceptableValueRange<int>(1, 100));
            FoodInOrder = binder.Add(EquipPart, "FoodSlotsInOrder", true, "Food slots of one stat: lowest to highest", "On (the default): among a loadout's food slots that prefer the same stat (Health, Stamina, Eitr, or all three), the foods chosen go into those slots' cells from the lowest of that stat in the leftmost cell to the highest in the rightmost (rows top to bottom when they span rows; the hotbar first). Each stat orders only its own cells, each cell keeps its own count, and a slot ticked for one food keeps it. Off: each slot keeps the food it chose.");
            // The key is EquipTime, and the default is Instant.
            Timing = binder.Add(EquipPart, "EquipTime", EquipTime.Instant, "Equip time", "Instant: every piece is on at once (the game's own way takes about 12.5 s for a full set of armor). TheGamesOwn: each piece goes on through the game's own queue, with its animation, one after another (a jump, a dodge or a run clears the queue, as it does in the game); taking off stays instant.");
            Effects = binder.Add(EquipPart, "Effects", true, "Equip sound and effect", "The game's sound and flash for putting gear on. Off quietens them, though some items still play their own sound, as they do in the game.");
            // The range is 0 to 30, so 0 is a valid value.
            WaitSeconds = binder.Add(EquipPart, "WaitSeconds", 10, "Wait while I fight, up to (seconds)", "The game won't put gear on while you attack, dodge, swim, eat, or it's still changing your gear. Equip waits until you can, up to this long, then gives up and says so.", new AcceptableValueRange<int>(0, 30));
            Confirm = binder.Add(EquipPart, "Confirm", false, "Confirm before equipping", "On: Equip asks once more, saying what will go away and what will come, before anything moves.");
            WeightWarning = binder.Add(EquipPart, "WeightWarning", true, "Weight warning", "The window shows what you'll carry after the equip, in red when it's over your carry weight.");
            // The default is OneLine.
            Result = binder.Add(EquipPart, "Result", ResultMessage.OneLine, "Result message", "OneLine: one line at the top left (what came, what went away, what's missing). Detailed: a line for each part, and the same in the log.");
            binder.EndFold();

            binder.BeginFold(ChestsPart);
            // The range is 0 to 250 and the default is 0f. The description reserves 0 for using
            // the shared range, and ChestRules reads this entry through ChestSettings.RangeOf.
            Range = binder.Add(ChestsPart, "Range", 0f, "Chest range (meters)", "How far from you a chest may be for Outfitter to take from it and put into it. 0 (out of the box): the range in \"Chests (every mod)\". Another number: this mod's own range, in meters (at least 5), unless \"Use this range in every mod\" is on there.", new AcceptableValueRange<float>(0f, 250f));
            // Like PickKey's MovedDefault call, this needs the entry object, so it must follow the
            // Add above.
            settings.MovedDefault(Range, 150f, 1);
            // Hands the bound Range entry to the chest kit along with the label it shows for this
            // mod's entry. It therefore has to come after Range exists.
            DrareVex.Chests.ChestSettings.Reaches("Outfitter, Chests", "Chest range (meters)", Range);
            Chests = binder.Add(ChestsPart, ChestsPart, WhichChests.AnyChestICanOpen, "Which chests", "AnyChestICanOpen: every chest you could open by hand (a friend's public chest too, never a private one or one behind a ward that isn't yours). OnlyChestsIBuilt: only chests you built. Chests the world made, gravestones and Reserve Stock's reserved chests are never used.");
            // RenameOldValue works on the config file directly, by section and key, rather than on
            // an entry. That is why it is called before LeaveOneInChests is bound.
            DrareVex.Chests.LastOneSettings.RenameOldValue(settings.Enabled.ConfigFile, settings.SectionOf(ChestsPart), "LeaveOneInChests", "FollowAzuCraftyBoxes", "FollowChestsEveryMod");
            // The default comes from the kit enum, and ChestRules later turns this entry into a
            // bool through LastOneSettings.LeavesOne.
            LeaveOneInChests = binder.Add(ChestsPart, "LeaveOneInChests", DrareVex.Chests.LeaveOneHere.FollowChestsEveryMod, "Leave one of each item in chests", "When taking a stackable item, leave one in each chest, so quick stack still knows where it belongs (never a lone piece of gear). FollowChestsEveryMod (the default): as \"Leave one of each item in chests\" in \"Chests (every mod)\" says (on out of the box). Always. Never.");
            TrueCounts = binder.Add(ChestsPart, "TrueCounts", false, "True counts", "Off (the default): every count leaves out the one \"Leave one of each item in chests\" keeps back in each chest (the nearby items, the window's red marks, what's missing). On: every count is the whole count, the last ones included, as Add to Cart's True counts; putting a loadout on that would take a chest's last one of something asks first: take it anyway (emptying as few chests as can be), take all but one, or cancel (or answers for you, as \"Answer before taking a chest's last one\" below says). The switch \"True counts\" at the top of the nearby items changes this too. With leave one off, every count is whole already.");
            LastOneAnswer = binder.Add(ChestsPart, "LastOneAnswer", DrareVex.Chests.LastOneAnswerHere.FollowChestsEveryMod, "Answer before taking a chest's last one", "What putting a loadout on does, with \"True counts\" on, when it would take the last one \"Leave one of each item in chests\" keeps in a chest. FollowChestsEveryMod (the default): as \"Answer before taking a chest's last one\" in \"Chests (every mod)\" says (Ask out of the box). Ask: the question (take it anyway, take all but one, or cancel). TakeItAnyway: no question; the last ones are taken, from as few chests as can be. TakeAllButOne: no question; one stays in every chest, and what that leaves short follows \"Missing items\" (Equipping).");
            // The description is taken from the chest kit's LastOneSettings.
            SayGivenAnswer = binder.Add(ChestsPart, "SayGivenAnswer", DrareVex.Chests.SwitchHere.FollowChestsEveryMod, "Say when the answer is given for you", DrareVex.Chests.LastOneSettings.OwnSayDescription);
            // The default is true.
            TrueCountsSwitch = binder.Add(ChestsPart, "TrueCountsSwitch", true, "True counts switch on the nearby items", "On (the default): the nearby items beside the window show the switch \"True counts\" at their top. Off: it's hidden, and the setting \"True counts\" above decides alone.");
            // The key is FetchFrom, and the default is SetUpChestsFirst.
            Fetch = binder.Add(ChestsPart, "FetchFrom", FetchFrom.SetUpChestsFirst, "Take the loadout's items from", "SetUpChestsFirst: chests set up for an item (StoreStash's chest setups) before any other. SetUpChestsOnly: only those. AnyChest: every chest alike, nearest first.");
            PutSetUpFirst = binder.Add(ChestsPart, "PutSetUpFirst", true, "What goes away goes to its set-up chest first", "What you take off and put away goes first to the chests set up for it (an armor chest, a weapons chest…), as StoreStash's quick stack sends it. Off: chest setups are ignored when putting away.");
            PutOverflow = binder.Add(ChestsPart, "PutOverflow", true, "… what a set-up chest can't fit goes on to other chests", "On: when the chests set up for an item are full (or someone has them open), it goes to other chests. Off: it stays with you.");
            PutOthers = binder.Add(ChestsPart, "PutOthers", true, "What no set-up chest takes goes to chests without a setup", "On: an item no chest is set up for goes to chests without a setup. Off: only set-up chests are used.");
            // The default is true.
            PutAnyChest = binder.Add(ChestsPart, "PutAnyChest", true, "Put away into any chest with room", "On: when no chest is set up for an item and none already holds it, it goes into the nearest chest with room. Off: only into chests set up for it or already holding it; the rest stays with you. Never on the ground.");
            // The default is false.
            KeepHeld = binder.Add(ChestsPart, "KeepHeld", false, "A set-up chest also takes what it already holds", "On: a set-up chest also takes items its setup doesn't name, if it already holds some. Off: a set-up chest takes only what its setup names (as StoreStash's quick stack does out of the box).");
            LeaveOthersMarked = binder.Add(ChestsPart, "LeaveOthersMarked", false, "Leave chests others marked alone", "On: nothing is put into a chest another player marked as theirs with StoreStash (Left Alt + H). Taking from it isn't affected.");
            CartsAndShips = binder.Add(ChestsPart, "CartsAndShips", false, "Use the chests on carts and ships", "On: a cart's or ship's chest counts like any other (claiming it takes the cart or ship over for a moment). Off: they're left alone. A ship someone else is aboard is always left alone.");
            // Both this entry and the next use descriptions supplied by ChestSettings.
            FarChests = binder.Add(ChestsPart, "ChestsBeyondReach", DrareVex.Chests.SwitchHere.FollowChestsEveryMod, "Chests beyond the server's reach", DrareVex.Chests.ChestSettings.OwnBeyondReachDescription);
            LogChestProblems = binder.Add(ChestsPart, "LogChestProblems", DrareVex.Chests.SwitchHere.FollowChestsEveryMod, "Write chest problems to the log", DrareVex.Chests.ChestSettings.OwnLogProblemsDescription);
            // Closes the Chests fold.
            binder.EndFold();

            binder.BeginFold(CopyPart);
            // The key is GearQuality, and the default is SavedOrBetter.
            Quality = binder.Add(CopyPart, "GearQuality", GearQuality.SavedOrBetter, "Gear quality", "SavedOrBetter: a piece of gear of the saved quality or better counts, the best one coming first. Exact: only the saved quality. Any: any quality, the best first.");
            MatchStyle = binder.Add(CopyPart, "MatchStyle", false, "Match the style", "On: shields and capes count only in the style that was saved.");
            // The default is false.
            ExactItem = binder.Add(CopyPart, "ExactItem", false, "This exact item", "On: gear counts only when it's the one you saved: the same maker, quality and style, and other mods' data on it (a magic item's enchantments, a gem's sockets). A friend's code knows no maker or data, so those count only for your own loadouts. Off: any copy.");
            Prefer = binder.Add(CopyPart, "PreferCopy", PreferCopy.LeastWorn, "Prefer the copy that's", "Among copies of the same quality: LeastWorn (the most durable) or MostWorn (use the worn ones up first).");
            // These three switches default to true and are bound one after another in the Which
            // copy fold.
            AmmoIsGear = binder.Add(CopyPart, "AmmoIsGear", true, "Arrows and bolts count as gear", "In the swap-gear modes, gear is armor and weapons, and these when on.");
            ToolsAreGear = binder.Add(CopyPart, "ToolsAreGear", true, "Tools count as gear", "The hammer, hoe, cultivator and pickaxes, in the swap-gear modes.");
            TorchesAreGear = binder.Add(CopyPart, "TorchesAreGear", true, "Torches count as gear", "Torches and lanterns held in a hand, in the swap-gear modes.");
            // The key is TopUp, singular, although the property is TopUps.
            TopUps = binder.Add(CopyPart, "TopUp", TopUp.PerItem, "Topping up counts", "PerItem: a loadout with 10 carrot soups tops up to 10 in all, wherever they are. PerSavedStack: each saved stack is filled in its own cell.");
            // The key is MoreThanCount, and the default is PutAwayInFullyReplace.
            Extra = binder.Add(CopyPart, "MoreThanCount", MoreThanCount.PutAwayInFullyReplace, "More than the loadout's count", "When you carry more of an item than the loadout holds, wherever it sits (a quick slot too). PutAwayInFullyReplace: the extra goes away in Fully replace and stays in the other modes. Keep. PutAway.");
            LeaveFavourites = binder.Add(CopyPart, "LeaveFavourites", true, "Leave my favorites alone", "On: items you marked as favorites (StoreStash: Left Shift + right-click) never go away, in any mode; your favorite gear follows \"My favorite gear in an equip\" (Equipping), which swaps it out of the box. Off: every favorite goes away like any other item. Only for a loadout whose \"Favorites go too\" (beside the modes in the window; out of the box by \"Equip modes put away my favorites\", Equipping) is off.");
            // Closes the Which copy fold.
            binder.EndFold();

            binder.BeginFold(PlacesPart);
            // The key is PlacesKept, and the default is AsSaved.
            Places = binder.Add(PlacesPart, "PlacesKept", PlacesKept.AsSaved, "Places kept", "AsSaved: each item goes back to the cell it was saved in (rows counted from the bottom, so a bigger inventory keeps them in place; the hotbar stays the hotbar). Anywhere: items stay wherever they land.");
            Taken = binder.Add(PlacesPart, "CellTaken", CellTaken.MoveTheOtherItem, "A saved cell is taken", "MoveTheOtherItem: whatever is in an item's saved cell moves to a free cell. UseTheNextFreeCell: the item goes to the next free cell instead.");
            // The default is FirstFreeMainCell.
            QuickSlotsWithout = binder.Add(PlacesPart, "QuickSlotsWithout", QuickSlotItemsWithout.FirstFreeMainCell, "Quick-slot items without EquipmentAndQuickSlots", "Where an item saved in one of EquipmentAndQuickSlots' quick slots goes while that mod isn't running. FirstFreeMainCell. HotbarIfFree: a free hotbar cell first.");
            // The default is false.
            QuickSlotsInFullyReplace = binder.Add(PlacesPart, "QuickSlotsInFullyReplace", false, "Fully replace empties quick slots the loadout leaves empty", "For EquipmentAndQuickSlots' quick slots the loadout saves nothing in. On: Fully replace puts away what sits there, like anything else the loadout doesn't hold. Off: what sits there stays, if the loadout doesn't hold it. Either way, a quick slot the loadout saves an item or a food slot in is the loadout's, and what else sits there goes away; and more than the loadout's count of its own items, wherever it sits, follows \"More than the loadout's count\".");
            binder.EndFold();

            binder.BeginFold(SavingPart);
            // The default is true.
            SaveOnlyPicked = binder.Add(SavingPart, "SaveOnlyPicked", true, "Save only the picked cells", "On: New from inventory and Replace from inventory take only the cells of your inventory you picked or highlighted, and everything you carry and wear while none is. Off: they always take everything you carry and wear.");
            // The key is KeptWhere, and the default is WithTheCharacter.
            Kept = binder.Add(SavingPart, "KeptWhere", KeptWhere.WithTheCharacter, "Where loadouts are kept", "WithTheCharacter: in the character's own file, so they go with it to every world and server. OnThisPC: in a file on this PC (BepInEx\\config\\obtetia.outfitter.loadouts.txt), the same for all your characters.");
            // The default is true.
            HiddenAsWorn = binder.Add(SavingPart, "HiddenAsWorn", true, "Weapons put away count as worn", "On: weapons you had put away (R) when saving are saved as held, so the loadout puts them in your hands.");
            // The default is true.
            ShareCodes = binder.Add(SavingPart, "ShareCodes", true, "Share codes", "Copy a loadout as a code to paste to a friend (it goes to the clipboard), and paste a friend's code as a new loadout. A code is only a list: it never makes an item.");
            // The default is true.
            CodesCarryPlaces = binder.Add(SavingPart, "CodesCarryPlaces", true, "Codes carry each item's place", "On: a code says where each item sits. Off: only what and how many.");
            // The range keeps the first count between 1 and 100.
            FoodSlotCount = binder.Add(SavingPart, "FoodSlotCount", 10, "Food slots: count at first", "How many of its food a new food slot brings (the window's \"Make a food slot\" on an empty cell; a food made into a slot keeps its own count). Change a slot's count beside the grid. At most one stack of the food comes, whatever the count.", new AcceptableValueRange<int>(1, 100));
            binder.EndFold();

            binder.BeginFold(LogPart);
            // The default is false.
            StudyLog = binder.Add(LogPart, "StudyLog", false, "Write a log to study", "Off (the default): nothing is written. On: Outfitter writes a log of its own in plain lines, for you (or anyone you send it to) to read: one folder for each world you join, BepInEx\\Outfitter\\<date>_<time>_<world>, holding log.txt. It has every loadout and stand as saved and every setting of Outfitter's and the shared chest settings, again whenever one changes, and the window's choices; and for each equip, hang-back, stand move or swap, what it planned (what to take or put away, from which chest or stand, and why anything was left), your inventory, what you wore and the stands before and after, and each step that didn't go as planned. Never a server's address or password, nor other players' names; it does hold where your stands and chests are in the world, so send it only where you'd show your base. Each folder stays until you delete it (Outfitter never deletes your logs). Nothing is written while Outfitter is switched off.");
            // This closes the last of this mod's folds, so the stands start outside every fold and
            // with their own binder.
            binder.EndFold();

            // The stands' settings, in their own band below this mod's own
            Outfitter.Stands.Stands.Bind(new SettingsBinder(settings, StandsTop, StandsBottom));
        }

        /// <summary>Your chest settings as the kit's rules.</summary>
        internal static DrareVex.Chests.ChestRules ChestRules()
        {
            // Builds a new object from the current values on each call. For example, with Chests
            // set to OnlyChestsIBuilt, OnlyBuiltByMe is true, and any other value of Chests gives
            // false. Skip is null when CartsAndShips is on and OnVehicle when it is off. The cast
            // is needed because a conditional between null and a method group has no type of its
            // own to convert to. A null chest makes OnVehicle return false. Unity's
            // GetComponentInParent looks at the chest's own object and then its parents, so a
            // Vagon or Ship anywhere above it counts.
            return new DrareVex.Chests.ChestRules()
            {
                Range = DrareVex.Chests.ChestSettings.RangeOf(Range),
                OnlyBuiltByMe = Chests.Value == WhichChests.OnlyChestsIBuilt,

                // What "Leave one of each item in chests" comes to
                LeaveOne = DrareVex.Chests.LastOneSettings.LeavesOne(LeaveOneInChests),

                Skip = CartsAndShips.Value ? null : (System.Func<Container, bool>)OnVehicle
            };
        }

        /// <summary>Whether a chest sits on a cart or a ship.</summary>
        internal static bool OnVehicle(Container chest)
        {
            // A cart (Vagon) or a ship (Ship) above the chest
            return chest != null
                && (chest.GetComponentInParent<Vagon>() != null
                    || chest.GetComponentInParent<Ship>() != null);
        }
    }
}
