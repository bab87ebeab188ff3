/*
 * Declares the module's settings and creates each of them through a ModuleSettings object, then
 * reads keyboard shortcuts for them. Bind creates every entry in one pass and has to run before
 * any property is read, because each property stays null until Bind assigns it. Each group starts
 * with a title row from Folds.TitleRow, then binds its entries, then hands the title row, the
 * shared section text and the entries to Folds.Add. Pressed is true only when the shortcut has a
 * main key, ZInput reports that key down, and every listed modifier is held; it does not check
 * other held modifiers, and a shortcut left at Empty never fires.
 */
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace PortionControl
{
    /// <summary>The module's settings, and reading their keyboard shortcuts.</summary>
    internal static class Settings
    {
        /// <summary>
        /// Bind does not create this entry; it copies the enabled switch that the settings object
        /// already owns.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }

        // General
        internal static ConfigEntry<SplitLayout> Layout { get; private set; }
        /// <summary>
        /// Stored as raw comma-separated text. Nothing here parses it or enforces the limit of 12
        /// given in its description, and Percentages (limit 8) is handled the same way.
        /// </summary>
        internal static ConfigEntry<string> FixedAmounts { get; private set; }
        internal static ConfigEntry<WhenUnusable> TooBig { get; private set; }
        internal static ConfigEntry<string> Percentages { get; private set; }
        /// <summary>
        /// Chooses how a percentage share becomes a whole number; the description's worked cases
        /// are the reference for Down and Up.
        /// </summary>
        internal static ConfigEntry<PercentRounding> Rounding { get; private set; }
        internal static ConfigEntry<bool> PercentShowsAmount { get; private set; }
        internal static ConfigEntry<bool> AllButOne { get; private set; }
        internal static ConfigEntry<bool> SliderButtons { get; private set; }
        internal static ConfigEntry<bool> AmountBox { get; private set; }
        internal static ConfigEntry<bool> TypeAtOnce { get; private set; }

        // Split window: Max weight
        internal static ConfigEntry<bool> MaxWeight { get; private set; }
        /// <summary>
        /// Chooses whether the Max weight button shows its computed amount in its label.
        /// </summary>
        internal static ConfigEntry<bool> MaxWeightShowsAmount { get; private set; }
        internal static ConfigEntry<MaxWeightTarget> MaxWeightGoes { get; private set; }
        /// <summary>
        /// Chooses how the Max weight button behaves on a stack already in the player's inventory:
        /// greyed out, hidden, or turned into a "just enough" button.
        /// </summary>
        internal static ConfigEntry<OwnStack> ForMyOwnStack { get; private set; }
        /// <summary>
        /// The same WhenUnusable enum as TooBig, reused for the Max weight button when the amount
        /// comes to none.
        /// </summary>
        internal static ConfigEntry<WhenUnusable> WhenNone { get; private set; }
        /// <summary>
        /// The value is clamped to 0 to 50 by its acceptable range. The weight code also treats any
        /// negative value as 0 and subtracts the rest from the carry limit, so a limit of 300 with
        /// 10 left free gives a target of 290.
        /// </summary>
        internal static ConfigEntry<float> LeaveFree { get; private set; }

        // Split window: right-click an amount
        internal static ConfigEntry<bool> RightClickSplits { get; private set; }
        /// <summary>
        /// Only matters while RightClickSplits is on; it decides whether an uneven remainder stays
        /// put or comes along as its own stack.
        /// </summary>
        internal static ConfigEntry<Leftover> RightClickLeftover { get; private set; }

        // Chest window
        internal static ConfigEntry<bool> ChestAllButOne { get; private set; }
        /// <summary>
        /// One setting shared by the -1 button and both Max weight clicks, so changing it affects
        /// all three.
        /// </summary>
        internal static ConfigEntry<LeaveOneOf> ChestLeaveOneOf { get; private set; }
        internal static ConfigEntry<bool> ChestMaxWeight { get; private set; }
        /// <summary>
        /// The left and right clicks use the same MaxWeightClick enum with opposite defaults, so
        /// each click does a different thing without any setup.
        /// </summary>
        internal static ConfigEntry<MaxWeightClick> ChestMaxWeightLeftClick { get; private set; }
        internal static ConfigEntry<MaxWeightClick> ChestMaxWeightRightClick { get; private set; }
        /// <summary>
        /// Clamped to -40 to 120 window units; values below 0 move the button down.
        /// </summary>
        internal static ConfigEntry<float> ChestMaxWeightRaise { get; private set; }

        // Amounts by item, category and stack size
        internal static ConfigEntry<bool> AmountsByKind { get; private set; }
        /// <summary>
        /// The three per-kind lists are stored as plain strings with custom drawers, and they are
        /// empty by default.
        /// </summary>
        internal static ConfigEntry<string> ByItem { get; private set; }
        internal static ConfigEntry<string> ByCategory { get; private set; }
        internal static ConfigEntry<string> ByStackSize { get; private set; }

        // Keys and other mods
        internal static ConfigEntry<KeyboardShortcut> AllButOneKey { get; private set; }
        /// <summary>
        /// Defaults to KeyboardShortcut.Empty, whose main key is None. Pressed returns false for it
        /// before reading any input.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> MaxWeightKey { get; private set; }
        /// <summary>
        /// Defaults to keeping the one-click buttons hidden while that other mod is present.
        /// </summary>
        internal static ConfigEntry<WithCurrencyPocket> CurrencyPocket { get; private set; }

        /// <summary>
        /// Order values drop by one within a group, and each group starts at the next band of ten
        /// down: 99, 79, 69, 59, 49, 39. A group's title row always takes the number one above its
        /// first entry, so a new setting needs a free number inside its group's band.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            // Assigned first so it is available even if a later bind fails.
            Enabled = settings.Enabled;

            // Every entry is bound under this one section name. The group comments and title rows
            // only split the entries into folds, not into separate sections.
            const string general = "General";
            // Fetched once and passed to every Folds.Add call below.
            string about = settings.SectionOf(general);

            // The title row is created before its group's entries and kept until they exist,
            // because Folds.Add needs both the row and the finished entries.
            ConfigEntry<bool> splitWindowFold = Folds.TitleRow(settings, "FoldSplitWindow",
                "Split window", order: 99);
            // Enum default BesideTheWindow; the description explains both layouts.
            Layout = settings.Bind(general, "Layout", SplitLayout.BesideTheWindow,
                "Layout", order: 98,
                description: "BesideTheWindow (the default): the slider buttons inside the split window, and the one-click buttons (percentages, fixed amounts, All -1, Max weight) in a panel beside it. InTheWindow: every button in rows inside the window, which grows taller.");
            // Called straight after the bind with a value of the same type that differs from the
            // bound default, plus 1. Percentages, PercentShowsAmount and TypeAtOnce get the same
            // call right after theirs.
            settings.MovedDefault(Layout, SplitLayout.InTheWindow, 1);
            FixedAmounts = settings.Bind(general, "FixedAmounts", "1, 2, 5, 10, 20, 30",
                "Fixed amounts", order: 97,
                description: "One-click amounts that never change, separated by commas. A click puts exactly that many on the cursor and closes the window; a right-click splits the stack into stacks of it (Right-click an amount). Up to 12; leave empty for none. \"Amounts by item, category and stack size\" can set other lists for some items.");
            // Reuses the WhenUnusable enum that WhenNone also uses for the Max weight button.
            TooBig = settings.Bind(general, "FixedAmountBiggerThanTheStack", WhenUnusable.GreyedOut,
                "A fixed amount bigger than the stack", order: 96,
                description: "GreyedOut: shown, but it can't be clicked (say 20 on a stack of 12). Hidden: not shown at all.");
            Percentages = settings.Bind(general, "Percentages", "20, 25",
                "Percentages", order: 95,
                description: "One-click shares of the stack, in percent, separated by commas; each button says its percentage (\"25%\"). A click puts that many on the cursor and closes the window; a right-click splits the stack into stacks of it. Two that come to the same amount show once. Up to 8; leave empty for none. 20 and 25 by default.");
            settings.MovedDefault(Percentages, "20, 40, 60, 80", 1);
            // Down is the default.
            Rounding = settings.Bind(general, "PercentagesRound", PercentRounding.Down,
                "Percentages round", order: 94,
                description: "How a share becomes a whole number. Down: 99% of 20 is 19, 25% of 50 is 12. Up: 99% of 20 is 20, 25% of 50 is 13. Either way a share is never less than 1 or more than the stack.");
            PercentShowsAmount = settings.Bind(general, "PercentageButtonsShowTheAmount", true,
                "Percentage buttons show the amount", order: 93,
                description: "On (the default): \"25% (12)\". Off: \"25%\".");
            settings.MovedDefault(PercentShowsAmount, false, 1);
            // The All -1 button, which Settings.AllButOneKey can also press from the keyboard.
            AllButOne = settings.Bind(general, "AllButOne", true,
                "All -1", order: 92,
                description: "A one-click button that takes the whole stack but one (a stack of 50 gives 49).");
            SliderButtons = settings.Bind(general, "SliderButtons", true,
                "Slider buttons", order: 91,
                description: "Min, -1, 50%, +1 and Max under the slider. They only move the slider; OK (or Enter) takes the amount.");
            AmountBox = settings.Bind(general, "AmountBox", true,
                "Amount box", order: 90,
                description: "A box beside the amount to type a number into; the slider follows as you type, and Enter takes it.");
            // On by default; the matching MovedDefault call below passes false.
            TypeAtOnce = settings.Bind(general, "TypeIntoTheBoxAtOnce", true,
                "Type into the box as the window opens", order: 89,
                description: "On (the default): the amount box has the keyboard as soon as the window opens, so the digits you type go into it. Off: the window reads the digits and the arrow keys as the game does, until you click the box.");
            settings.MovedDefault(TypeAtOnce, false, 1);

            // Entries are listed in the same order as their order values fall, 98 down to 89.
            Folds.Add(splitWindowFold, about, Layout, FixedAmounts, TooBig, Percentages, Rounding,
                PercentShowsAmount, AllButOne, SliderButtons, AmountBox, TypeAtOnce);

            // Split window: Max weight

            ConfigEntry<bool> maxWeightFold = Folds.TitleRow(settings, "FoldMaxWeight",
                "Split window: Max weight", order: 79);
            // Bound under "General" like the rest, even though it shows under its own title row.
            MaxWeight = settings.Bind(general, "MaxWeight", true,
                "Max weight", order: 78,
                description: "A one-click button that takes as much of a chest's stack as you can carry without being encumbered, worked out with the game's own weights (Megingjord, meads and the world's carry-weight setting count).");
            MaxWeightShowsAmount = settings.Bind(general, "MaxWeightShowsAmount", true,
                "Max weight: the amount on the button", order: 77,
                description: "On: \"Max weight (37)\". Off: \"Max weight\".");
            // Defaults to OnTheCursor.
            MaxWeightGoes = settings.Bind(general, "MaxWeightGoes", MaxWeightTarget.OnTheCursor,
                "Max weight: where the amount goes", order: 76,
                description: "OnTheCursor: like every other button, so you drop it where you want it. StraightAcross: from a chest straight into your inventory (and \"just enough\" from your inventory straight into the open chest); what doesn't fit stays where it was. With no room at all, an equipped stack, a quest item, or a chest another player's game is looking after, it goes on the cursor instead.");
            // Defaults to GreyedOut.
            ForMyOwnStack = settings.Bind(general, "MaxWeightForMyOwnStack", OwnStack.GreyedOut,
                "Max weight: on a stack already mine", order: 75,
                description: "A stack in your own inventory is already carried. GreyedOut: the button shows, grayed out. Hidden: it doesn't show. JustEnoughToStopBeingEncumbered: the button becomes \"Just enough (5)\", the fewest of that stack to put down (in a chest, say) to stop being encumbered.");
            WhenNone = settings.Bind(general, "MaxWeightWhenNone", WhenUnusable.GreyedOut,
                "Max weight: when you can take none", order: 74,
                description: "When you can't carry even one more (or, for \"just enough\", you aren't encumbered). GreyedOut: the button shows, grayed out. Hidden: it doesn't show.");
            // A float range of 0 to 50. Both the split window's Max weight and the chest window's
            // Max weight button read this one value.
            LeaveFree = settings.Bind(general, "WeightToLeaveFree", 0f,
                "Max weight: weight to leave free", order: 73,
                description: "How far under your carry limit Max weight keeps you, in the split window and in the chest window. 0 takes you right up to it: the game counts you as encumbered only above it.",
                acceptableValues: new AcceptableValueRange<float>(0f, 50f));

            // The Max weight fold's entries, 78 down to 73.
            Folds.Add(maxWeightFold, about, MaxWeight, MaxWeightShowsAmount, MaxWeightGoes,
                ForMyOwnStack, WhenNone, LeaveFree);

            // Split window: right-click an amount

            ConfigEntry<bool> rightClickFold = Folds.TitleRow(settings, "FoldRightClick",
                "Split window: right-click an amount", order: 69);
            // On by default, so right-clicking an amount splits the stack from the start.
            RightClickSplits = settings.Bind(general, "RightClickSplitsIntoStacks", true,
                "Right-click an amount: split into stacks of it", order: 68,
                description: "On: a right-click on a fixed amount or a percentage splits the stack into as many stacks of that amount as it makes (50 resin, right-click 10: five stacks of 10). From a chest they go into your inventory; from your inventory into the open chest, or with no chest open, into empty cells of your own inventory. Each new stack takes an empty cell; what no longer fits stays where it was. Not a stack you have equipped.");
            RightClickLeftover = settings.Bind(general, "RightClickLeftover", Leftover.LeaveIt,
                "Right-click an amount: the leftover", order: 67,
                description: "What is left over when the stack doesn't split evenly (50 into 7s leaves 1). LeaveIt: it stays where the stack was. TakeIt: it comes along as a stack of its own.");

            // The right-click fold holds only two entries, 68 and 67.
            Folds.Add(rightClickFold, about, RightClickSplits, RightClickLeftover);

            // Chest window

            ConfigEntry<bool> chestFold = Folds.TitleRow(settings, "FoldChestWindow",
                "Chest window", order: 59);
            // The chest -1 button; which kinds it leaves one of comes from ChestLeaveOneOf.
            ChestAllButOne = settings.Bind(general, "ChestTakeAllButOne", true,
                "-1 beside Take all", order: 58,
                description: "A -1 button right of the chest window's Take all: takes everything but one of each kind, as Take all takes (8 stacks of 20 troll hide and 37 wolf pelts: all but 1 troll hide and 1 wolf pelt). The one left is in that kind's first stack, top row first. Not in a grave's window.");
            ChestLeaveOneOf = settings.Bind(general, "ChestLeaveOneOf", LeaveOneOf.EveryKind,
                "-1 and Max weight: leave one of", order: 57,
                description: "EveryKind: every kind of item, gear too (three bronze swords: two go). StackableKindsOnly: only kinds that stack; every piece of gear goes. A kind is the item's name, whatever its quality.");
            // On by default.
            ChestMaxWeight = settings.Bind(general, "ChestMaxWeight", true,
                "Max weight button", order: 56,
                description: "A button with the game's encumbered picture above the chest window's weight: takes as much from the chest as you can carry without being encumbered, the chest's stacks in reading order (top row first), each as much as fits. \"Max weight: weight to leave free\" counts. Grayed out while nothing more fits.");
            // TakeAllItCan for a left click and LeaveOneOfEachKind for a right click (next entry).
            ChestMaxWeightLeftClick = settings.Bind(general, "ChestMaxWeightLeftClick",
                MaxWeightClick.TakeAllItCan, "Max weight button: a left click", order: 55,
                description: "TakeAllItCan: down to the last of a kind. LeaveOneOfEachKind: one of each kind stays in the chest (\"-1 and Max weight: leave one of\" says which kinds), so you remember what is stored where and quick stack still finds it. In a grave, either click takes all it can (a grave left holding anything never goes).");
            ChestMaxWeightRightClick = settings.Bind(general, "ChestMaxWeightRightClick",
                MaxWeightClick.LeaveOneOfEachKind, "Max weight button: a right click", order: 54,
                description: "The same choices, for a right click.");
            // Clamped to -40 to 120 by its acceptable range.
            ChestMaxWeightRaise = settings.Bind(general, "ChestMaxWeightRaise", 0f,
                "Max weight button: raise it by", order: 53,
                description: "How far above its place (4 above the weight box's picture) the button sits, in the window's own units; below 0 lowers it.",
                acceptableValues: new AcceptableValueRange<float>(-40f, 120f));

            // The chest fold, 58 down to 53.
            Folds.Add(chestFold, about, ChestAllButOne, ChestLeaveOneOf, ChestMaxWeight,
                ChestMaxWeightLeftClick, ChestMaxWeightRightClick, ChestMaxWeightRaise);

            // Amounts by item, category and stack size

            ConfigEntry<bool> byKindFold = Folds.TitleRow(settings, "FoldAmountsByKind",
                "Amounts by item, category and stack size", order: 49);
            // Off by default; it is a switch only, and the three lists below are stored whatever
            // it is set to.
            AmountsByKind = settings.Bind(general, "AmountsByKind", false,
                "Amounts by item, category and stack size", order: 48,
                description: "On: the split window offers the amounts set below for the items they name, instead of \"Fixed amounts\" and \"Percentages\". The most specific wins, each kind of button apart: an item, then a category's member, then a category, then a stack size. A list is written as those are, a % after a percentage: \"10, 20, 50, 25%\". A list with no percentages keeps the next one's; 0 means no fixed amounts, 0% no percentages.");
            // acceptableValues is passed explicitly as null so that a drawer can be given by name;
            // each list gets its own drawer from KindDrawers.
            ByItem = settings.Bind(general, "AmountsByItem", string.Empty,
                "By item", order: 47,
                description: "Items and their amounts: tick an item and type its list. Search the list by name. In the file: \"$item_coal: 10, 20, 50; $item_resin: 5, 25%\".",
                acceptableValues: null,
                drawer: KindDrawers.Items);
            ByCategory = settings.Bind(general, "AmountsByCategory", string.Empty,
                "By category", order: 46,
                description: "The pack's categories (as Add to Cart lists them) and their members, each with its own list. In the file: \"Wood: 10, 25, 50; Metals/Iron: 5, 10\".",
                acceptableValues: null,
                drawer: KindDrawers.Categories);
            ByStackSize = settings.Bind(general, "AmountsByStackSize", string.Empty,
                "By stack size", order: 45,
                description: "Every item that stacks to one size (10, 20, 50 …), each size with its own list. In the file: \"50: 5, 10, 25; 10: 1, 2, 5\".",
                acceptableValues: null,
                drawer: KindDrawers.StackSizes);
            // Called only after all three list entries exist, since it takes all three together.
            KindDrawers.TakeWholeRow(ByItem, ByCategory, ByStackSize);

            // The per-kind fold, 48 down to 45.
            Folds.Add(byKindFold, about, AmountsByKind, ByItem, ByCategory, ByStackSize);

            // Keys and other mods

            ConfigEntry<bool> keysFold = Folds.TitleRow(settings, "FoldKeysAndMods",
                "Keys and other mods", order: 39);
            // Empty by default. Pressed ignores an empty shortcut, so no key triggers All -1 until
            // one is set.
            AllButOneKey = settings.Bind(general, "AllButOneKey", KeyboardShortcut.Empty,
                "Key for All -1", order: 38,
                description: "A key that presses All -1 while the split window is open. None by default. The window already reads the digits, the left and right arrows, Enter and Escape.");
            // Empty by default, with the same Pressed handling.
            MaxWeightKey = settings.Bind(general, "MaxWeightKey", KeyboardShortcut.Empty,
                "Key for Max weight", order: 37,
                description: "A key that presses Max weight while the split window is open. None by default.");
            // The enum default keeps the one-click buttons hidden; the description gives the
            // reason and both choices.
            CurrencyPocket = settings.Bind(general, "WithCurrencyPocket", WithCurrencyPocket.OneClickButtonsHidden,
                "With CurrencyPocket installed", order: 36,
                description: "Only matters while the mod CurrencyPocket is installed. BetterSplitDialog hides its one-click buttons with it, because the two together once copied coins; the cause was never written down. OneClickButtonsHidden: the percentages, fixed amounts, All -1 and Max weight stay hidden in the split window (the slider buttons and the amount box still show). OneClickButtonsShown: they show.");

            // The last group, 38 down to 36, which completes Bind.
            Folds.Add(keysFold, about, AllButOneKey, MaxWeightKey, CurrencyPocket);
        }

        /// <summary>Tells whether a shortcut's own key was pressed just now with its modifier keys held.</summary>
        internal static bool Pressed(KeyboardShortcut key) =>
            key.MainKey != UnityEngine.KeyCode.None
            && ZInput.GetKeyDown(key.MainKey, false)
            && key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
    }
}
