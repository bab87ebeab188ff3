/*
 * Reads StoreStash's settings, groups them into foldable sections of the settings window, and
 * turns their current values into the StackRules that the quick stack, the one-stack click, Place
 * stacks or holding E, and the personal quick stack run on. Bind must run once before anything
 * else here, because every entry stays null until it does. CarryOverOnce then uses the version
 * entry and the chest-setups section name that Bind captured to move the older order switches,
 * still in the file but no longer bound, into the "Which chest first" text. Rules is the base
 * builder. OneStackRules, HandRules and PersonalRules each call it and then change only the fields
 * where their case differs. The key helpers at the end test a shortcut against the game's input
 * and turn it into readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using DrareVex.Kit;
using DrareVex.Widgets;
using UnityEngine;

namespace StoreStash
{
    internal static class Settings
    {
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }
        internal static ConfigEntry<bool> ShowButton { get; private set; }
        internal static ConfigEntry<Vector2> ButtonOffset { get; private set; }
        internal static ConfigEntry<float> Range { get; private set; }
        internal static ConfigEntry<WhichChests> Chests { get; private set; }
        internal static ConfigEntry<bool> PersonalChests { get; private set; }
        internal static ConfigEntry<bool> Carts { get; private set; }
        internal static ConfigEntry<bool> Ships { get; private set; }
        internal static ConfigEntry<SwitchHere> FarChests { get; private set; }
        internal static ConfigEntry<SwitchHere> LogChestProblems { get; private set; }
        internal static ConfigEntry<bool> OnlyWhereHeld { get; private set; }
        internal static ConfigEntry<TrophyChoice> Trophies { get; private set; }
        internal static ConfigEntry<HotbarChoice> Hotbar { get; private set; }
        internal static ConfigEntry<bool> TopUpFirst { get; private set; }
        /// <summary>
        /// Holds the chest order as text: rule names separated by commas, with a minus before a
        /// rule that is off. Rules parses it again on every call, so a change applies to the next
        /// stack without any event.
        /// </summary>
        internal static ConfigEntry<string> WhichChestFirst { get; private set; }
        internal static ConfigEntry<bool> WithChestOpen { get; private set; }
        internal static ConfigEntry<bool> PlaceStacks { get; private set; }
        internal static ConfigEntry<bool> HoldE { get; private set; }

        internal static ConfigEntry<bool> ReservedByHand { get; private set; }
        internal static ConfigEntry<MessagePlace> Message { get; private set; }
        internal static ConfigEntry<float> SecondsPerExtraLine { get; private set; }
        internal static ConfigEntry<float> LongestOnScreen { get; private set; }
        internal static ConfigEntry<bool> Sound { get; private set; }
        internal static ConfigEntry<bool> LightUp { get; private set; }
        internal static ConfigEntry<Color> LightUpColor { get; private set; }
        /// <summary>
        /// A flag the mod sets itself. It is hidden from the settings window further down and is
        /// kept only so that the hotbar note is shown once.
        /// </summary>
        internal static ConfigEntry<bool> HotbarNoteShown { get; private set; }
        internal static ConfigEntry<KeyCode> FavoriteModifier { get; private set; }
        internal static ConfigEntry<bool> Borders { get; private set; }
        internal static ConfigEntry<Color> BorderColor { get; private set; }
        internal static ConfigEntry<bool> InChestWindows { get; private set; }
        internal static ConfigEntry<bool> ImportHex { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> PersonalKey { get; private set; }
        internal static ConfigEntry<bool> PersonalButton { get; private set; }
        internal static ConfigEntry<PersonalItems> PersonalWhatGoes { get; private set; }
        internal static ConfigEntry<bool> PersonalGameChests { get; private set; }
        internal static ConfigEntry<bool> PersonalMarked { get; private set; }
        internal static ConfigEntry<bool> PersonalBuilt { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> MineKey { get; private set; }
        internal static ConfigEntry<bool> MineLeaveOthers { get; private set; }
        internal static ConfigEntry<bool> MineHoverLine { get; private set; }
        internal static ConfigEntry<Color> MineColor { get; private set; }
        internal static ConfigEntry<bool> MineKeyHint { get; private set; }
        internal static ConfigEntry<Vector2> PersonalButtonOffset { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> OneStackKey { get; private set; }
        internal static ConfigEntry<bool> OneStackWithChestOpen { get; private set; }
        internal static ConfigEntry<KeyCode> OneStackPersonalModifier { get; private set; }

        /// <summary>
        /// Section names used both for the entries' sections and for the folds' titles, so the two
        /// can't drift apart.
        /// </summary>
        private const string FavoritesPart = "Favorites";
        private const string PersonalPart = "Personal Stacker";

        // Version 2: "Which chest first" in place of chest setups' three order switches.
        private const int SettingsNow = 2;
        /// <summary>
        /// Null until Bind runs. CarryOverOnce checks for null, reads the stored number, and
        /// reaches the settings file through this entry's ConfigFile.
        /// </summary>
        private static ConfigEntry<int> settingsVersion;

        // The section where the version-1 switches were kept (CarryOver).
        private static string setupsSection;

        /// <summary>
        /// Shown as the description of the order entry, whose own drawer shows the rows. The file
        /// format it explains (SetUp, Specific, Most, -Personal) is what ChestOrderList.Parse reads
        /// and Format writes.
        /// </summary>
        private const string ChestOrderDescription =
            "Which chest an item goes to first, when more than one may take it: the rules ticked, "
            + "top to bottom. The first rule that tells two chests apart decides which comes first, "
            + "and the chest it puts first gets all it can take before the next one is touched. "
            + "Chests set up for it: a chest set up to take the item (Chest setups) before every "
            + "chest that isn't. ...the most specific setup: among those, one set up for that item "
            + "itself, then for a Gear kind, a family's member, a whole family, then biomes alone. "
            + "...the one holding the most of it: among those, the one already holding the most, so "
            + "each kind gathers in one chest. "
            + "These two only sort set-up chests among themselves, so they stay below \"Chests set "
            + "up for it\" and move with it. "
            + "My personal chests: the chests \"Which chests are yours\" counts (Personal quick "
            + "stack, below) before every other chest; at the top, a personal chest already "
            + "holding an item gets it before a set-up chest (while \"What set-up chests can't "
            + "fit goes on\" lets chests without a setup take what a setup takes at all). "
            + "Chests no rule tells apart go as before: those already holding it, then trophy "
            + "chests, then the nearest. "
            + "In the settings window (F1), drag a row by its handle (::) or use Up and Down, and "
            + "tick a row to switch it on. In this file: the rules' names in order, separated by "
            + "commas, a minus before one that's off (SetUp, Specific, Most, -Personal); a name left "
            + "out takes its usual place.";

        /// <summary>
        /// Binds every entry and fold in one pass. The last number given to each Bind or fold falls
        /// in bands: for example, the Quick stack fold is 990 and its entries are 989 to 986, and
        /// Which chests is 980 with 979 to 972. A new entry should take a number inside its fold's
        /// band. MineLeaveOthers (976) keeps to this even though it is bound in the personal
        /// section.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            // Enabled is taken as ModuleSettings already bound it, not bound again here.
            Enabled = settings.Enabled;

            // The shared chest and widget settings are bound before this module's own entries.
            // Range is registered with ChestSettings.Reaches below.
            ChestSettings.Bind(settings);
            WidgetSettings.Bind(settings);

            Key = settings.Bind("General", "QuickStackKey", new KeyboardShortcut(KeyCode.P),
                "Quick stack key", 989,
                "Puts what you carry into the chests nearby that already hold it (the rules below), with the inventory open or closed. Never while you type in chat, a sign, a map pin's name, or the search boxes of the game and most mods, or while a configuration manager's window (F1) is open.");
            // Tells the quick stack button that its key changed, so it can react to the new key.
            Key.SettingChanged += (sender, args) => { QuickStackButton.KeyChanged(); };

            ShowButton = settings.Bind("General", "Button", true,
                "Quick stack button beside the inventory", 988,
                "A button beside your inventory that does what the key does.");

            ButtonOffset = settings.Bind("General", "ButtonOffset", Vector2.zero,
                "Button position (offset)", 987,
                "Moves the button from its place beside the armor and weight boxes, in the inventory's own units: x to the right, y up. For when another mod puts something there.");

            WithChestOpen = settings.Bind("General", "WithChestOpen", true,
                "Quick stack while a chest is open", 986,
                "On: the key and the button work while a chest's window is open too, the open chest included. Off: they do nothing then (Place stacks still works).");

            // Allowed values run from 0 to 250. The value 0 means this mod has no range of its
            // own; ChestSettings.RangeOf resolves the range when Rules builds the chest rules.
            Range = settings.Bind("General", "Range", 0f,
                "Search radius (meters)", 979,
                "How far from you a chest may be for the quick stack, Place stacks and holding E. 0 (out of the box): the range in \"Chests (every mod)\". Another number: this mod's own range, in meters (at least 5), unless \"Use this range in every mod\" is on there.",
                new AcceptableValueRange<float>(0f, 250f));
            settings.MovedDefault(Range, 150f, 2);

            // Registers this mod's radius under a label, so the shared chest settings can tell
            // which mod reaches how far.
            ChestSettings.Reaches("StoreStash (quick stack, Place stacks, holding E)",
                "Search radius (meters)", Range);

            Chests = settings.Bind("General", "Chests", WhichChests.AnyChestICanOpen,
                "Which chests", 978,
                "AnyChestICanOpen: every chest you could open by hand (a friend's public chest too, never someone else's private chest or one behind a ward that isn't yours). OnlyChestsIBuilt: only chests, carts and ships you built. The world's own chests, gravestones, reserved chests (Reserve Stock) and a chest someone else has open are never used.");

            PersonalChests = settings.Bind("General", "PersonalChests", true,
                "Use my personal chests", 977,
                "On: your own personal chests (the game's Personal Chests you built, and chests you marked as yours) are quick stacked into like any other chest. Off: the quick stack key and button leave alone your Personal Chests and the chests you marked, each while the personal quick stack key counts that kind (Personal quick stack, below), so only it fills them; never every chest you built. Other players' personal chests are never used.");

            Carts = settings.Bind("General", "Carts", true,
                "Carts' chests", 975,
                "Quick stack uses the chests of carts nearby.");

            Ships = settings.Bind("General", "Ships", true,
                "Ships' chests", 974,
                "Quick stack uses the chests of ships nearby, but never one with someone else aboard: its chest belongs to the ship, and taking the chest over would take the ship's steering from them.");

            FarChests = settings.Bind("General", "ChestsBeyondReach", SwitchHere.FollowChestsEveryMod,
                "Chests beyond the server's reach", 973,
                ChestSettings.OwnBeyondReachDescription);

            LogChestProblems = settings.Bind("General", "LogChestProblems", SwitchHere.FollowChestsEveryMod,
                "Write chest problems to the log", 972,
                ChestSettings.OwnLogProblemsDescription);

            // Folds.Add returns a handle for the top Quick stack fold. The AddGroup calls below
            // pass it as their last argument to hang their groups under that fold. The handle
            // named which is used again further down to add MineLeaveOthers.
            var key = Folds.Add(settings, "General", "QuickStackUnfolded", "Quick stack", 990,
                new ConfigEntryBase[] { Key, ShowButton, ButtonOffset, WithChestOpen });
            var which = Folds.AddGroup(settings, "General", "WhichChestsUnfolded", "Which chests", 980,
                new ConfigEntryBase[] { Range, Chests, PersonalChests, Carts, Ships, FarChests, LogChestProblems }, key);

            OnlyWhereHeld = settings.Bind("General", "OnlyWhereHeld", true,
                "Only into chests that already hold the item", 969,
                "On: an item goes only to a chest that already holds some, as the game's own Place stacks does. Off: into any chest the rules allow, chests that hold it first, then the nearest. The key and the button only: Place stacks and holding E always put in only what the chest already holds, as the game's own do (trophies as their setting says).");

            Trophies = settings.Bind("General", "Trophies", TrophyChoice.AnyTrophyChest,
                "Trophies", 968,
                "AnyTrophyChest: every trophy goes to any chest that holds a trophy of any kind. LikeAnyItem: only to a chest holding that trophy. Never: trophies stay with you. SameBiomeTrophyChest: to a chest holding trophies from the same biome (a Troll trophy goes where your other Black Forest trophies are), else to any chest holding a trophy. SameBiomeTrophyChestOnly: only to a chest holding trophies from the same biome, else it stays with you. A trophy's biome is where its creature first lives (bosses: their own biome). A chest already holding that very trophy always comes first.");

            Hotbar = settings.Bind("General", "Hotbar", HotbarChoice.UnfavoritedOnly,
                "The hotbar (top row)", 967,
                "Off: the hotbar is left as it is. UnfavoritedOnly: what isn't a favorite goes, as from the other rows. EverythingButWorn: everything on it goes except what you're wearing or holding, favorites too. Rows below the inventory's own (EquipmentAndQuickSlots' equipment and quick slots, and its extra inventory rows if you use them) are never touched.");

            TopUpFirst = settings.Bind("General", "TopUpFirst", true,
                "Top up part-stacks before empty cells", 966,
                "On: the part-stacks in every chest that takes an item are filled before any empty cell is used, nearest chest first, within each step of \"Which chest first\" (below). Off: chest by chest, nearest first, as the game's own Place stacks fills one chest.");

            // The default is ChestOrderList's own default text. No acceptable-value list is given,
            // and ChestOrderDrawer.Draw draws the entry in the settings window.
            WhichChestFirst = settings.Bind("General", "ChestOrder", ChestOrderList.DefaultText,
                "Which chest first", 965, ChestOrderDescription, null, ChestOrderDrawer.Draw);
            // HintsOf may return null, so the name is hidden only when hints exist. The drawer
            // shows the rows, and the description starts with what the rule list means.
            ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(WhichChestFirst);
            if (hints != null)
            {
                hints.HideSettingName = true;
            }

            Folds.AddGroup(settings, "General", "WhatGoesWhereUnfolded", "What goes where", 970,
                new ConfigEntryBase[] { OnlyWhereHeld, Trophies, Hotbar, TopUpFirst, WhichChestFirst }, key);

            PlaceStacks = settings.Bind("General", "PlaceStacks", true,
                "Place stacks follows these rules", 949,
                "On: the chest window's Place stacks button puts in what the rules above allow: never your favorites or what you're wearing, the hotbar as set, trophies as set. Off: the game's own Place stacks.");

            HoldE = settings.Bind("General", "HoldE", true,
                "Holding E follows these rules", 948,
                "On: holding E at a chest stacks by the same rules as Place stacks. Off: the game's own.");

            ReservedByHand = settings.Bind("General", "ReservedByHand", false,
                "Place stacks and holding E leave reserved chests alone too", 947,
                "Off: by hand, a reserved chest (Reserve Stock) takes a Place stacks or a held E like any other: it's a choice made at that one chest. On: they do nothing at a reserved chest and say why. Quick stack to nearby chests leaves reserved chests alone either way. Reserve Stock's own setting of the same name also works.");

            Folds.AddGroup(settings, "General", "PlaceStacksUnfolded", "Place stacks and holding E", 950,
                new ConfigEntryBase[] { PlaceStacks, HoldE, ReservedByHand }, key);

            Message = settings.Bind("General", "Message", MessagePlace.TopLeft,
                "Message after a quick stack", 939,
                "A line such as \"34 items into 5 chests\": top left, in the middle of the screen, or not at all. With chest setups' \"Say where things went\" on, it says where things went instead (Chest setups, below), and with this off, those lines still show, top left. Place stacks and holding E say the game's own words.");

            SecondsPerExtraLine = settings.Bind("General", "MessageSecondsPerLine", 1f,
                "Seconds per extra line", 938,
                "Each line after the first keeps a message after a quick stack fully shown this much longer, before it fades as the game's own messages do; a one-line message is never held. Messages of several lines come from chest setups' \"Say where things went\". 0: the game's own timing.",
                new AcceptableValueRange<float>(0f, 5f));

            LongestOnScreen = settings.Bind("General", "MessageLongest", 10f,
                "Longest on screen (seconds)", 937,
                "The longest a message after a quick stack stays on screen, its fade included: the game's own fade takes 4 seconds, so a long message is held fully shown for at most this less 4.",
                new AcceptableValueRange<float>(4f, 30f));

            Sound = settings.Bind("General", "Sound", true,
                "Sound after a quick stack", 936,
                "The game's own sound of moving items when a quick stack moved anything.");

            LightUp = settings.Bind("General", "LightUp", true,
                "Light up the chests that received items", 935,
                "The chests a quick stack put something into glow for two seconds, so you can see where things went. On by default.");
            settings.MovedDefault(LightUp, false, 1);

            LightUpColor = settings.Bind("General", "LightUpColor", Gold,
                "Light-up color", 934,
                "The color those chests glow.");

            Folds.AddGroup(settings, "General", "MessagesUnfolded", "Messages and sounds", 940,
                new ConfigEntryBase[] { Message, SecondsPerExtraLine, LongestOnScreen, Sound, LightUp, LightUpColor }, key);

            OneStackKey = settings.Bind("General", "OneStackKey", new KeyboardShortcut(KeyCode.Mouse2),
                "One stack: key or button", 959,
                "With your inventory open, point at a stack and press this to quick stack just that stack, by the quick stack's own rules (the chests nearby, \"Only into chests that already hold the item\", chest setups, which chest first), even a favorite or a stack on your hotbar, leaving your other stacks of it with you. Only as much as the chests have room for goes. Never what you wear or hold. Mouse2 is the middle mouse button, which the game's inventory doesn't use. Another key or button works too, with keys held with it (Left Control + Mouse1 is Left Control + right-click, which then does only this); a plain left (Mouse0) or right (Mouse1) click stays the game's own, and the favorite and trash marks keep their right-click. Not a gamepad button: each already does something in the inventory. None: off.");

            OneStackWithChestOpen = settings.Bind("General", "OneStackWithChestOpen", true,
                "One stack while a chest is open", 958,
                "On: it works with a chest's window open too, the open chest included (it takes the stack if it may). Off: only with no chest open.");

            OneStackPersonalModifier = settings.Bind("General", "OneStackPersonalModifier", KeyCode.LeftAlt,
                "One stack: hold for your personal chests", 957,
                "Hold this with one stack's key or button to put that stack into your personal chests only, by the personal quick stack's rules (Personal quick stack, below); without it, one stack goes where the quick stack key would put it, as before. Not a key the one-stack key itself holds. With a right-click as the one-stack key, not the favorite or trash key, whose right-click marks. None: off.");

            Folds.AddGroup(settings, "General", "OneStackUnfolded", "One stack by a click", 960,
                new ConfigEntryBase[] { OneStackKey, OneStackWithChestOpen, OneStackPersonalModifier }, key);

            // Hidden from the settings window through its hints (Browsable false). It keeps a low
            // number so it sorts apart from the visible entries.
            HotbarNoteShown = settings.Bind("General", "HotbarNoteShown", false,
                "Hotbar note shown", 20,
                "Set by the mod the first time a quick stack puts away something from your hotbar and says so, so that it says so only once. Set it back to false to see the note again.");
            ModuleSettings.HintsOf(HotbarNoteShown).Browsable = false;

            // The section is resolved here, before SetupSettings.Bind runs below, so CarryOver
            // later looks for the old switches under the same section name that chest setups use.
            setupsSection = settings.SectionOf("Chest setups");
            // The default is 1, so a file without this entry reads as the old version and
            // CarryOverOnce runs once. On a fresh file it finds no old switches and only writes 2.
            settingsVersion = settings.Bind("General", "SettingsVersion", 1,
                "Settings version", 19,
                "Which version of StoreStash's settings the file holds (2: \"Which chest first\" in place of chest setups' three switches, from StoreStash 0.5.0 on). Kept by the mod; not shown in the settings window.");
            ModuleSettings.HintsOf(settingsVersion).Browsable = false;

            FavoriteModifier = settings.Bind(FavoritesPart, "FavoriteModifier", KeyCode.LeftShift,
                "Favorite: key held with a right-click", 899,
                "Hold it and right-click an item in your inventory to make its kind a favorite, or not: every item of that kind, whatever its quality, now and later. Favorites stay with you when you quick stack. None: marking is off (your favorites are kept).");

            Borders = settings.Bind(FavoritesPart, "Borders", true,
                "Favorite borders", 898,
                "A border around every favorite in your inventory.");

            BorderColor = settings.Bind(FavoritesPart, "BorderColor", Gold,
                "Favorite border color", 897,
                "The color of that border.");

            InChestWindows = settings.Bind(FavoritesPart, "InChestWindows", false,
                "Favorites in chest windows too", 896,
                "On: the border shows on favorites in a chest's window as well, and the right-click marks there too.");

            ImportHex = settings.Bind(FavoritesPart, "ImportHex", true,
                "Take in my HexQuickStackStorage favorites (once)", 895,
                "The first time the mod runs with this on, the favorites you had in HexQuickStackStorage (BepInEx\\config\\HexQuickStackStorage.favorites.txt, if it's there) become yours here too. That file is only read, and only ever once. Your favorites live in BepInEx\\config\\modprojects.marks.favorites.txt.");

            Folds.Add(settings, FavoritesPart, "FavoritesUnfolded", FavoritesPart, 900,
                new ConfigEntryBase[] { FavoriteModifier, Borders, BorderColor, InChestWindows, ImportHex });

            PersonalKey = settings.Bind(PersonalPart, "PersonalKey", new KeyboardShortcut(KeyCode.H),
                "Personal quick stack key", 849,
                "Puts what you carry into your personal chests nearby, and nowhere else: the chests counted below. Everything else follows the quick stack's own settings above: the search radius, carts' and ships' chests, trophies, the hotbar, part-stacks first, your favorites, while a chest is open, the message, the sound and the light-up. Never while you type. (Handyman's own key is H too, used only if its Key is set to OwnKey: then change one.)");
            // The type is written in full as StoreStash.PersonalButton because, inside this class,
            // the plain name PersonalButton means the property below, not the button type.
            PersonalKey.SettingChanged += (sender, args) => StoreStash.PersonalButton.TipChanged();

            PersonalButton = settings.Bind(PersonalPart, "PersonalButton", true,
                "Personal quick stack button beside the inventory", 848,
                "A button beside your inventory that does what the personal quick stack key does; on by default. With the quick stack button on too, the two share its place, a little smaller, this one below.");
            settings.MovedDefault(PersonalButton, false, 1);

            PersonalWhatGoes = settings.Bind(PersonalPart, "PersonalWhatGoes", PersonalItems.LikeQuickStack,
                "Personal quick stack: what goes in", 846,
                "LikeQuickStack: as \"Only into chests that already hold the item\" says for the quick stack key. WhatTheyHold: only what a chest of yours already holds. Anything: anything the quick stack may put away, into your chests that hold it first, then the nearest (a Personal Chest has only 6 cells).");
            // The personal button's tip depends on what goes in, so it is refreshed whenever that
            // choice changes.
            PersonalWhatGoes.SettingChanged += (sender, args) =>
            {
                StoreStash.PersonalButton.TipChanged();
            };
            // OnlyWhereHeld drives both buttons. It is the quick stack's own rule, and it is also
            // what PersonalOnlyWhereHeld returns while the personal choice is LikeQuickStack.
            OnlyWhereHeld.SettingChanged += (sender, args) =>
            {
                QuickStackButton.KeyChanged();
                StoreStash.PersonalButton.TipChanged();
            };

            PersonalGameChests = settings.Bind(PersonalPart, "PersonalGameChests", true,
                "Personal chests: the game's Personal Chests I built", 839,
                "The game's own Personal Chest (only the character who built it can open it) counts as one of your personal chests.");

            PersonalMarked = settings.Bind(PersonalPart, "PersonalMarked", true,
                "Personal chests: chests I marked as mine", 838,
                "A chest you marked as yours (the key below) counts as one of your personal chests, whoever built it.");

            PersonalBuilt = settings.Bind(PersonalPart, "PersonalBuilt", false,
                "Personal chests: every chest I built", 837,
                "Every chest, cart and ship you built with this character counts as one of your personal chests, marked or not, unless someone else marked it as theirs.");

            MineKey = settings.Bind(PersonalPart, "MineKey",
                new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
                "Mark a chest as mine: key", 799,
                "Pointing at a chest, or with its window open, marks it as yours, or takes your mark off. The mark is saved on the chest, so it lasts with the world, and friends on the pack see it. Anyone may mark a chest they could open by hand; a chest someone else marked stays theirs until they take their mark off. The mark belongs to this character, as the game's Personal Chests do.");

            // Bound in the personal section, but its number 976 places it among the Which chests
            // entries. It is joined to that fold further down rather than to a personal fold.
            MineLeaveOthers = settings.Bind(PersonalPart, "MineLeaveOthers", true,
                "Quick stack leaves chests others marked alone", 976,
                "On: the quick stack key and its button put nothing into a chest someone else marked as theirs (the personal key never counts one as yours). Place stacks and holding E at that chest still work: a choice made by hand at that one chest. Friends on the pack leave the chests you marked alone by their own copy of this setting, unless they still run HexQuickStackStorage (StoreStash stays off for them, and Hex doesn't read marks).");

            MineHoverLine = settings.Bind(PersonalPart, "MineHoverLine", true,
                "Show whose a marked chest is", 797,
                "Pointing at a marked chest shows a line: Yours, or whose it is.");

            MineColor = settings.Bind(PersonalPart, "MineColor", Gold,
                "Color of \"Yours\"", 796,
                "The color of the Yours line on a chest you marked.");

            MineKeyHint = settings.Bind(PersonalPart, "MineKeyHint", false,
                "The mark key in every chest's hover text", 798,
                "Pointing at a chest you could mark shows the key and what it would do: Mark as yours, or Unmark.");

            PersonalButtonOffset = settings.Bind(PersonalPart, "PersonalButtonOffset", Vector2.zero,
                "Personal button position (offset)", 847,
                "Moves the personal quick stack button from its place, in the inventory's own units: x to the right, y up.");

            // The personal-key fold and the mark fold are separate top folds. Which chests are
            // yours hangs under the personal-key fold, and the mark fold's handle is passed to
            // MineSettings.
            var stacker = Folds.Add(settings, PersonalPart, "PersonalStackerUnfolded", "Personal quick stack",
                850, new ConfigEntryBase[] { PersonalKey, PersonalButton, PersonalButtonOffset, PersonalWhatGoes });
            Folds.AddGroup(settings, PersonalPart, "PersonalWhichUnfolded", "Which chests are yours", 840,
                new ConfigEntryBase[] { PersonalGameChests, PersonalMarked, PersonalBuilt }, stacker);
            var marks = Folds.Add(settings, PersonalPart, "MineUnfolded", "Personal chests", 800,
                new ConfigEntryBase[] { MineKey, MineKeyHint, MineHoverLine, MineColor });
            // Adds an entry bound in the personal section to the General Which chests fold,
            // because it decides which chests the plain quick stack skips.
            Folds.AddTo(which, new ConfigEntryBase[] { MineLeaveOthers });

            MineSettings.Bind(settings, marks);

            // The other modules' settings are bound last. SetupSettings comes after setupsSection
            // was captured, and Rules asks it for the setup routing.
            SortSettings.Bind(settings);
            TrashSettings.Bind(settings);
            SetupSettings.Bind(settings);
            OverflowSettings.Bind(settings);
        }

        /// <summary>
        /// Builds the key quick stack's rules from the current values. The order text is parsed and
        /// reduced by Effective to the rules in force, and the player id is read once so every
        /// chest test in this rule set uses the same id.
        /// </summary>
        internal static StackRules Rules()
        {
            List<ChestOrder> order = ChestOrderList.Parse(WhichChestFirst.Value).Effective();
            return Rules(order, ChestClaims.PlayerId());
        }

        /// <summary>
        /// The casts from HotbarChoice and TrophyChoice into HotbarRule and TrophyRule convert by
        /// number, so the members of each pair of enums must stay in the same order. Personal gets
        /// a test only when the Personal rule is in the effective order; otherwise it stays null.
        /// The cast on null gives the conditional a type, which a lambda alone lacks. Skip is
        /// LeftAlone, which reads the settings at each call.
        /// </summary>
        private static StackRules Rules(List<ChestOrder> order, long me)
        {
            return new StackRules
            {
                Chests = new ChestRules
                {
                    Range = ChestSettings.RangeOf(Range),
                    OnlyBuiltByMe = Chests.Value == WhichChests.OnlyChestsIBuilt,
                    Skip = LeftAlone
                },
                Hotbar = (HotbarRule) Hotbar.Value,
                Trophies = (TrophyRule) Trophies.Value,
                TrophyBiome = TrophyBiomes.Reading(Trophies.Value),
                OnlyWhereHeld = OnlyWhereHeld.Value,
                TopUpFirst = TopUpFirst.Value,
                Keep = DrareVex.ItemMarks.Favorites.IsFavorite,
                LeaveOthersMarked = MineLeaveOthers.Value,
                Setups = SetupSettings.Routing(false),
                Order = order,
                Personal = order.Contains(ChestOrder.Personal)
                    ? (chest => Personal.Counts(chest, me))
                    : (Func<Container, bool>) null
            };
        }

        // Carries the version-1 switches into "Which chest first", once; the version is then 2.
        internal static void CarryOverOnce()
        {
            // Does nothing before Bind has run, or when the file already holds version 2 or
            // higher, so a repeated call only returns.
            if (settingsVersion == null || WhichChestFirst == null || settingsVersion.Value >= SettingsNow)
            {
                return;
            }
            try
            {
                // If CarryOver throws, for example when its own Save fails, the version is never
                // raised. The next start then finds version 1 and tries again.
                string carried = CarryOver(settingsVersion.ConfigFile, setupsSection, WhichChestFirst);
                // The version is raised even when nothing was carried, so the old switches are
                // looked for only once. Setting the value is what saves the file, hence the catch
                // below.
                settingsVersion.Value = SettingsNow;
                // An empty result means no old switch was off, and nothing is logged.
                if (carried.Length > 0)
                {
                    Module.Log.LogInfo("Settings from before StoreStash 0.5.0: chest setups' " + carried
                        + " carried into \"Which chest first\", which now orders the chests (Quick stack, What goes where); its rows are switched off to match.");
                }
            }
            catch (Exception e)
            {
                Module.Log.LogWarning("Settings from before StoreStash 0.5.0 were carried over, but the settings file couldn't be saved ("
                    + e.GetType().Name + ": " + e.Message + "); the next start finishes it.");
            }
        }

        // A switch left off turns its row off; the old switches are dropped from the file.
        internal static string CarryOver(ConfigFile file, string section, ConfigEntry<string> order)
        {
            Dictionary<ConfigDefinition, string> orphans = Orphans(file);
            // Returns empty when the file's unbound entries can't be reached or there is no order
            // entry, so the caller logs nothing.
            if (orphans == null || order == null)
            {
                return string.Empty;
            }
            ChestOrderList list = ChestOrderList.Parse(order.Value);
            List<string> carried = new List<string>();
            bool removed = false;
            foreach (var (name, rule) in OldSwitches)
            {
                ConfigDefinition definition = new ConfigDefinition(section, name);
                string text;
                if (orphans.TryGetValue(definition, out text))
                {
                    bool on;
                    if (bool.TryParse(text?.Trim(), out on) && !on && list.SetOn(rule, false))
                    {
                        carried.Add("\"" + OldName(rule) + "\" off");
                    }
                }
                // Each old key is dropped from the unbound entries whatever its value was. The |=
                // keeps a single removal from being lost, so the file is saved once after all
                // three keys are checked.
                removed |= orphans.Remove(definition);
            }
            if (carried.Count > 0)
            {
                // The order text is written back only when a row changed, so a list that is
                // already right isn't reformatted.
                order.Value = list.Format();
            }
            if (removed)
            {
                // Saving only after a removal lets the dropped keys vanish from the file. A file
                // with none of them isn't touched.
                file.Save();
            }
            return string.Join(", ", carried);
        }

        /// <summary>
        /// Rewrites the order text in its one readable form. PutRight returns null when there is
        /// nothing to rewrite, and then nothing is written. Any failure is logged, and the stored
        /// text is kept and still used.
        /// </summary>
        internal static void PutOrderRight()
        {
            try
            {
                string right = WhichChestFirst != null ? ChestOrderList.PutRight(WhichChestFirst.Value) : null;
                if (right != null)
                {
                    WhichChestFirst.Value = right;
                }
            }
            catch (Exception e)
            {
                Module.Log.LogWarning("\"Which chest first\" couldn't be written in the one way it reads ("
                    + e.GetType().Name + ": " + e.Message + "); the list works as it is.");
            }
        }

        /// <summary>
        /// Gives the name each old switch had, for the log line. Most, and any other rule, falls to
        /// the last name.
        /// </summary>
        private static string OldName(ChestOrder rule)
        {
            switch (rule)
            {
                case ChestOrder.Specific:
                    return "The most specific setup first";
                case ChestOrder.SetUp:
                    return "Set-up chests first";
            }
            return "The chest holding most of it first";
        }

        // The entries the file holds that nothing has bound.
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile file)
        {
            if (file == null)
            {
                return null;
            }
            return typeof(ConfigFile)
                .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(file, null) as Dictionary<ConfigDefinition, string>;
        }

        /// <summary>
        /// The plain click: where the key quick stack would put the stack, not into personal chests
        /// only.
        /// </summary>
        internal static StackRules OneStackRules(OneStack.Clicked clicked)
        {
            return OneStackRules(clicked, false);
        }

        // Only the clicked stack, even a favorite or one on the hotbar; trophies go even when set to Never.
        internal static StackRules OneStackRules(OneStack.Clicked clicked, bool personal)
        {
            var rules = personal ? PersonalRules() : Rules();
            rules.Pick = clicked.Picks;
            rules.Keep = null;
            rules.Hotbar = HotbarRule.EverythingButWorn;
            if (rules.Trophies == TrophyRule.Never)
            {
                rules.Trophies = TrophyRule.LikeAnyItem;
            }
            // The earlier Skip is copied into a local first, so the new lambda calls the old test
            // instead of itself. It keeps skipping whatever the chosen rules skipped, and also
            // skips a chest that is only being looked at.
            var lookedAt = rules.Chests.Skip;
            rules.Chests.Skip = (chest => (lookedAt != null && lookedAt(chest))
                || OneStack.LooksOnly(chest));
            return rules;
        }

        // Place stacks and holding E at one chest: only what it holds, reserved and marked chests included.
        internal static StackRules HandRules()
        {
            var rules = Rules();
            rules.OnlyWhereHeld = true;
            rules.Chests.Skip = null;
            rules.Chests.UseReserved = true;
            rules.LeaveOthersMarked = false;
            rules.Setups = SetupSettings.Routing(true);
            return rules;
        }

        // The personal quick stack: only the chests that count as yours.
        internal static StackRules PersonalRules()
        {
            var rules = Rules();
            var me = ChestClaims.PlayerId();
            rules.Chests.OnlyBuiltByMe = false;
            rules.Chests.Skip = VehicleLeftAlone;
            rules.OnlyWhereHeld = PersonalOnlyWhereHeld;
            rules.Filter = (chest, item) => Personal.Counts(chest, me);
            return rules;
        }

        /// <summary>
        /// LikeQuickStack follows the quick stack's own OnlyWhereHeld value, WhatTheyHold gives
        /// true, and Anything gives false.
        /// </summary>
        internal static bool PersonalOnlyWhereHeld
        {
            get
            {
                if (PersonalWhatGoes.Value != PersonalItems.LikeQuickStack)
                {
                    return PersonalWhatGoes.Value == PersonalItems.WhatTheyHold;
                }
                return OnlyWhereHeld.Value;
            }
        }

        /// <summary>
        /// A shortcut whose main key is None never fires. GetKeyDown is true only on the frame of
        /// the press, and every modifier must be held at that moment, which an empty modifier list
        /// always passes. Other keys held at the same time aren't checked.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut key)
        {
            return key.MainKey != KeyCode.None
                && ZInput.GetKeyDown(key.MainKey)
                && key.Modifiers.All(modifier => ZInput.GetKey(modifier));
        }

        // "P", "Left Control + P".
        internal static string KeyText(KeyboardShortcut key)
        {
            // Modifiers come first, then the main key. MineKey's default (H with Left Alt) reads
            // "Left Alt + H".
            return string.Join(" + ", key.Modifiers.Concat(new[] { key.MainKey }).Select(Spaced));
        }

        // "LeftControl" reads "Left Control"; "Alpha4" reads "4".
        internal static string Spaced(KeyCode code)
        {
            string text = code.ToString();
            // Only six-letter names such as Alpha0 to Alpha9 are cut to their digit, so a longer
            // name starting with Alpha keeps its text.
            if (text.StartsWith("Alpha") && text.Length == 6)
            {
                return text.Substring(5);
            }
            StringBuilder spaced = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                // A space goes before a capital that follows a non-capital. "UpArrow" reads "Up
                // Arrow", while digits never get a space, so "Mouse2" and "Keypad5" stay whole.
                if (i > 0 && char.IsUpper(text[i]) && !char.IsUpper(text[i - 1]))
                {
                    spaced.Append(' ');
                }
                spaced.Append(text[i]);
            }
            return spaced.ToString();
        }

        /// <summary>
        /// The old switches' keys in the chest-setups section, with the row each one maps to.
        /// CarryOver goes through them in this order, which is also the order of its log text.
        /// </summary>
        private static readonly (string Key, ChestOrder Rule)[] OldSwitches =
        {
            ("SetupFirst", ChestOrder.SetUp),
            ("SetupSpecificFirst", ChestOrder.Specific),
            ("SetupMostFirst", ChestOrder.Most)
        };

        /// <summary>
        /// The default for the light-up, favorite-border and "Yours" colors.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.78f, 0.2f, 1f);

        // Chests the quick stack leaves alone: vehicles switched off, your personal chests
        // when "Use my personal chests" is off, and a chest only being looked at.
        private static readonly Func<Container, bool> LeftAlone = chest =>
            VehicleLeftAlone(chest) ||
            !PersonalChests.Value && Personal.LeftToPersonalKey(chest, ChestClaims.PlayerId()) ||
            OneStack.LooksOnly(chest);

        // Carts' and ships' chests, when their settings are off.
        private static readonly Func<Container, bool> VehicleLeftAlone = chest =>
            (!Carts.Value && chest.GetComponentInParent<Vagon>() != null)
            || (!Ships.Value && chest.GetComponentInParent<Ship>() != null);
    }
}
