/*
 * Declares the sorting options as BepInEx config entries and groups them for the settings display.
 * Bind must run once before any property is read, since each property starts as null. It binds
 * every entry under one section and hooks the sort key's change event. It then adds a fold
 * switched by the On entry, with two groups that between them list every other entry.
 */
using BepInEx.Configuration;
using DrareVex.Catalogue;
using DrareVex.Kit;
using UnityEngine;

namespace StoreStash;

/// <summary>The settings of sorting: the key and the buttons, the order, and what stays where it is.</summary>
internal static class SortSettings
{
    /// <summary>
    /// One string serves as the config section, as the master switch's display name, and as the
    /// fold's section and title.
    /// </summary>
    internal const string Part = "Sorting";

    /// <summary>
    /// Null until Bind assigns it; the private setters leave Bind as the only place these entries
    /// are set.
    /// </summary>
    internal static ConfigEntry<bool> On { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> Key { get; private set; } = null!;
    internal static ConfigEntry<SortKeyWithChest> KeyWithChest { get; private set; } = null!;
    internal static ConfigEntry<bool> Button { get; private set; } = null!;
    internal static ConfigEntry<Vector2> ButtonOffset { get; private set; } = null!;
    internal static ConfigEntry<bool> ChestButton { get; private set; } = null!;
    internal static ConfigEntry<Vector2> ChestButtonOffset { get; private set; } = null!;
    internal static ConfigEntry<SortOnOpenChoice> OnOpen { get; private set; } = null!;
    internal static ConfigEntry<bool> OthersMarked { get; private set; } = null!;
    internal static ConfigEntry<SortOrderChoice> Order { get; private set; } = null!;
    internal static ConfigEntry<string> Families { get; private set; } = null!;
    internal static ConfigEntry<bool> Merge { get; private set; } = null!;
    internal static ConfigEntry<SortFrom> From { get; private set; } = null!;
    internal static ConfigEntry<bool> KeepHotbar { get; private set; } = null!;
    internal static ConfigEntry<bool> KeepWorn { get; private set; } = null!;
    internal static ConfigEntry<bool> KeepFavorites { get; private set; } = null!;
    internal static ConfigEntry<bool> MergeFavorites { get; private set; } = null!;
    internal static ConfigEntry<bool> Sound { get; private set; } = null!;

    /// <summary>
    /// The numbers passed to each Bind call line up with the groups below: 689 to 682 lie under the
    /// group at 690, and 679 to 671 under the one at 680, all under the fold at 700.
    /// </summary>
    internal static void Bind(ModuleSettings settings)
    {
        On = settings.Bind(Part, "SortOn", true, Part, 699,
            "On: the sort key and buttons, and sorting a chest as it opens, by the settings below. Off: none of it.");
        // The default is the O key alone, with no modifier keys.
        Key = settings.Bind(Part, "SortKey", new KeyboardShortcut(KeyCode.O),
            "Sort key", 689,
            "With the inventory open: sorts your inventory, or the open chest (\"The key with a chest open\"). Never while you type.");
        // Subscribed on each call of Bind; every later change of the key calls
        // SortButtons.KeyChanged.
        Key.SettingChanged += (sender, args) => SortButtons.KeyChanged();
        KeyWithChest = settings.Bind(Part, "SortKeyWithChest", SortKeyWithChest.TheChest,
            "The key with a chest open", 688,
            "MyInventory: the key sorts your inventory. TheChest: the open chest (your inventory when it can't be sorted). Both: the chest, then your inventory.");
        Button = settings.Bind(Part, "SortButton", true,
            "Sort button beside the inventory", 687,
            "A button at the bottom right of your inventory that sorts it.");
        ButtonOffset = settings.Bind(Part, "SortButtonOffset", Vector2.zero,
            "Sort button position (offset)", 686,
            "Moves that button from its place, in the inventory's own units: x to the right, y up.");
        ChestButton = settings.Bind(Part, "SortChestButton", true,
            "Sort button in the chest window", 685,
            "A button left of an open chest's Place stacks that sorts the chest.");
        ChestButtonOffset = settings.Bind(Part, "SortChestButtonOffset", Vector2.zero,
            "Chest's sort button position (offset)", 684,
            "Moves that button from its place, in the chest window's own units: x to the right, y up.");
        OnOpen = settings.Bind(Part, "SortOnOpen", SortOnOpenChoice.Off,
            "Sort a chest as it opens", 683,
            "EveryChest: every chest you open is sorted first. ChestsIBuilt: only chests you built. Off: only by the key or a button. Never with MultiUserChest loaded.");
        OthersMarked = settings.Bind(Part, "SortOthersMarked", false,
            "...chests others marked too", 682,
            "On: a chest someone else marked as theirs is sorted as it opens too. Off: it is left as they keep it.");

        // PacksOrder has no case of its own in SortOrder.For, so it falls to that method's default
        // branch: family rank, member, biome, sub and explicit order, then name and the shared
        // tie-breaks.
        Order = settings.Bind(Part, "SortOrder", SortOrderChoice.PacksOrder,
            "Order", 679,
            "PacksOrder: by family (\"Families\" below), then within one by the world's progression. ByType: by the game's kinds of item. ByName, ByWeight (heaviest first), ByValue (most valuable first).");
        // The default names every family of Taxonomy.Families in catalogue order, joined by a
        // comma and a space; SortOrder.OrdersFrom appends any family a typed list leaves out, in
        // that same catalogue order.
        Families = settings.Bind(Part, "SortFamilies", string.Join(", ", Taxonomy.Families),
            "Families", 678,
            "The pack's order: the families in the order they go, separated by commas. A family left out goes after those named.");
        Merge = settings.Bind(Part, "SortMerge", true,
            "Merge part-stacks", 677,
            "Part-stacks of one thing are put together into as few stacks as they fill.");
        From = settings.Bind(Part, "SortFrom", SortFrom.Top,
            "Start from", 676,
            "Top: the sorted stacks start at the top left. Bottom: they end at the bottom right.");
        KeepHotbar = settings.Bind(Part, "SortKeepHotbar", true,
            "Keep the hotbar", 675,
            "Your hotbar (the top row) is left as it is when your inventory is sorted.");
        KeepWorn = settings.Bind(Part, "SortKeepWorn", true,
            "Keep what I wear", 674,
            "What you wear or hold stays in its cell.");
        KeepFavorites = settings.Bind(Part, "SortKeepFavorites", true,
            "Keep my favorites", 673,
            "Your favorites stay in their cells.");
        MergeFavorites = settings.Bind(Part, "SortMergeFavorites", true,
            "...but top them up", 672,
            "Part-stacks of a kept favorite are topped up where they lie. Off: a favorite is never merged.");
        Sound = settings.Bind(Part, "SortSound", true,
            "Sound", 671,
            "The game's own sound of moving items when a sort by the key or a button moved anything.");

        // The fold takes On as its switch, and both groups below are attached to it by being
        // passed this fold.
        Folds.Fold fold = Folds.Add(settings, Part, "SortUnfolded", Part, 700, On);
        // The two groups together list all seventeen entries besides On, each entry once: eight
        // here and nine in the next group.
        Folds.AddGroup(settings, Part, "SortKeysUnfolded", "The key and the buttons", 690,
            new ConfigEntryBase[] { Key, KeyWithChest, Button, ButtonOffset, ChestButton, ChestButtonOffset, OnOpen, OthersMarked }, fold);
        Folds.AddGroup(settings, Part, "SortHowUnfolded", "How it sorts", 680,
            new ConfigEntryBase[] { Order, Families, Merge, From, KeepHotbar, KeepWorn, KeepFavorites, MergeFavorites, Sound }, fold);
    }
}
