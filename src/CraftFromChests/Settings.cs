/*
 * Declares the configuration entries that the crafting-from-chests, building, station-filling,
 * batch-crafting and meal-count features read, and offers helpers that turn those entries into
 * chest rules, a take order, a kiln wood list and key checks. Bind must run first. It copies the
 * shared Enabled entry, lets ChestSettings and LastOneSettings bind their parts, binds the
 * General, Crafting, Stations and Batches sections, attaches the kiln picker, and binds the Meals
 * section last through BindMeals. Until then every property is null. Rules, LeavesOne, InTakeOrder
 * and KilnWoods read the entries' current values on each call, so a changed setting counts at the
 * next call without rebinding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Chests;
using DrareVex.Kit;
using DrareVex.ListPicker;
using UnityEngine;

namespace CraftFromChests
{

    /// <summary>
    /// Only Bind and BindMeals assign the static properties, since their setters are private; other
    /// code reads them and their .Value.
    /// </summary>
    internal static class Settings
    {

        /// <summary>
        /// Not bound with a key of its own: Bind takes the entry straight from the ModuleSettings
        /// it is given, and ToggleKey is the key described as switching it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> ToggleKey { get; private set; }
        /// <summary>
        /// Bound to 0–250 meters with 0 as the default. Rules passes the entry itself to
        /// ChestSettings.RangeOf rather than reading its Value here.
        /// </summary>
        internal static ConfigEntry<float> Range { get; private set; }
        /// <summary>
        /// Rules uses it in one place only: OnlyBuiltByMe is true for OnlyChestsIBuilt and false
        /// for AnyChestICanOpen.
        /// </summary>
        internal static ConfigEntry<WhichChests> Chests { get; private set; }
        /// <summary>
        /// Read through LeavesOne, which hands the whole entry to LastOneSettings.LeavesOne instead
        /// of comparing its value in this class.
        /// </summary>
        internal static ConfigEntry<LeaveOneHere> LeaveOne { get; private set; }
        /// <summary>
        /// FarChests and LogChestProblems both default to FollowChestsEveryMod and take their
        /// descriptions from ChestSettings.
        /// </summary>
        internal static ConfigEntry<SwitchHere> FarChests { get; private set; }
        internal static ConfigEntry<SwitchHere> LogChestProblems { get; private set; }
        /// <summary>
        /// When false, Rules sets Skip to SkipPersonal; when true, Skip is null.
        /// </summary>
        internal static ConfigEntry<bool> PersonalChests { get; private set; }
        /// <summary>
        /// Rules reduces this to one flag: UseReserved is true only for UsedAsUsual, so
        /// LeftOutWithLock and LeftOut both give false there.
        /// </summary>
        internal static ConfigEntry<ReservedChests> Reserved { get; private set; }
        /// <summary>
        /// Read by InTakeOrder, which also copes with it still being null before Bind.
        /// </summary>
        internal static ConfigEntry<bool> PersonalFirst { get; private set; }

        /// <summary>
        /// Switches and display settings for crafting and building. The three colors are
        /// UnityEngine Color values.
        /// </summary>
        internal static ConfigEntry<bool> CraftFromChests { get; private set; }
        internal static ConfigEntry<bool> BuildFromChests { get; private set; }
        internal static ConfigEntry<bool> ShowAmounts { get; private set; }
        internal static ConfigEntry<string> AmountFormat { get; private set; }
        internal static ConfigEntry<Color> FromChestsColor { get; private set; }
        internal static ConfigEntry<bool> ShowBuildCount { get; private set; }
        internal static ConfigEntry<Color> CanBuildColor { get; private set; }
        internal static ConfigEntry<Color> CannotBuildColor { get; private set; }

        /// <summary>
        /// Station-filling settings. KilnTakes is a comma-separated list that KilnWoods turns into
        /// an array.
        /// </summary>
        internal static ConfigEntry<bool> FillStations { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> FillKey { get; private set; }
        internal static ConfigEntry<string> KilnTakes { get; private set; }
        internal static ConfigEntry<bool> StationHint { get; private set; }

        /// <summary>
        /// Settings for a craft-an-amount run. MostAmount is held to 10–999 by its binding.
        /// </summary>
        internal static ConfigEntry<bool> Batches { get; private set; }
        internal static ConfigEntry<bool> BatchesOfFive { get; private set; }
        internal static ConfigEntry<bool> SkillWhole { get; private set; }
        internal static ConfigEntry<bool> WholeAmount { get; private set; }
        internal static ConfigEntry<int> MostAmount { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> StepFiveKey { get; private set; }
        internal static ConfigEntry<bool> StepsOnFives { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> MostKey { get; private set; }
        internal static ConfigEntry<bool> KeepAmount { get; private set; }
        internal static ConfigEntry<bool> HideMyLittleUI { get; private set; }
        internal static ConfigEntry<bool> StopMessage { get; private set; }

        /// <summary>
        /// The last-one group: two shortcuts, how a press behaves, how long a tap lasts, where the
        /// key applies and how it shows.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> LastOneKey { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> LastOneHeldKey { get; private set; }
        internal static ConfigEntry<LastOneKeyWorks> LastOneWorks { get; private set; }
        internal static ConfigEntry<bool> LastOneOnce { get; private set; }
        internal static ConfigEntry<float> LastOneSeconds { get; private set; }
        internal static ConfigEntry<bool> LastOneBuilding { get; private set; }
        internal static ConfigEntry<bool> LastOneCrafting { get; private set; }
        internal static ConfigEntry<bool> LastOneStations { get; private set; }
        internal static ConfigEntry<Color> LastOneColor { get; private set; }
        internal static ConfigEntry<bool> LastOneSay { get; private set; }

        /// <summary>
        /// Meal-count entries. BindMeals assigns all of them, so they stay null until Bind reaches
        /// its last call.
        /// </summary>
        internal static ConfigEntry<bool> MealCounts { get; private set; }
        internal static ConfigEntry<MealMenus> MealWhichMenus { get; private set; }
        internal static ConfigEntry<MealChests> MealWhichChests { get; private set; }
        internal static ConfigEntry<MealAwayFromGround> MealAway { get; private set; }
        internal static ConfigEntry<bool> MealCarried { get; private set; }
        internal static ConfigEntry<MealReserved> MealReservedChests { get; private set; }
        internal static ConfigEntry<MealRows> MealWhichRows { get; private set; }
        internal static ConfigEntry<string> MealFormat { get; private set; }
        internal static ConfigEntry<bool> MealShowNone { get; private set; }
        internal static ConfigEntry<Color> MealColor { get; private set; }
        internal static ConfigEntry<int> MealSize { get; private set; }
        internal static ConfigEntry<string> MealAlsoStations { get; private set; }
        internal static ConfigEntry<string> MealNeverStations { get; private set; }
        internal static ConfigEntry<float> MealSeconds { get; private set; }
        internal static ConfigEntry<MealWhat> MealWhatCounts { get; private set; }
        internal static ConfigEntry<string> MealBothFormat { get; private set; }
        /// <summary>
        /// The property has the same name as the enum type it holds, so inside this class the bare
        /// name means the property and BindMeals must reach the type through
        /// global::CraftFromChests.
        /// </summary>
        internal static ConfigEntry<MealStationRule> MealStationRule { get; private set; }
        internal static ConfigEntry<MealWords> MealCountWords { get; private set; }
        internal static ConfigEntry<MealWhere> MealCountWhere { get; private set; }
        internal static ConfigEntry<string> MealDescriptionFormat { get; private set; }
        internal static ConfigEntry<string> MealDescriptionBothFormat { get; private set; }

        /// <summary>
        /// Section names that are also used as keys: the Crafting, Stations and Batches sections
        /// each have one entry whose key is the section name itself.
        /// </summary>
        private const string Crafting = "Crafting";
        private const string Stations = "Stations";
        private const string BatchesPart = "Batches";
        private const string MealsPart = "Meals";
        /// <summary>
        /// One constant for the LeaveOne key, because RenameOldSwitch, the Bind and
        /// OldSwitchFromSingleRelease must all name exactly the same key.
        /// </summary>
        private const string LeaveOneKey = "LeaveOne";

        /// <summary>
        /// Assigns every property and has to run before Rules, LeavesOne, KilnWoods, or any read of
        /// a property's Value. The steps come in a fixed order: shared entries first, then the
        /// sections in their order numbers, then the picker settings, the kiln list and the meals.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            // The shared Enabled entry is copied as it is, before ChestSettings and
            // LastOneSettings bind their own parts.
            Enabled = settings.Enabled;
            ChestSettings.Bind(settings);
            LastOneSettings.BindLeaveOne(settings);

            // The default is O with LeftAlt as a modifier, so Pressed is true only when O goes
            // down while LeftAlt is held. The number after each display name goes to every Bind.
            // Here those numbers descend from 50 in General to -15 in the meals part, and each
            // value is used once.
            ToggleKey = settings.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt),
                "Key to switch it on and off", 50,
                "Switches the mod on and off (the Enabled setting above) and says which. Off, " +
                "everything uses only what you carry.");

            // AcceptableValueRange makes BepInEx keep the stored value within 0–250. The default
            // is 0.
            Range = settings.Bind("General", "Range", 0f,
                "Chest range (meters)", 49,
                "How far from you a chest may be for crafting, building and stations to count and " +
                "take from it. 0 (out of the box): the range in \"Chests (every mod)\". Another " +
                "number: this mod's own range, in meters (at least 5), unless \"Use this range in " +
                "every mod\" is on there.",
                new AcceptableValueRange<float>(0f, 250f));
            // Called right after the Bind, with the entry, 150 and 2, while the Bind default is 0.
            // The same call follows PersonalChests (false, 1) and MealWhichMenus (CookingStations,
            // 3).
            settings.MovedDefault(Range, 150f, 2);
            // Called once the entry exists, with a module label, the entry's display name and the
            // entry itself.
            ChestSettings.Reaches("Craft from Chests (crafting, building, filling stations)", "Chest range (meters)", Range);

            // The default is AnyChestICanOpen. Rules compares only against OnlyChestsIBuilt.
            Chests = settings.Bind("General", "Chests", WhichChests.AnyChestICanOpen,
                "Which chests", 48,
                "AnyChestICanOpen: every chest you could open by hand (a friend's public chest " +
                "too, never a private one or one behind a ward that isn't yours). " +
                "OnlyChestsIBuilt: only chests, carts and ships you built. Chests the world made " +
                "itself, and gravestones, are never used.");

            // Called before the LeaveOne Bind with the config file behind Enabled, the General
            // section as SectionOf gives it, the same key and the same default. Whatever it does
            // to that key is therefore done before the entry is created.
            LastOneSettings.RenameOldSwitch(settings.Enabled.ConfigFile, settings.SectionOf("General"), LeaveOneKey, LeaveOneHere.FollowChestsEveryMod);
            LeaveOne = settings.Bind("General", LeaveOneKey, LeaveOneHere.FollowChestsEveryMod,
                "Leave one of each item in chests", 47,
                "Whether one of each item that stacks stays in every chest crafting, building and stations take from, so quick stack still knows which chest it belongs in (a lone sword or piece of armor can still be used). FollowChestsEveryMod (the default): as \"Leave one of each item in chests\" in \"Chests (every mod)\" says (on out of the box). Always: one always stays. Never: crafting, building and stations take a chest's last one too. The key below uses a chest's last one when you need it.");
            // Called after the Bind with the bound entry, the section, the key, an identifier
            // string and the same default once more.
            LastOneSettings.OldSwitchFromSingleRelease(settings, LeaveOne, "General", LeaveOneKey, "modprojects.craftfromchests", LeaveOneHere.FollowChestsEveryMod);

            // The default is O with an empty modifier array, so Pressed and Held need only O.
            // Other keys held at the time aren't checked.
            LastOneKey = settings.Bind("General", "LastOneKey", new KeyboardShortcut(KeyCode.O, new KeyCode[] { }),
                "Key to use a chest's last one", 46,
                "Tap or hold it while building to count the last one that \"Leave one of each item " +
                "in chests\" keeps in each chest: the build menu shows the true counts, and a " +
                "piece the chests' spares can't pay for can be placed with their last ones, only " +
                "of what falls short and only as many as it falls short (the rest still leaves one " +
                "in each chest). Works in the crafting menu too, and for stations, as set below, " +
                "each while it takes from chests. Nothing changes while you don't press it.");
            // LeftAlt with no modifiers. Held is true on every frame it is down, which fits the
            // hold-only use described here.
            LastOneHeldKey = settings.Bind("General", "LastOneHeldKey", new KeyboardShortcut(KeyCode.LeftAlt, new KeyCode[] { }),
                "Last ones while held", 45,
                "Hold it while placing with the hammer or another building tool (not the hoe or " +
                "cultivator) to do what holding the key above does: the build menu shows the true " +
                "counts, and a piece the chests' spares can't pay for is placed with the last " +
                "ones of what falls short. Let go and each chest keeps its last one again. " +
                "Follows \"The key works when building\". None: off.");
            // The default is TapOrHold, so both a tap and a longer hold do something.
            LastOneWorks = settings.Bind("General", "LastOneWorks", LastOneKeyWorks.TapOrHold,
                "How the key works", 44,
                "TapOrHold: a tap turns it on until it ends by itself (below) or you press the key " +
                "again, and a press held longer works only while you hold it. HoldOnly: only while " +
                "you hold it. TapOnly: each press turns it on, or off again.");
            LastOneOnce = settings.Bind("General", "LastOneOnce", true,
                "A tap ends after one use", 43,
                "On: after a tap, the chests' last ones count for one piece placed (or one craft " +
                "or run of crafts, until its bar is done, or one station filled, where the key " +
                "works for those); then each chest keeps its last one again. Off: until the time " +
                "below runs out, or you press the key again.");
            // Held to 0–120 seconds by its range. The default is 10.
            LastOneSeconds = settings.Bind("General", "LastOneSeconds", 10f,
                "A tap lasts at most (seconds)", 42,
                "After a tap, each chest keeps its last one again after this many seconds if it " +
                "wasn't used before. 0: no time limit.",
                new AcceptableValueRange<float>(0f, 120f));
            LastOneBuilding = settings.Bind("General", "LastOneBuilding", true,
                "The key works when building", 41,
                "With the hammer, hoe or cultivator in hand: the build menu's counts and placing a " +
                "piece. When off, \"Last ones while held\" does nothing either.");
            LastOneCrafting = settings.Bind("General", "LastOneCrafting", true,
                "The key works when crafting", 40,
                "With the inventory open: the crafting menu's counts, crafting and upgrading.");
            LastOneStations = settings.Bind("General", "LastOneStations", false,
                "The key works when filling stations", 39,
                "Pressing E on a station (or filling it with the fill key) while the key is held, " +
                "or after a tap, may take a chest's last one.");
            // Red, green, blue and alpha in 0–1, with alpha 1.
            LastOneColor = settings.Bind("General", "LastOneColor", new Color(0.35f, 0.85f, 1f, 1f),
                "Color when a chest's last one makes up the rest", 38,
                "While the key is in use, an amount that is enough only with the chests' last ones " +
                "flashes between this color and white (instead of the color when chests make up " +
                "the rest), and the number after the piece's name flashes in it too.");
            LastOneSay = settings.Bind("General", "LastOneSay", true,
                "Say when a tap turns it on and off", 37,
                "A short line in the middle of the screen when a tap starts using the chests' last " +
                "ones, and when each chest keeps its last one again. A held key says nothing: the " +
                "counts change while you hold it.");

            // The Bind default is true. The MovedDefault call just below passes false and 1.
            PersonalChests = settings.Bind("General", "PersonalChests", true,
                "Use my personal chests", 36,
                "On (the default): your own personal chests are used like any other chest. " +
                "Off: they're left alone, so they can keep what you don't want used. Other " +
                "players' personal chests are never used.");
            settings.MovedDefault(PersonalChests, false, 1);

            // The default, LeftOutWithLock, makes Rules leave reserved chests out, as LeftOut
            // does. The two differ only in what the menus show.
            Reserved = settings.Bind("General", "ReservedChests", ReservedChests.LeftOutWithLock,
                "Reserved chests", 35,
                "Chests reserved with Reserve Stock (in telsalix's QoL Pack; a friend's reserve " +
                "counts too). LeftOutWithLock: never used, and an amount in the menus shows a " +
                "small padlock with how many more the reserved chests nearby hold. LeftOut: never " +
                "used, and nothing shown. UsedAsUsual: crafting, building and stations use them " +
                "like any other chest (quick stack and Add to Cart still leave them alone).");

            // Only the order InTakeOrder returns depends on this; which chests Rules admits does
            // not.
            PersonalFirst = settings.Bind("General", "PersonalFirst", true,
                "My personal chests first", 34,
                "On: crafting, building and filling stations take what they need from your " +
                "personal chests first, and from the other chests nearby only for the rest, " +
                "nearest first. Your personal chests are the game's Personal Chests you built and " +
                "the chests you marked as yours (with StoreStash in telsalix's QoL Pack, as its " +
                "\"Which chests are yours\" says). Off: nearest first, whoever's chest it is. Only " +
                "which chest gives it changes: what you can make, and the amounts the menus show, " +
                "stay the same. A chest someone else has open still comes last.");

            // Takes its description from ChestSettings.OwnBeyondReachDescription instead of a
            // literal.
            FarChests = settings.Bind("General", "ChestsBeyondReach", SwitchHere.FollowChestsEveryMod,
                "Chests beyond the server's reach", 33, ChestSettings.OwnBeyondReachDescription);

            LogChestProblems = settings.Bind("General", "LogChestProblems", SwitchHere.FollowChestsEveryMod,
                "Write chest problems to the log", 32, ChestSettings.OwnLogProblemsDescription);

            // Both the section and the key are "Crafting".
            CraftFromChests = settings.Bind(Crafting, Crafting, true,
                "Craft from chests", 30,
                "Crafting and upgrading, at a station or by hand, uses what the chests nearby hold. " +
                "What you carry goes first; the rest comes from the nearest chests as the crafting " +
                "bar ends.");

            BuildFromChests = settings.Bind(Crafting, "Building", true,
                "Build from chests", 29,
                "Placing a piece with the hammer, hoe or cultivator uses what the chests nearby " +
                "hold. What you carry goes first. The chests holding the rest are asked for as " +
                "soon as you pick the piece, so placing isn't delayed; if one of them wasn't yours " +
                "yet, the click says so and the next one places it.");

            ShowAmounts = settings.Bind(Crafting, "ShowAmounts", true,
                "Show how much you have", 28,
                "The requirement lists of the crafting menu and the build menu show how much you " +
                "have, counting the chests, beside what's needed, such as 57/10. Off: only " +
                "what's needed, as without the mod.");
            // Two placeholders, {0} for the amount held and {1} for the amount needed. With the
            // default, 57 held and 10 needed read 57/10.
            AmountFormat = settings.Bind(Crafting, "AmountFormat", "{0}/{1}",
                "Amount format", 27,
                "{0} is how much you have, counting the chests, and {1} what's needed. Big numbers " +
                "show as 1.2K and 3.4M.");
            // Red, green, blue and alpha in 0–1, with alpha 1.
            FromChestsColor = settings.Bind(Crafting, "FromChestsColor", new Color(1f, 0.922f, 0.016f, 1f),
                "Color when chests make up the rest", 26,
                "An amount you'd be short of without the chests flashes between this color and white. " +
                "Short even with the chests, it flashes red, as the game's own does.");

            ShowBuildCount = settings.Bind(Crafting, "ShowBuildCount", true,
                "Show how many you can build", 25,
                "The name of the piece you're about to place shows how many of it you could " +
                "place, counting the chests, such as Wood wall (38); free pieces show ∞.");
            // Color.green and Color.red are Unity's fixed colors and serve as defaults for the two
            // states of the build count.
            CanBuildColor = settings.Bind(Crafting, "CanBuildColor", Color.green,
                "Color: can build", 24, "The color of that number while you can place at least one.");
            CannotBuildColor = settings.Bind(Crafting, "CannotBuildColor", Color.red,
                "Color: can't build", 23, "The color of that number when you can't place any.");

            // Both the section and the key are "Stations".
            FillStations = settings.Bind(Stations, Stations, true,
                "Fill stations from chests", 20,
                "Smelters, the charcoal kiln, blast furnace, spinning wheel, windmill and eitr " +
                "refinery, fires and torches, the cooking stations and oven, the fermenter, the " +
                "shield generator and the ballista take from the chests nearby when you press E " +
                "with none of what they need on you: one at a time, or as many as fit with the " +
                "fill key held.");
            // LeftShift with no modifiers. StepFiveKey in the Batches section also defaults to
            // LeftShift.
            FillKey = settings.Bind(Stations, "FillKey", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold to fill", 19,
                "Hold it while pressing E on a station to fill it as far as it goes: first from " +
                "what you carry, then from the chests.");
            // The default is the prefab name Wood. KilnWoods splits the value, and the
            // Lists.Attach call below gives the entry its picker spec.
            KilnTakes = settings.Bind(Stations, "KilnTakes", "Wood",
                "What the charcoal kiln takes from chests", 18,
                "The woods the charcoal kiln may take from chests, and be filled with, by their " +
                "prefab names, separated by commas. Wood alone by default, so Fine wood, Core " +
                "wood and the rest are kept for building. Empty: every wood it burns. Pressing E " +
                "with a wood in hand still adds it, as in the game.");
            StationHint = settings.Bind(Stations, "StationHint", true,
                "Show the fill hint", 17,
                "Adds a line to a station's hover text naming the fill key.");

            // Both the section and the key are "Batches".
            Batches = settings.Bind(BatchesPart, BatchesPart, true,
                "Craft an amount", 16,
                "A number with + and - beside the Craft button: set how many to craft, press Craft " +
                "once, and they are made one after another (in the game's x5 crafts where it can, " +
                "below). The mouse wheel over the number changes it too. Never for upgrades. A run " +
                "stops when you cancel, close the menu, pick another recipe, leave the station, or " +
                "run out of materials. Off: the Craft button works as in the game.");
            // A worked case: 41 = 8 × 5 + 1, so a run of 41 is eight x5 crafts, then one single
            // craft.
            BatchesOfFive = settings.Bind(BatchesPart, "BatchesOfFive", true,
                "Use the game's x5 crafts", 15,
                "On: an amount is made as the game's own x5 crafts (as Shift + Craft does) as far " +
                "as it goes, then one at a time: 41 is eight x5 crafts and one single. An x5 craft " +
                "rolls the game's growing bonus (up to +15 items where the station's skill gives a " +
                "bonus) and is quicker than five single crafts. An x5 craft is used only while the " +
                "materials and the inventory room for all five, bonus included, are there; otherwise " +
                "one at a time. Off: always one at a time.");
            // The reason is in the description: five raises of one keep what a single raise of
            // five can lose at a level-up.
            SkillWhole = settings.Bind(BatchesPart, "SkillWhole", true,
                "Keep the skill from an x5 craft whole", 14,
                "On: after an x5 craft (yours, or the game's own Shift + Craft) the crafting skill is raised " +
                "five times by one step, as five single crafts raise it, instead of once by five. The " +
                "game throws away what a raise has left over when the skill goes up a level, so a single " +
                "raise of five can lose up to four steps at each level-up. Off: as the game does it.");
            // A worked case: 40 crafts at 8 Wood each need 40 × 8 = 320 Wood, and 3.8K is the
            // shortened form of the amount held.
            WholeAmount = settings.Bind(BatchesPart, "WholeAmount", true,
                "Show the materials for the whole amount", 13,
                "On: with an amount above 1, each material in the recipe shows what the whole " +
                "amount needs (40 crafts of wood arrows at 8 Wood each: 3.8K/320), and its color " +
                "and flash judge the whole amount. While a run goes, what is still to make. Off: " +
                "what one craft needs, as in the game.");
            // The range keeps it between 10 and 999. Every way of raising the amount stops at this
            // value.
            MostAmount = settings.Bind(BatchesPart, "MostAmount", 100,
                "Largest amount", 12,
                "The largest amount the number goes to, by any button, the wheel or the " +
                "most-you-can-make click.",
                new AcceptableValueRange<int>(10, 999));
            StepFiveKey = settings.Bind(BatchesPart, "StepFiveKey", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold to step by five", 11,
                "Hold it while clicking + or - or turning the mouse wheel over the number to " +
                "change the amount by five instead of one.");
            // A worked case: on, stepping up from 41 goes to the next multiple of five, 45, then
            // 50. Off, 41 + 5 = 46.
            StepsOnFives = settings.Bind(BatchesPart, "StepsOnFives", true,
                "Steps of five land on fives", 10,
                "On: a step of five lands on a multiple of five (41, then 45, 50; down: 40, 35), " +
                "so the amount is whole x5 crafts. Off: it adds or takes exactly five (41, 46, 51).");
            MostKey = settings.Bind(BatchesPart, "MostKey", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold for most or one", 9,
                "Hold it while clicking + (or turning the wheel up) for the most you can make with " +
                "what you carry and the chests hold, up to the largest amount; with - (or the wheel " +
                "down), back to 1. A right click on + or - does the same.");
            // The default is off, so the amount goes back to 1 after a run.
            KeepAmount = settings.Bind(BatchesPart, "KeepAmount", false,
                "Keep the amount after a run", 8,
                "Off: the number goes back to 1 when a run ends or stops, so the next press of " +
                "Craft makes one. On: it goes back to the amount the run began with.");
            // The key "HideMyLittleUIMulticraft" differs from the property name. Renaming either
            // leaves the other as it is.
            HideMyLittleUI = settings.Bind(BatchesPart, "HideMyLittleUIMulticraft", true,
                "Hide MyLittleUI's Multicraft", 7,
                "With MyLittleUI installed and its Multicraft on: on, its + and - beside the Craft " +
                "button are hidden and its queue stays idle while \"Craft an amount\" is on, so only " +
                "this one shows (its own settings are left as they are). Off: this one stays hidden " +
                "while MyLittleUI's Multicraft is on, and MyLittleUI's works as before.");
            StopMessage = settings.Bind(BatchesPart, "StopMessage", true,
                "Say why a run stopped", 6,
                "A line at the top left when a run stops before the end for a reason other than " +
                "your own (out of materials, no room, a craft that didn't happen), with how many " +
                "it made.");

            // Bound before the Lists.Attach calls below.
            DrareVex.ListPicker.PickerSettings.Bind(settings);

            // The kiln spec: items only, comma-separated, and case-sensitive because IgnoreCase is
            // false. Holds accepts an item only when its Name is in
            // GameThings.Inputs("charcoal_kiln"). With ?., a null Module.Log means a warning is
            // neither written nor thrown.
            Lists.Attach(KilnTakes, new ListSpec {
                Module = "Craft from Chests",
                Kinds = new[] { ThingKind.Items },
                Format = new ListFormat { Separators = ",", Joiner = ",", IgnoreCase = false },
                Holds = thing => GameThings.Inputs("charcoal_kiln").Contains(thing.Name),
                Says = "The woods the charcoal kiln may take from chests, and be filled with.",
                EmptyMeans = "every wood the kiln burns",
                Warn = input => Module.Log?.LogWarning(input),
            });

            // The meal entries are bound last, so their properties stay null until Bind reaches
            // this call.
            BindMeals(settings);
        }

        /// <summary>
        /// Binds every entry of the Meals section, with order numbers running on from 5 down to
        /// -15. It then attaches one picker spec to each of the two station lists.
        /// </summary>
        private static void BindMeals(ModuleSettings settings)
        {

            // The master switch of the meal counts. The entries after it shape where and how a
            // count shows.
            MealCounts = settings.Bind(MealsPart, "MealCounts", true,
                "Show how many the chests hold", 5,
                "In every crafting station's menu (as \"In which menus\" says), each recipe shows how " +
                "many of it the chests hold, such as \"12 in chests\", at the right end of its row, in " +
                "its description, or both (\"Where the count shows\"). At the mead ketill it counts the " +
                "meads a base becomes, at the food preparation table the pies and dishes the oven makes " +
                "of it (below). Off: nothing shows.");
            // The default is RowEnd. Description and RowEndAndDescription also use the description
            // formats further down.
            MealCountWhere = settings.Bind(MealsPart, "MealWhere", MealWhere.RowEnd,
                "Where the count shows", 4,
                "RowEnd: at the right end of each recipe's row. Description: as the first line of the " +
                "description of the recipe you picked, such as \"In chests: 12\" (\"Description line " +
                "format\" below), so the rows keep their room. RowEndAndDescription: both.");
            // The default is TheMeal. Both uses the two-placeholder formats below.
            MealWhatCounts = settings.Bind(MealsPart, "MealWhat", MealWhat.TheMeal,
                "What a mead base or uncooked dish counts", 3,
                "For a recipe that makes something a fermenter, oven or cooking station finishes (a " +
                "mead base, bread dough, an uncooked pie). TheMeal: the meal it becomes (Minor Healing " +
                "Mead for its base; all of them added up if it becomes more than one). " +
                "WhatTheRecipeMakes: the base or the uncooked dish itself. Both: the two, in \"Count " +
                "format, both\". A recipe that makes the meal itself (the cauldron's) always counts its " +
                "meal.");
            MealWhichMenus = settings.Bind(MealsPart, "MealMenus", MealMenus.EveryStation,
                "In which menus", 2,
                "EveryStation: every crafting station, the workbench, forge, black forge, galdr table, " +
                "artisan table and the cooking ones, other mods' stations too. CookingStations: only " +
                "the cauldron, the food preparation table, the mead ketill, and any station whose " +
                "recipes make food or drink (a food, a mead, a feast, or what a fermenter, oven or " +
                "cooking station finishes), as \"Cooking stations by their recipes\" says. EveryMenu: " +
                "every station's, and when crafting by hand too.");
            // The Bind default is EveryStation. This call passes CookingStations and 3.
            settings.MovedDefault(MealWhichMenus, MealMenus.CookingStations, 3);
            // global:: is needed because, inside this class, MealStationRule names the property
            // being assigned, so the enum has to be reached from the root namespace.
            MealStationRule = settings.Bind(MealsPart, "MealStationRule", global::CraftFromChests.MealStationRule.MostRecipes,
                "Cooking stations by their recipes", 1,
                "MostRecipes: a station is a cooking station when at least half of its recipes make " +
                "food or drink (so a mod adding one snack to the workbench doesn't make it one). " +
                "AnyRecipe: when any one does. The two lists below add or leave out a station whatever " +
                "its recipes.");
            // The default is ChestRange, which ties the counts to the same Range entry that
            // crafting uses.
            MealWhichChests = settings.Bind(MealsPart, "MealChests", MealChests.ChestRange,
                "Which chests count", 0,
                "ChestRange: the chests within this mod's \"Chest range (meters)\" around you. " +
                "HoarstoneGround: every chest on the ground of the Hoarstone settlement the station " +
                "stands on, however far (with Hoarstone, in telsalix's QoL Pack, switched on). " +
                "Either way only chests your game has loaded around you exist for it: about 128 m at " +
                "the game's usual distance, so a chest farther out is counted once you're near it. " +
                "The chests crafting may use (\"Which chests\" and \"Use my personal chests\" above), every " +
                "item in them, a chest a friend has open too.");
            // Only matters when MealWhichChests is HoarstoneGround. The default, ChestRange, falls
            // back to the chests in range.
            MealAway = settings.Bind(MealsPart, "MealAwayFromGround", MealAwayFromGround.ChestRange,
                "Away from a Hoarstone's ground", -1,
                "With \"Which chests count\" at HoarstoneGround, at a station that doesn't stand on a " +
                "Hoarstone's ground (or with Hoarstone off or not installed). ChestRange: the chests " +
                "in range count instead. Nothing: no counts there.");
            MealCarried = settings.Bind(MealsPart, "MealCarried", false,
                "What you carry counts too", -2,
                "On: the count adds what you carry to what the chests hold. Off: only what's in the " +
                "chests.");
            // The default is Counted. Only FollowReservedChests looks at the Reserved entry.
            MealReservedChests = settings.Bind(MealsPart, "MealReserved", MealReserved.Counted,
                "Reserved chests in the count", -3,
                "Chests reserved with Reserve Stock (in telsalix's QoL Pack). Counted: what they hold " +
                "is counted too (a count takes nothing). LeftOut: left out. FollowReservedChests: as " +
                "\"Reserved chests\" above says for crafting, counted only with UsedAsUsual.");
            MealWhichRows = settings.Bind(MealsPart, "MealRows", MealRows.EveryRecipe,
                "Which recipes", -4,
                "EveryRecipe: every recipe of a counted menu (the food preparation table's fishing " +
                "baits too). FoodAndDrinkOnly: only recipes that make food or drink (a food, a mead, a " +
                "feast, or what a fermenter, oven or cooking station finishes).");
            // The default is CountFormat, which uses MealFormat below. JustTheNumber shows the
            // bare number.
            MealCountWords = settings.Bind(MealsPart, "MealWords", MealWords.CountFormat,
                "Count words", -5,
                "At the right end of a row. CountFormat: as \"Count format\" below says, \"12 in chests\" " +
                "unless you change it. JustTheNumber: only the number, \"12\" (with \"What a mead base or " +
                "uncooked dish counts\" at Both: \"12 (3)\").");
            // {0} is the count. With the default, 12 reads "12 in chests".
            MealFormat = settings.Bind(MealsPart, "MealFormat", "{0} in chests",
                "Count format", -6, "{0} is how many. Big numbers show as 1.2K and 3.4M. A format " +
                "without {0} shows \"{0} in chests\".");
            // {0} is the meal and {1} what the recipe makes. With the default, 12 and 3 read "12
            // in chests (3 unfinished)".
            MealBothFormat = settings.Bind(MealsPart, "MealBothFormat", "{0} in chests ({1} unfinished)",
                "Count format, both", -7,
                "With \"What a mead base or uncooked dish counts\" at Both: {0} is how many of the " +
                "meal, {1} how many of what the recipe makes. A format without both shows " +
                "\"{0} in chests ({1} unfinished)\".");
            // {0} is the count. With the default, 12 reads "In chests: 12".
            MealDescriptionFormat = settings.Bind(MealsPart, "MealDescriptionFormat", "In chests: {0}",
                "Description line format", -8,
                "With \"Where the count shows\" at Description or RowEndAndDescription: the first line " +
                "of the picked recipe's description, in the count's color. {0} is how many. A format " +
                "without {0} shows \"In chests: {0}\".");
            // With the default, 12 of the meal and 3 of the base read "In chests: 12 (3
            // unfinished)".
            MealDescriptionBothFormat = settings.Bind(MealsPart, "MealDescriptionBothFormat", "In chests: {0} ({1} unfinished)",
                "Description line format, both", -9,
                "The description's line with \"What a mead base or uncooked dish counts\" at Both: " +
                "{0} is how many of the meal, {1} how many of what the recipe makes. A format without " +
                "both shows \"In chests: {0} ({1} unfinished)\".");
            MealShowNone = settings.Bind(MealsPart, "MealShowNone", true,
                "Show it when there are none", -10,
                "On: a recipe the chests hold none of shows 0. Off: it shows nothing.");
            // Red, green, blue and alpha in 0–1, with alpha 1.
            MealColor = settings.Bind(MealsPart, "MealColor", new Color(0.62f, 0.78f, 0.92f, 1f),
                "Color of the count", -11, "Its own color, so it isn't taken for the game's numbers.");
            // A percentage held to 40–100. The default is 75.
            MealSize = settings.Bind(MealsPart, "MealSize", 75,
                "Size of the count (percent of the name)", -12, "How big the count is beside the recipe's name.",
                new AcceptableValueRange<int>(40, 100));
            // Both station lists default to empty and are prefab names separated by commas. The
            // Never list wins over this one.
            MealAlsoStations = settings.Bind(MealsPart, "MealAlsoStations", "",
                "Also cooking stations", -13,
                "Stations whose menus count as cooking menus whatever they make, by their prefab " +
                "names, separated by commas.");
            MealNeverStations = settings.Bind(MealsPart, "MealNeverStations", "",
                "Never cooking stations", -14,
                "Stations whose menus never count as cooking menus, whatever they make, by their " +
                "prefab names, separated by commas. Wins over the list above.");
            // Held to 0.25–10 seconds. The default is 1.
            MealSeconds = settings.Bind(MealsPart, "MealSeconds", 1f,
                "Count again every (seconds)", -15,
                "While a counted menu is open, the chests are counted again this often, so a craft, a " +
                "take or a friend's change shows within this time. Lower is more current, higher asks " +
                "less of your computer.", new AcceptableValueRange<float>(0.25f, 10f));
            // The two station lists share one spec apart from Says, so one loop attaches both.
            List<ConfigEntry<string>> stationLists = new List<ConfigEntry<string>>
            {
                MealAlsoStations,
                MealNeverStations,
            };
            foreach (ConfigEntry<string> entry in stationLists)
            {
                // This spec differs from the kiln one: pieces rather than items, case-insensitive,
                // and Holds accepts a thing only when it has a Piece carrying a CraftingStation
                // component. Says picks its text by comparing the entry with MealAlsoStations by
                // reference.
                Lists.Attach(entry, new ListSpec {
                    Module = "Craft from Chests",
                    Kinds = new[] { ThingKind.Pieces },
                    Format = new ListFormat { Separators = ",", Joiner = ",", IgnoreCase = true },
                    Holds = thing => thing.Piece != null && thing.Piece.GetComponent<CraftingStation>() != null,
                    Says = entry == MealAlsoStations
                        ? "Stations whose menus always show how many the chests hold, as cooking menus do."
                        : "Stations whose menus never show it as cooking menus.",
                    EmptyMeans = "none",
                    Warn = input => Module.Log?.LogWarning(input),
                });
            }
        }

        /// <summary>
        /// Worked out again on each read from the LeaveOne entry. Rules copies the result into
        /// ChestRules.LeaveOne.
        /// </summary>
        internal static bool LeavesOne => LastOneSettings.LeavesOne(LeaveOne);

        /// <summary>
        /// Builds a new ChestRules from the current values on every call. Chests, PersonalChests
        /// and Reserved are read with no null check, so Bind must have run.
        /// </summary>
        internal static ChestRules Rules() => new ChestRules
        {
            Range = ChestSettings.RangeOf(Range),
            OnlyBuiltByMe = Chests.Value == WhichChests.OnlyChestsIBuilt,
            LeaveOne = LeavesOne,
            Skip = PersonalChests.Value ? null : SkipPersonal,
            UseReserved = Reserved.Value == ReservedChests.UsedAsUsual,
        };

        /// <summary>
        /// Created once and shared by every ChestRules whose Skip is set. It matches a Container
        /// whose m_privacy is Private.
        /// </summary>
        private static readonly Func<Container, bool> SkipPersonal = chest => chest.m_privacy == Container.PrivacySetting.Private;

        /// <summary>
        /// The order to take what a menu's requirements need from the chests
        /// in: with "My personal chests first" on, your personal chests
        /// first, otherwise the order the chests came in.
        /// </summary>
        internal static List<Container> InTakeOrder(IEnumerable<Container> chests)
        {
            // The null test lets this run before Bind has assigned PersonalFirst. In that case,
            // and when the setting is off, the chests come back copied into a new list in the
            // order they arrived.
            if (PersonalFirst == null || !PersonalFirst.Value)
            {
                return new List<Container>(chests);
            }
            // The player id and the personal kinds are read once here, not again for each chest
            // the predicate checks.
            long me = ChestClaims.PlayerId();
            PersonalKinds kinds = ChestMine.Kinds;
            // ChestMine.PersonalFirst receives the predicate and does the reordering. IsPersonal's
            // last argument is passed as null.
            return ChestMine.PersonalFirst(chests, chest => ChestMine.IsPersonal(chest, me, kinds, null));
        }

        // Which woods the charcoal kiln may take from chests, by their
        // prefab names: the setting, trimmed; an empty setting means every
        // wood it burns (null).
        internal static string[] KilnWoods()
        {
            // A worked case: " Wood, ,FineWood" splits into " Wood", " " and "FineWood", trims to
            // "Wood", "" and "FineWood", and keeps Wood and FineWood. An empty or commas-only
            // value keeps nothing.
            string[] names = KilnTakes.Value.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
            // An empty result becomes null rather than an empty array, which is what stands for
            // every wood the kiln burns.
            return names.Length == 0 ? null : names;
        }

        // The key pressed now, with - if a modifier is bound - those
        // modifiers held.
        internal static bool Pressed(KeyboardShortcut key)
        {
            // MainKey None means an unbound shortcut, and && stops before ZInput is asked.
            // GetKeyDown is true only on the frame the key goes down. All over an empty Modifiers
            // set is true, so a shortcut with no modifiers needs only its main key.
            return key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey, false)
                && key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
        }

        // The key is held now, with - if a modifier is bound - those
        // modifiers held as well.
        internal static bool Held(KeyboardShortcut key)
        {
            // The same checks as Pressed, but GetKey is true on every frame the main key is down,
            // so the result lasts as long as the key and its modifiers are held.
            return key.MainKey != KeyCode.None && ZInput.GetKey(key.MainKey, false)
                && key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
        }
    }
}
