/*
 * Binds all of the mod's configuration entries into one ModuleSettings and attaches list pickers
 * to the setting entries typed as lists. Bind has to run before anything reads a property here,
 * because every property stays null until then. Bind stores the settings object and walks the
 * sections in a fixed order. Each Add takes a descending order number from a shared counter and,
 * while a fold is open, appends its entry to that fold's list. BeginFold resets the counter to the
 * section's top value and binds an "Unfolded" toggle whose drawer holds that same list, and
 * EndFold hands the toggle and the list on to Folds and closes the fold. StoneChoice and
 * StoneWears read the bound values later, on each call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex;
using DrareVex.Kit;
using UnityEngine;
using Catalogue = DrareVex.Catalogue;
using ListPicker = DrareVex.ListPicker;

namespace QuickFix;

/// <summary>
/// Static state only: a second call to Bind would rebind every property and restart the order
/// counter.
/// </summary>
internal static class Settings
{
    /// <summary>The section of the grinding wheel and the smith's anvil, and its title.</summary>
    internal const string PiecesPart = "Wheel and Anvil";
    /// <summary>
    /// PiecesPart is the section key in the config, while PiecesTitle is only the text shown on
    /// that section's fold toggle.
    /// </summary>
    internal const string PiecesTitle = "Grinding Wheel and Smith's Anvil";
    /// <summary>The section of the repairs at crafting stations (<see cref="NearStations"/>).</summary>
    internal const string NearPart = "Near stations";
    /// <summary>
    /// The two stone sections have no fixed title: StoneTitle and ItemTitle build it from the
    /// stone's name when called.
    /// </summary>
    internal const string StonePart = "Sharpening Stone";
    internal const string ItemPart = "Stone item";

    /// <summary>
    /// Set first thing in Bind. Add, BeginFold and EndFold dereference it, so calling them before
    /// Bind throws a NullReferenceException.
    /// </summary>
    private static ModuleSettings bound = null!;
    /// <summary>
    /// Shared descending counter. Each binding takes the current value and then lowers it by one.
    /// In the pieces fold, for example, Unfolded gets 900, PressE 899, Wheel 898, Anvil 897 and
    /// PlaceAnywhere 896.
    /// </summary>
    private static int order;
    /// <summary>
    /// Non-null only between BeginFold and EndFold. Outside that span, Add binds an entry without
    /// putting it into any fold.
    /// </summary>
    private static ConfigEntry<bool>? foldUnfolded;
    private static List<ConfigEntryBase>? foldSettings;

    /// <summary>
    /// Goes through OwnStone.NameNow, so a renamed stone gives a new title the next time this is
    /// called.
    /// </summary>
    internal static string StoneTitle() => OwnStone.NameNow();

    internal static string ItemTitle() => OwnStone.NameNow() + ": its name, recipe and stack";

    /// <summary>
    /// Not bound here: Bind copies it from the ModuleSettings it is given.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
    internal static ConfigEntry<string> MetalBars { get; private set; } = null!;
    internal static ConfigEntry<bool> RaiseCrafting { get; private set; } = null!;
    internal static ConfigEntry<bool> PressE { get; private set; } = null!;
    internal static ConfigEntry<WhatItRepairs> Wheel { get; private set; } = null!;
    internal static ConfigEntry<WhatItRepairs> Anvil { get; private set; } = null!;
    internal static ConfigEntry<bool> PlaceAnywhere { get; private set; } = null!;
    internal static ConfigEntry<bool> OnUse { get; private set; } = null!;
    internal static ConfigEntry<bool> NearStations { get; private set; } = null!;
    internal static ConfigEntry<bool> NearPieces { get; private set; } = null!;
    internal static ConfigEntry<float> NearDistance { get; private set; } = null!;
    internal static ConfigEntry<bool> Stone { get; private set; } = null!;
    internal static ConfigEntry<bool> GameStoneToo { get; private set; } = null!;
    internal static ConfigEntry<StoneShare> Share { get; private set; } = null!;
    internal static ConfigEntry<bool> Tools { get; private set; } = null!;
    internal static ConfigEntry<bool> Weapons { get; private set; } = null!;
    internal static ConfigEntry<bool> Armor { get; private set; } = null!;
    internal static ConfigEntry<bool> Shields { get; private set; } = null!;
    internal static ConfigEntry<bool> Other { get; private set; } = null!;
    internal static ConfigEntry<bool> MetallicToo { get; private set; } = null!;
    internal static ConfigEntry<string> Always { get; private set; } = null!;
    internal static ConfigEntry<string> Never { get; private set; } = null!;
    internal static ConfigEntry<StoneCost> Cost { get; private set; } = null!;
    internal static ConfigEntry<int> PerUse { get; private set; } = null!;
    internal static ConfigEntry<int> PerItem { get; private set; } = null!;
    internal static ConfigEntry<StoneTime> Time { get; private set; } = null!;
    internal static ConfigEntry<float> SecondsPerItem { get; private set; } = null!;
    internal static ConfigEntry<float> FlatSeconds { get; private set; } = null!;
    internal static ConfigEntry<OnCancel> Cancel { get; private set; } = null!;
    internal static ConfigEntry<bool> CancelOnMove { get; private set; } = null!;
    internal static ConfigEntry<bool> CancelOnStagger { get; private set; } = null!;
    internal static ConfigEntry<RepairLook> Look { get; private set; } = null!;
    internal static ConfigEntry<string> StoneName { get; private set; } = null!;
    internal static ConfigEntry<Color> Tint { get; private set; } = null!;
    internal static ConfigEntry<string> Recipe { get; private set; } = null!;
    internal static ConfigEntry<string> Station { get; private set; } = null!;
    internal static ConfigEntry<int> StationLevel { get; private set; } = null!;
    internal static ConfigEntry<int> Amount { get; private set; } = null!;
    internal static ConfigEntry<int> StackSize { get; private set; } = null!;

    internal static void Bind(ModuleSettings settings)
    {
        bound = settings;
        Enabled = settings.Enabled;
        // The two General entries are numbered 990 and 989. They sit outside any fold because
        // foldSettings is still null before the first BeginFold.
        order = 990;
        MetalBars = Add("General", nameof(MetalBars), "Copper, Tin, Bronze, Iron, Silver, BlackMetal, FlametalNew, Gold, Flametal",
            "Metal bars", "Gear counts as metallic when the recipe it's repaired by takes any of these, by the game's prefab names, separated by commas (the idols of the Forge of Potential never count). FlametalNew is today's Flametal, Gold is Bloodgold, Flametal is the old Ancient Metal. Add AxeHead1 and AxeHead2 to count Early Axes as metallic, Hook for the Grappling Hook.");
        RaiseCrafting = Add("General", nameof(RaiseCrafting), true,
            "Repairs raise Crafting", "On (the default): every repair of this mod raises your Crafting skill as the game's own repair does, by the share of full durability each item got back. Off: no skill from these repairs.");

        // The grinding wheel and the smith's anvil, which can repair on using them (E (Use) at the
        // piece itself).
        BeginFold(PiecesPart, PiecesTitle, 900);
        PressE = Add(PiecesPart, nameof(PressE), true,
            "Repair with the Use key", "On (the default): pressing the Use key (E) at a Grinding Wheel or Smith's Anvil repairs, in one go and to full, all the gear in your inventory, worn or not, that its setting below covers. Off: they do nothing, as in the game.");
        Wheel = Add(PiecesPart, nameof(Wheel), WhatItRepairs.NonMetallicGear,
            "What the Grinding Wheel repairs", "Non-Metallic Gear (the default): gear whose recipe takes no metal bar (\"Metal bars\" in General). Metallic Gear: gear whose recipe takes one. All: both. No station level is needed, and a Forge needn't be near.");
        Anvil = Add(PiecesPart, nameof(Anvil), WhatItRepairs.MetallicGear,
            "What the Smith's Anvil repairs", "Metallic Gear (the default), Non-Metallic Gear or All, as for the Grinding Wheel.");
        PlaceAnywhere = Add(PiecesPart, nameof(PlaceAnywhere), true,
            "Place them with no Forge near", "On (the default): the Grinding Wheel and the Smith's Anvil can be built anywhere, not only within 5 m of a Forge. Building them still needs a Workbench near, as in the game, and they still need 2 m of room from any other station extension. Placed away from a Forge, they don't raise its level.");
        EndFold();

        // Repair at a crafting station, on using it or on coming within a distance of it (once per stay).
        BeginFold(NearPart, NearPart, 800);
        OnUse = Add(NearPart, nameof(OnUse), false,
            "Repair on using a crafting station", "On: opening a crafting station repairs at once, to full, everything in your inventory the station itself can repair by the game's own rules (a Workbench its own gear, at its level). Off (the default): repair one item at a time with its Repair button, as in the game.");
        NearStations = Add(NearPart, nameof(NearStations), false,
            "Repair near crafting stations", "On: coming within \"Distance\" of a crafting station repairs, to full, everything it can repair by the game's own rules (its level, a roof and fire where it needs them). Once each time you come near. Off (the default): no repair from walking by.");
        NearPieces = Add(NearPart, nameof(NearPieces), false,
            "Repair near a Grinding Wheel or Smith's Anvil", "On: coming within \"Distance\" of a Grinding Wheel or Smith's Anvil repairs what its setting covers, once each time you come near. Off (the default): only the Use key does.");
        // The key is the literal "Distance", not the property name. In the same way, OnCancel,
        // Name and IconColor below use keys that differ from their properties. A saved value is
        // found by section and key, so changing a key drops what users had set.
        NearDistance = Add(NearPart, "Distance", 4f,
            "Distance (meters)", "How near a station, Grinding Wheel or Smith's Anvil you must come for the two settings above. 4 by default.", new AcceptableValueRange<float>(1f, 15f));
        EndFold();

        // Passes StoneTitle as a method group, which picks the Func overload so the title can be
        // computed rather than fixed.
        BeginFold(StonePart, StoneTitle, 700);
        Stone = Add(StonePart, nameof(Stone), true,
            "Repair with the stone", "On (the default): using the mod's own sharpening stone (its hotbar key, or a right-click in your inventory; its name, recipe and stack size are set in the next part of these settings) repairs your gear anywhere: one bar runs, and when it fills the repair lands, by the settings below. Pressing it again cancels. Off: it repairs nothing.");
        GameStoneToo = Add(StonePart, nameof(GameStoneToo), false,
            "The game's Sharpening Stone too", "On: the game's own Sharpening Stone repairs too, by every setting here, as the mod's stone does; a repair is paid with stones of the kind you used. Off (the default): the game's Sharpening Stone is only a material, as in the game.");
        Share = Add(StonePart, nameof(Share), StoneShare.Half,
            "How much it repairs", "How much of each item's full durability one repair gives back, never past full: 25%, 50% (the default), 75% or 100%.");

        // These five kind toggles become flag bits in StoneChoice. Always and Never are parsed
        // there as name lists.
        Tools = Add(StonePart, nameof(Tools), true,
            "Repairs tools", "The hammer, hoe, cultivator, pickaxes, scythe, snow shovel, serving tray and grappling hook; axes count as tools and as weapons.");
        Weapons = Add(StonePart, nameof(Weapons), true,
            "Repairs weapons", "Swords, maces, knives, spears, atgeirs, fists, bows, crossbows, staffs; axes count as weapons and as tools.");
        Armor = Add(StonePart, nameof(Armor), true,
            "Repairs armor", "Helmets, chest pieces, legs and capes, the clothes too.");
        Shields = Add(StonePart, nameof(Shields), true,
            "Repairs shields", "Every shield and buckler.");
        Other = Add(StonePart, nameof(Other), true,
            "Repairs other gear", "Anything else that wears and can be repaired, such as another mod's gear of a kind not above.");
        MetallicToo = Add(StonePart, nameof(MetallicToo), true,
            "Metallic gear too", "On (the default): metallic gear is repaired too. Off: only gear whose recipe takes no metal bar (\"Metal bars\" in General).");
        Always = Add(StonePart, nameof(Always), "",
            "Always repairs", "Items it always repairs, whatever their kind or metal, by the game's prefab names, separated by commas.");
        Never = Add(StonePart, nameof(Never), "",
            "Never repairs", "Items it never repairs, by the game's prefab names, separated by commas. This wins over everything above.");

        Cost = Add(StonePart, nameof(Cost), StoneCost.OneStone,
            "What a repair costs", "One stone used (the default). Or a share of a stone's durability, per use or per item repaired: the stone in use then wears like a tool, with its own durability bar, comes off its stack and keeps a cell of its own (a worn stone never stacks), and is used up at 0, the next stone carrying on. A share per item repairs the most worn gear your stones can pay for; a share per use needs the whole share.");
        // PerUse and PerItem are percentages kept between 1 and 100, so a share is never zero.
        PerUse = Add(StonePart, nameof(PerUse), 25,
            "Share per use (%)", "With \"A share of a stone's durability per use\": how much of one stone's durability each repair uses.", new AcceptableValueRange<int>(1, 100));
        PerItem = Add(StonePart, nameof(PerItem), 10,
            "Share per item (%)", "With \"A share of a stone's durability per item repaired\": how much of one stone's durability each item repaired uses.", new AcceptableValueRange<int>(1, 100));
        Time = Add(StonePart, nameof(Time), StoneTime.PerItem,
            "How long it takes", "Seconds per item (the default): the bar runs \"Seconds per item\" for each item it repairs. A flat time: \"Flat time\" whatever the number. The length is fixed when the bar starts.");
        SecondsPerItem = Add(StonePart, nameof(SecondsPerItem), 1f,
            "Seconds per item", "With \"Seconds per item\": the bar's length for each item. 1 by default.", new AcceptableValueRange<float>(0.1f, 10f));
        FlatSeconds = Add(StonePart, nameof(FlatSeconds), 5f,
            "Flat time (seconds)", "With \"A flat time\": the bar's length, whatever the number of items.", new AcceptableValueRange<float>(0.5f, 60f));
        Cancel = Add(StonePart, "OnCancel", OnCancel.StoneKept,
            "On cancel", "What a repair stopped before its bar fills costs: Stone kept, nothing repaired (the default), or Stone used, nothing repaired. An attack, a sprint, a jump, a dodge, pressing the stone again, losing the stone, a teleport, taking a ship's helm or losing your footing in water stop it; dying stops it at no cost.");
        CancelOnMove = Add(StonePart, nameof(CancelOnMove), false,
            "Moving cancels", "On: moving (autorun too) stops the repair. Off (the default): you can walk while it runs, as while equipping gear.");
        CancelOnStagger = Add(StonePart, nameof(CancelOnStagger), false,
            "Being staggered cancels", "On: being staggered by a hit stops the repair. Off (the default): it carries on, as equipping gear does.");
        Look = Add(StonePart, nameof(Look), RepairLook.EquipMotion,
            "While repairing", "What your character does while the bar runs: the equip motion (the default, as while equipping gear), the crafting pose of a workbench, or nothing. Other players see it too.");
        EndFold();

        BeginFold(ItemPart, ItemTitle, 600);
        StoneName = Add(ItemPart, "Name", "Whetstone",
            "Name", "The mod's own sharpening stone's name in your game, wherever the game shows it (Whetstone by default; at most 40 characters). Each player's game shows its own setting.");
        Tint = Add(ItemPart, "IconColor", new Color(1f, 0.8f, 0.5f, 1f),
            "Icon color", "The color its icon is tinted, so you can tell it from the game's Sharpening Stone at a glance. White shows the game's stone's icon as it is. On the ground it looks like the game's stone.");
        Recipe = Add(ItemPart, nameof(Recipe), "Stone:5",
            "Recipe", "What crafting it takes, by item prefab names, each with an amount after a colon, separated by commas (Stone:5, Flint:2; an amount left out is 1). A name the game doesn't know, an entry that can't be read, or the stone itself is left out and named in the log. Empty, or nothing usable: it can't be crafted. Stone:5 by default, the game's own stone's cost.");
        // Each of the four crafting settings, Recipe, Station, StationLevel and Amount, calls
        // OwnStone.RecipeChanged on change. StackSize gets no handler here.
        Recipe.SettingChanged += (_, _) => OwnStone.RecipeChanged();
        Station = Add(ItemPart, nameof(Station), "piece_stonecutter",
            "Station", "The crafting station it is made at, by its prefab name (piece_stonecutter by default, the Stonecutter; piece_workbench, forge, piece_artisanstation …). Empty: made by hand, from your inventory. A name the game doesn't know: it can't be crafted, so a typo never makes it free.");
        Station.SettingChanged += (_, _) => OwnStone.RecipeChanged();
        StationLevel = Add(ItemPart, nameof(StationLevel), 1,
            "Station level", "The station's level it needs (its upgrades). 1 by default.", new AcceptableValueRange<int>(1, 10));
        StationLevel.SettingChanged += (_, _) => OwnStone.RecipeChanged();
        Amount = Add(ItemPart, nameof(Amount), 1,
            "Stones made", "How many stones one craft makes. 1 by default.", new AcceptableValueRange<int>(1, 100));
        Amount.SettingChanged += (_, _) => OwnStone.RecipeChanged();
        StackSize = Add(ItemPart, nameof(StackSize), 20,
            "Stack size", "How many stones stack in one cell (20 by default, as the game's stone). While a share of a stone's durability is the cost, a worn stone still keeps a cell of its own. Lowered below a stack you have, that stack stays whole and takes no more until it's smaller.", new AcceptableValueRange<int>(1, 999));
        EndFold();

        // Binds the picker's own settings after every fold is closed, then gives five text entries
        // a picker each.
        ListPicker.PickerSettings.Bind(settings);
        // The metals picker has no filter (holds is null) and opens on the "Metals" family. Always
        // and Never only offer things that pass Repairable.
        ListPicker.Lists.Attach(MetalBars, ItemList("Gear counts as metallic when the recipe it's repaired by takes any of these.",
            null, new Catalogue.Selection(Catalogue.Pick.Family, "Metals", null, -1)));
        ListPicker.Lists.Attach(Always, ItemList(
            "Items the stone always repairs, whatever their kind or metal.", Repairable, null));
        ListPicker.Lists.Attach(Never, ItemList(
            "Items the stone never repairs: this wins over everything.", Repairable, null));
        ListPicker.Lists.Attach(Recipe, RecipeList());
        ListPicker.Lists.Attach(Station, StationList());
    }

    /// <summary>Gear the game can repair, for the stone's always and never lists.</summary>
    private static bool Repairable(ListPicker.Thing thing) =>
        thing.Item is not null && Gear.CanBeRepaired(thing.Item, out _);

    /// <summary>
    /// Offers only items, and leaves out the thing named QuickFix_SharpeningStone.
    /// </summary>
    internal static ListPicker.ListSpec RecipeList() => new()
    {
        Module = "Quick Fix",
        Kinds = new[] { ListPicker.ThingKind.Items },
        Format = RecipeFormat(),
        Holds = thing => thing.Item is not null && thing.Name != "QuickFix_SharpeningStone",
        Says = "What crafting the mod's own stone takes, each item with how many, in the order the crafting window shows them.",
        EmptyMeans = "it can't be crafted",
        OpensOn = new Catalogue.Selection(Catalogue.Pick.Family, "Stone and Minerals", null, -1),
        Warn = text => Module.Log?.LogWarning(text),
    };

    /// <summary>
    /// Comma or semicolon separate entries, and a colon marks an amount. An amount left out counts
    /// as 1, and the limits run from 1 up to RecipeText.MostOfOne. Unlike the station and item
    /// formats, whitespace is not set to separate entries here.
    /// </summary>
    internal static ListPicker.ListFormat RecipeFormat() => new()
    {
        Separators = ",;",
        Joiner = ", ",
        Amounts = true,
        AmountMarks = ":",
        NewAmount = 1,
        LeastAmount = 1,
        MostAmount = RecipeText.MostOfOne,
        AmountLeftOut = 1,
        AmountsAddUp = true,
        Ordered = true,
        IgnoreCase = true,
    };

    /// <summary>
    /// Holds only prefabs that OwnStone.IsStation accepts. Its Says text tells the user that only
    /// the first station listed counts.
    /// </summary>
    internal static ListPicker.ListSpec StationList() => new()
    {
        Module = "Quick Fix",
        Kinds = new[] { ListPicker.ThingKind.Pieces },
        Format = new ListPicker.ListFormat { Separators = ",;", WhitespaceSeparates = true, Joiner = ", ", Ordered = true },
        Holds = thing => OwnStone.IsStation(thing.Prefab),
        Says = "The crafting station the mod's own stone is made at: the first one listed counts.",
        EmptyMeans = "made by hand, from your inventory",
        OpensOn = new Catalogue.Selection(Catalogue.Pick.Category, "Crafting", null, -1),
        Warn = text => Module.Log?.LogWarning(text),
    };

    /// <summary>
    /// Shared by MetalBars, Always and Never. Unlike the recipe format, this list is not set as
    /// ordered and carries no amounts.
    /// </summary>
    private static ListPicker.ListSpec ItemList(string says, Func<ListPicker.Thing, bool>? holds, Catalogue.Selection? opensOn) => new()
    {
        Module = "Quick Fix",
        Kinds = new[] { ListPicker.ThingKind.Items },
        Format = new ListPicker.ListFormat { Separators = ",;", WhitespaceSeparates = true, Joiner = ", " },
        Holds = holds,
        Says = says,
        OpensOn = opensOn,
        Warn = text => Module.Log?.LogWarning(text),
    };

    /// <summary>What the stone repairs, by the settings.</summary>
    internal static StoneChoice StoneChoice()
    {
        // Starts from no kinds and ORs in one bit per toggle that is on. With only Tools and Armor
        // on, for example, the result is Tools | Armor. If all five are off, Kinds stays None.
        var kinds = GearKinds.None;
        if (Tools.Value) kinds |= GearKinds.Tools;
        if (Weapons.Value) kinds |= GearKinds.Weapons;
        if (Armor.Value) kinds |= GearKinds.Armor;
        if (Shields.Value) kinds |= GearKinds.Shields;
        if (Other.Value) kinds |= GearKinds.Other;
        // Built fresh from the current values on every call, so a changed setting counts from the
        // next call on. Always and Never are re-parsed by Rules.Names each time.
        return new StoneChoice
        {
            Kinds = kinds, MetallicToo = MetallicToo.Value, Always = Rules.Names(Always.Value), Never = Rules.Names(Never.Value),
        };
    }

    /// <summary>Whether the stone wears instead of being used up whole.</summary>
    internal static bool StoneWears => Stone.Value && Cost.Value != StoneCost.OneStone;

    /// <summary>
    /// Hands the current order to the binding and then lowers the counter. A null range leaves the
    /// value unrestricted. The last argument passes no custom drawer, unlike the fold toggle.
    /// </summary>
    private static ConfigEntry<T> Add<T>(string part, string key, T value, string name, string description, AcceptableValueBase? range = null)
    {
        // Returns the entry even when no fold is open; only the addition to a fold's list depends
        // on foldSettings.
        var entry = bound.Bind(part, key, value, name, order--, description, range, null);
        foldSettings?.Add(entry);
        return entry;
    }

    /// <summary>
    /// Wraps a fixed title in a lambda so both kinds of title go through one path.
    /// </summary>
    private static void BeginFold(string part, string title, int top) => BeginFold(part, () => title, top);

    private static void BeginFold(string part, Func<string> title, int top)
    {
        // Resets the counter so each section's entries sort below its toggle, independent of where
        // the previous section ended.
        order = top;
        var settings = new List<ConfigEntryBase>();
        // title() is evaluated once, here, for the toggle's display name. FoldDrawer.For receives
        // the Func itself and the list, which is still empty at this point.
        foldUnfolded = bound.Bind(part, "Unfolded", false, title(), order--,
            "Opens and closes this part of the settings in the window. It changes nothing else.", null, FoldDrawer.For(title, settings));
        // Stores that same list object, so the entries later appended by Add are the ones the
        // drawer holds. The toggle is bound before this assignment, which keeps it out of its own
        // list.
        foldSettings = settings;
    }

    private static void EndFold()
    {
        // Needs a matching BeginFold first, since both fields are read with null-forgiving
        // operators. The fold is registered against the General section.
        Folds.Add(foldUnfolded!, foldSettings!, bound.SectionOf("General"));
        // Clearing both fields keeps later Adds from joining a closed fold until the next
        // BeginFold.
        foldUnfolded = null;
        foldSettings = null;
    }
}
