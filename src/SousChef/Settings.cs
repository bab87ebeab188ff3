/*
 * Registers the mod's configuration entries through a ModuleSettings object and exposes them as
 * static properties. The entries are grouped into folds that the settings window can open and
 * close. Bind must run first: it stores the ModuleSettings in a static field that Add, BeginFold
 * and EndFold all use. It then binds the hover, eject and slot folds, the Shift + E list fold, and
 * one fold per station kind, storing each kind's entries in a dictionary that Of reads. Each entry
 * bound through Add bumps either ListVersion or Version when it changes, so code holding an
 * earlier counter value can detect changes. Fold state (the running order value, the fold's
 * "Unfolded" toggle and the list collecting its entries) is shared by BeginFold, Add and EndFold,
 * so calls must go BeginFold, then the Adds, then EndFold.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using ListPicker = DrareVex.ListPicker;

namespace SousChef
{
    // The mod's settings, registered by its Module, rereadable at any time.
    internal static class Settings
    {
        /// <summary>
        /// Taken as is from the ModuleSettings rather than bound through Add, so it joins no fold
        /// and its changes don't count into Version.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<CountStyle> Style { get; private set; }
        internal static ConfigEntry<string> Label { get; private set; }
        internal static ConfigEntry<bool> ShowEmpty { get; private set; }
        internal static ConfigEntry<bool> FuelDoor { get; private set; }
        internal static ConfigEntry<Color> CookingColor { get; private set; }
        internal static ConfigEntry<Color> CookedColor { get; private set; }
        internal static ConfigEntry<Color> BurnedColor { get; private set; }
        /// <summary>
        /// Batch, Window and Margin apply only to stations whose per-kind Eject setting is the
        /// batch mode.
        /// </summary>
        internal static ConfigEntry<BatchKind> Batch { get; private set; }
        internal static ConfigEntry<float> Window { get; private set; }
        /// <summary>
        /// Kept between 1 and 60 seconds by its AcceptableValueRange; Window is kept between 1 and
        /// 120.
        /// </summary>
        internal static ConfigEntry<float> Margin { get; private set; }
        internal static ConfigEntry<bool> SkillAndBonus { get; private set; }
        internal static ConfigEntry<bool> MoreSlots { get; private set; }
        internal static ConfigEntry<ListPress> ListPresses { get; private set; }
        internal static ConfigEntry<ListStart> ListStartFrom { get; private set; }
        internal static ConfigEntry<string> ListAlso { get; private set; }
        internal static ConfigEntry<string> ListNever { get; private set; }
        internal static ConfigEntry<bool> ListSpit { get; private set; }
        internal static ConfigEntry<bool> ListIron { get; private set; }
        internal static ConfigEntry<bool> ListOven { get; private set; }
        internal static ConfigEntry<bool> ListFoundry { get; private set; }
        internal static ConfigEntry<bool> ListOther { get; private set; }
        internal static ConfigEntry<bool> ListSay { get; private set; }

        /// <summary>
        /// These names serve as config section names. HoverPart, EjectPart and SlotsPart are also
        /// reused as keys inside every station kind's section in BindKind, so "Stone Oven" holds
        /// keys "Hover", "Eject" and "Slots".
        /// </summary>
        internal const string HoverPart = "Hover";
        internal const string EjectPart = "Eject";
        internal const string SlotsPart = "Slots";
        internal const string OvenPart = "Stone Oven";
        internal const string SpitPart = "Cooking Station";
        internal const string IronPart = "Iron Cooking Station";
        internal const string FoundryPart = "Frost Foundry";
        internal const string OtherPart = "Other cooking stations";
        /// <summary>
        /// Add compares a setting's part against this string to decide which counter its changes go
        /// into, so renaming it moves nothing between counters as long as BindList keeps using the
        /// constant.
        /// </summary>
        internal const string ListPart = "Shift E";

        // Counts up each time a setting outside the Shift + E part changes.
        internal static int Version { get; private set; }

        // Counts up each time a setting of the Shift + E part changes.
        internal static int ListVersion { get; private set; }

        /// <summary>
        /// Reads the dictionary Bind fills for Oven, Spit, Iron, Foundry and Other; called before
        /// Bind, or with any other kind, the indexer throws KeyNotFoundException.
        /// </summary>
        internal static KindSettings Of(StationKind kind)
        {
            return kinds[kind];
        }

        internal static void Bind(ModuleSettings settings)
        {
            // Must be set before any BeginFold or Add call, because both call bound.Bind and
            // EndFold calls bound.SectionOf.
            bound = settings;

            Enabled = settings.Enabled;

            // The top values 900, 800, 700, 650 and then 600 down to 200 make the order value fall
            // from each fold to the next. This holds because each fold binds fewer entries than
            // the gap to the next top.
            BeginFold(HoverPart, "How the count shows", 900);
            Style = Add<CountStyle>(HoverPart, nameof(Style), CountStyle.PerState,
                "How the count shows",
                "A number per cook state (the default): 2+1+1/4 is 2 cooking, 1 cooked and " +
                "1 burned in a station of 4 slots, each number in its color. " +
                "One number, in its most urgent state's color: 4/4 in the burned color " +
                "while anything in it is burned, else in the cooked color while anything is " +
                "cooked, else in the cooking color. One number, no colors: 4/4.");
            Label = Add<string>(HoverPart, nameof(Label), SlotsPart,
                "Word before the count",
                "Shown before the count, as in \"Slots 2/4\". Empty: the count alone.");
            ShowEmpty = Add<bool>(HoverPart, nameof(ShowEmpty), true,
                "Show when empty",
                "On (the default): an empty station shows 0/4. Off: the count shows only " +
                "while something is in it.");
            FuelDoor = Add<bool>(HoverPart, nameof(FuelDoor), true,
                "On the fuel door too",
                "On (the default): the stone oven's and the Frost Foundry's fuel door shows " +
                "the count too, below the game's own fuel count. Off: only the door you put " +
                "food in shows it.");
            CookingColor = Add<Color>(HoverPart, nameof(CookingColor),
                new Color(1f, 0.81f, 0.4f),
                "Cooking color", "The color of the number of food still cooking.");
            CookedColor = Add<Color>(HoverPart, nameof(CookedColor), new Color(0.55f, 1f, 0.4f),
                "Cooked color",
                "The color of the number of food cooked and ready to take out.");
            BurnedColor = Add<Color>(HoverPart, nameof(BurnedColor), new Color(1f, 0.42f, 0.36f),
                "Burned color", "The color of the number of food burned.");
            EndFold();

            BeginFold(EjectPart, "How cooked food comes out", 800);
            // Everything is the default, so batches wait for the whole station unless the user
            // picks the close-together mode.
            Batch = Add<BatchKind>(EjectPart, nameof(Batch), BatchKind.Everything,
                "What counts as one batch",
                "For a station whose \"Eject cooked food\" is As a batch. Everything in it " +
                "(the default): nothing comes out until everything in it is cooked. " +
                "Food finishing close together: food that finishes cooking within " +
                "\"Batch window\" seconds of the food before it comes out together with it, " +
                "so food put in later doesn't hold back food put in earlier. " +
                "Either way a batch comes out before any of it would burn.");
            Window = Add<float>(EjectPart, nameof(Window), 5f,
                "Batch window (seconds)",
                "With \"Food finishing close together\": food finishing within this many " +
                "seconds of the food before it is one batch. 5 by default.",
                new AcceptableValueRange<float>(1f, 120f));
            Margin = Add<float>(EjectPart, nameof(Margin), 3f,
                "Seconds before burning",
                "A batch's cooked food comes out once any of it would burn within this many " +
                "seconds (3 by default), whatever of the batch is still cooking. Food the " +
                "game is about to burn comes out at its last moment whatever this says: " +
                "after a long frame, or when you come back to a station that was too far " +
                "away to keep cooking.",
                new AcceptableValueRange<float>(1f, 60f));
            SkillAndBonus = Add<bool>(EjectPart, nameof(SkillAndBonus), true,
                "Cooking skill and bonus",
                "On (the default): cooked food ejected by your game while you stand within " +
                "5 meters of the station raises your Cooking skill and may come with the " +
                "game's extra piece, as when you take it out yourself. The game that runs " +
                "a station's cooking ejects its food (as a rule the nearest player's), so " +
                "a friend's game decides this for food it ejects. Off: neither.");
            EndFold();

            BeginFold(SlotsPart, "More slots", 700);
            MoreSlots = Add<bool>(SlotsPart, nameof(MoreSlots), false,
                "More slots than the game's own",
                "Off (the default): a station can be given fewer slots than the game's own, " +
                "never more. On: more too. Friends without this mod, or with it switched " +
                "off, see only the game's own slots, and food in the extra slots waits, " +
                "uncooked, while one of their games runs the station; if a station is " +
                "removed or destroyed while one of their games runs it, the food in its " +
                "extra slots is lost. Turn it on when everyone who plays near your stations " +
                "has this mod on. Food in slots a station no longer has comes out at once.");
            EndFold();

            // BindList uses top 650, so the Shift + E fold sits between the Slots fold (700) and
            // the stone oven's (600).
            BindList();

            // The int argument is the game's own slot count shown in the Slots description (4, 2,
            // 5, 1 and 0 for Other). Only the Foundry passes burns false, so it gets no Burned
            // entry; only Oven and Other pass chimney true.
            kinds[StationKind.Oven] = BindKind(StationKind.Oven, OvenPart, OvenPart, 600, 4,
                "the food door's", "in layers above the oven's own four", true, true);
            kinds[StationKind.Spit] = BindKind(StationKind.Spit, SpitPart, SpitPart, 500, 2,
                "its", "along the spit, between its own two", true, false);
            kinds[StationKind.Iron] = BindKind(StationKind.Iron, IronPart, IronPart, 400, 5,
                "its", "along the bar, evenly with its own five", true, false);
            kinds[StationKind.Foundry] = BindKind(StationKind.Foundry, FoundryPart, FoundryPart, 300, 1,
                "the casting door's", "in layers above its own", false, false);
            // Other passes 0 own slots, so its Slots description reads "the station's own" instead
            // of a number. Its title differs from its section name.
            kinds[StationKind.Other] = BindKind(StationKind.Other, OtherPart,
                "Other cooking stations (other mods' and the world's)", 200, 0, "its",
                "by its own", true, true);
        }

        private static KindSettings BindKind(StationKind kind, string part, string title, int top,
            int own, string whose, string extrasWhere, bool burns, bool chimney)
        {
            // For the oven, own is 4, giving "the game's own (4)"; for Other, own is 0, giving
            // "the station's own".
            string theGames = own > 0 ? $"the game's own ({own})" : "the station's own";
            KindSettings values = new KindSettings();
            BeginFold(part, title, top);
            // The key is the shared HoverPart constant, but the section is this kind's part, so
            // each kind gets its own "Hover" entry.
            values.Hover = Add<bool>(part, HoverPart, true, "Count on hover",
                $"On (the default): {whose} hover text shows X/Y, X the food in it and " +
                $"Y its slots (\"How the count shows\" says how). Off: no count.");
            values.Eject = Add<EjectMode>(part, EjectPart, EjectMode.Off,
                "Eject cooked food",
                "Off (the default): cooked food stays in it until someone takes it out, as " +
                "in the game. The moment each is cooked: each comes out the moment it's " +
                "cooked. As a batch: the food comes out together once all of it is cooked, " +
                "or the moment any of it would burn (\"How cooked food comes out\" says what " +
                "a batch is). It comes out where the game puts what you take out, by the " +
                "game that runs the station's cooking: yours as a rule while you're the " +
                "nearest player to it, a friend's by their setting.");
            // Without burns, values.Burned is never assigned by this method, so callers must not
            // expect a Burned entry for the Foundry.
            if (burns)
            {
                values.Burned = Add<BurnedFood>(part, "Burned", BurnedFood.Ejected,
                    "Burned food",
                    "While \"Eject cooked food\" is on. Ejected too (the default): burned " +
                    "food (coal) comes out the moment it burns, freeing its slot. " +
                    "Left in it: it stays until someone takes it out.");
            }
            // The range limits the value to 0 through 20. 0 means the station keeps its own count;
            // for example, 6 on the iron station asks for six slots.
            values.Slots = Add<int>(part, SlotsPart, 0, "Number of slots",
                "0 (the default): " + theGames + ". Another number: this many on the " +
                "stations you built, for everyone with this mod, written into a station the " +
                "next time your game runs it (as a rule, while you're its nearest player); " +
                "nobody else's settings change it, and a station nobody built keeps its " +
                "own. More than the game's own only with \"More slots than the game's own\" " +
                "on, the extra food drawn " + extrasWhere +
                ". Food in a slot it no longer has comes out at once.",
                new AcceptableValueRange<int>(0, 20));
            // Bound only for kinds passed chimney true, so Chimney is left unassigned here for
            // Spit, Iron and Foundry.
            if (chimney)
            {
                values.Chimney = Add<bool>(part, "ChimneySmoke", true,
                    "Chimney smoke",
                    "On (the default): smoke rises from its chimney while its fire burns, " +
                    "as in the game. Off: none, at once and for every station of this kind, " +
                    "in your game only.");
            }
            // Only the display name depends on the kind; the key "FoodSmoke" is the same in every
            // section.
            values.FoodSmoke = Add<bool>(part, "FoodSmoke", true,
                kind == StationKind.Foundry ? "Smoke from the cast" : "Smoke from the food",
                "On (the default): what's in it smokes while it cooks, and burned food " +
                "smokes, as in the game. Off: neither, in your game only.");
            EndFold();
            // The returned object holds the entries themselves, so a caller reading
            // values.Slots.Value later sees the current setting.
            return values;
        }

        private static void BindList()
        {
            // Every entry in this fold uses ListPart, so all their changes go into ListVersion and
            // none into Version.
            BeginFold(ListPart, "What Shift + E puts on", 650);
            ListPresses = Add<ListPress>(ListPart, "Presses", ListPress.ShiftE,
                "Presses that follow the list",
                "Shift + E (the default): Shift + E at a station that follows the list puts " +
                "on only food from the list, picked in the game's own order; E alone puts " +
                "on food as in the game. E and Shift + E: both follow the list. Off: both " +
                "as in the game. Shift is the game's alternate key (Left Shift unless you " +
                "changed it; on a gamepad, the button the game uses with Use for its " +
                "alternate actions). Food you put on from the hotbar, and anything other " +
                "mods put on, is never refused by the list.");
            // The ShiftEDrawer.Draw drawer is passed through Add to bound.Bind, giving this entry
            // its own drawing in the settings window.
            ListStartFrom = Add<ListStart>(ListPart, "StartFrom", ListStart.Recipes,
                "Foods on the list",
                "As the recipes use them (the default): a raw food is on the list when the " +
                "game's recipes, crafting, cooking and fermenting alike, other mods' too, " +
                "and its stations use it cooked at least as often as raw (with the game's " +
                "own recipes, Deer Meat, Bear Meat and Raw Fish go on, Boar Meat, Lox Meat " +
                "and Wolf Meat stay in your bag). Every food: all of it, as the game. " +
                "No food: only \"Also put on\". Under the buttons: what it puts on now. " +
                "\"Also put on\" and \"Never put on\" change it.",
                drawer: ShiftEDrawer.Draw);
            // Both list strings default to empty. FoodFormat sets what separates and joins their
            // names, and FoodList sets what "none" means for an empty list.
            ListAlso = Add<string>(ListPart, "Also", string.Empty,
                "Also put on",
                "Raw foods the list puts on whatever \"Foods on the list\" says, separated " +
                "by commas; the Pick button picks them from pictures. A name, the game's " +
                "item name (RawMeat) or its $ token, any case.");
            ListNever = Add<string>(ListPart, "Never", string.Empty,
                "Never put on",
                "Raw foods the list never puts on: this wins over everything. " +
                "Separated by commas, as \"Also put on\".");
            ListSpit = Add<bool>(ListPart, "Spit", true,
                "At the cooking station",
                "On (the default): the cooking station (the wooden spit) follows the list.");
            ListIron = Add<bool>(ListPart, "Iron", true,
                "At the iron cooking station",
                "On (the default): the iron cooking station follows the list.");
            ListOven = Add<bool>(ListPart, "Oven", false,
                "At the stone oven",
                "Off (the default): E at the oven's food door puts in food as in the game. " +
                "On: it follows the list too.");
            ListFoundry = Add<bool>(ListPart, "Foundry", false,
                "At the Frost Foundry",
                "Off (the default): E at the Frost Foundry's casting door puts in a cast " +
                "as in the game. On: it follows the list too.");
            ListOther = Add<bool>(ListPart, "Other", false,
                "At other cooking stations",
                "Off (the default): other mods' cooking stations, and the world's own, " +
                "take food as in the game. On: they follow the list too.");
            ListSay = Add<bool>(ListPart, "Say", true,
                "Say when nothing is on the list",
                "On (the default): when the list leaves out every food you carry that " +
                "the station takes, a word says so in place of the game's own (no food to " +
                "cook, or what another station needs). Off: the game's own word.");
            EndFold();

            // Runs after EndFold has cleared the fold state, so anything bound from here on
            // through this class's Add would join no fold.
            ListPicker.PickerSettings.Bind(bound);
            // Each of the two list settings is attached with its own FoodList spec, differing only
            // in the sentence the picker shows.
            ListPicker.Lists.Attach(ListAlso,
                FoodList("Raw foods the list puts on whatever the recipes say."));
            ListPicker.Lists.Attach(ListNever,
                FoodList("Raw foods the list never puts on: this wins over everything."));
        }

        // A list of raw foods, as the picker shows and reads it.
        internal static ListPicker.ListSpec FoodList(string says)
        {
            // Holds admits a thing only when it has an Item and ShiftE.IsRawFood accepts its name.
            // Warn uses Module.Log?, so with no logger set the warning text is dropped rather than
            // throwing.
            return new ListPicker.ListSpec
            {
                Module = "Sous Chef", Kinds = new ListPicker.ThingKind[] { ListPicker.ThingKind.Items },
                Format = FoodFormat(),
                Holds = thing => thing.Item != null && ShiftE.IsRawFood(thing.Name),
                ShownNames = true,
                Says = says, EmptyMeans = "none",
                Warn = text => Module.Log?.LogWarning(text)
            };
        }

        internal static ListPicker.ListFormat FoodFormat()
        {
            // Either a comma or a semicolon splits the stored text, and ", " joins names when
            // writing it back. Case and spaces are ignored when names are compared, and
            // ShiftEList.Normal normalizes them.
            return new ListPicker.ListFormat
            {
                Separators = ",;", Joiner = ", ", IgnoreCase = true, IgnoreSpaces = true,
                Normal = ShiftEList.Normal
            };
        }

        // Binds one setting and counts its changes into the list's version when it belongs
        // to the Shift + E part, else into the stations' version; a setting bound between
        // BeginFold and EndFold joins that fold.
        private static ConfigEntry<T> Add<T>(string part, string key, T value, string name,
            string description, AcceptableValueBase range = null,
            Action<ConfigEntryBase> drawer = null)
        {
            // order-- passes the current value and then lowers it. For example,
            // BeginFold(HoverPart, ..., 900) gives the fold toggle 900, then Style gets 899, Label
            // 898, and so on.
            ConfigEntry<T> entry = bound.Bind(part, key, value, name, order--, description,
                range, drawer);
            // A plain string comparison against ListPart, so only entries whose part is exactly
            // ListPart count into ListVersion.
            if (part == ListPart)
                entry.SettingChanged += (sender, args) => ListVersion++;
            else
                entry.SettingChanged += (sender, args) => Version++;
            // foldSettings is null outside a BeginFold/EndFold pair, so an entry bound there is
            // registered normally but joins no fold.
            foldSettings?.Add(entry);
            return entry;
        }

        // A part the settings window can open and close.
        private static void BeginFold(string part, string title, int top)
        {
            // Resets the running order to this fold's top, so the toggle gets top and its entries
            // count down from top - 1.
            order = top;
            // The list is made before the drawer so that FoldDrawer.For receives the same list
            // that Add fills afterwards.
            List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
            // The toggle is bound straight through bound.Bind, not Add, so opening or closing a
            // fold changes neither counter. It is also not in its own fold's list.
            foldUnfolded = bound.Bind(part, "Unfolded", false, title, order--,
                "Opens and closes this part of the settings in the window. It changes nothing else.",
                null, FoldDrawer.For(title, entries));
            foldSettings = entries;
        }

        private static void EndFold()
        {
            // Registers the toggle together with its collected entries and the "General" section,
            // using the state BeginFold set up; EndFold without a preceding BeginFold would pass
            // nulls.
            Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));
            // Clearing both fields ends the fold, so a later Add outside a fold no longer appends
            // to this fold's list.
            foldUnfolded = null;
            foldSettings = null;
        }

        /// <summary>
        /// Bind assigns each kind through the indexer, so calling Bind again replaces the earlier
        /// KindSettings rather than throwing on duplicate keys.
        /// </summary>
        private static readonly Dictionary<StationKind, KindSettings> kinds =
            new Dictionary<StationKind, KindSettings>();
        private static ModuleSettings bound;
        /// <summary>
        /// Shared by BeginFold and Add; only BeginFold sets it, so entries bound after EndFold keep
        /// counting down from the last fold's values.
        /// </summary>
        private static int order;
        private static ConfigEntry<bool> foldUnfolded;
        private static List<ConfigEntryBase> foldSettings;
    }
}
