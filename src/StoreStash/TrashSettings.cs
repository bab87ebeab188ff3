using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Kit;
using UnityEngine;

namespace StoreStash;

/// <summary>
/// The trash in the inventory: items the player has marked as trash (by holding the trash modifier and right-clicking,
/// whatever their quality, now and later) have a border around their square, and a trash can beside the inventory
/// deletes them all (after a question, the player's choice). Your marks live in modprojects.marks.trash.txt, next to
/// StoreStash.cfg; on the first run HexQuickStackStorage's own file is read in, and only once.
/// </summary>
internal static class TrashSettings
{
    /// <summary>This part's place in StoreStash.cfg.</summary>
    internal const string Part = "Trash";

    /// <summary>A red, for the border.</summary>
    internal static readonly Color Red = new Color(0.9f, 0.18f, 0.12f, 1f);

    internal static ConfigEntry<bool> On { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> Modifier { get; private set; } = null!;
    internal static ConfigEntry<bool> Borders { get; private set; } = null!;
    internal static ConfigEntry<Color> BorderColor { get; private set; } = null!;
    internal static ConfigEntry<bool> InChestWindows { get; private set; } = null!;
    internal static ConfigEntry<bool> Button { get; private set; } = null!;
    internal static ConfigEntry<Vector2> ButtonOffset { get; private set; } = null!;
    internal static ConfigEntry<TrashAsk> Ask { get; private set; } = null!;
    internal static ConfigEntry<bool> Carried { get; private set; } = null!;
    internal static ConfigEntry<bool> CarriedKept { get; private set; } = null!;
    internal static ConfigEntry<bool> Message { get; private set; } = null!;
    internal static ConfigEntry<bool> ImportHex { get; private set; } = null!;

    /// <summary>
    /// Reads its numbers from the settings the framework made at startup, and keeps those numbers there.
    /// </summary>
    internal static void Bind(ModuleSettings settings)
    {
        // The Bind calls here pass an order number after the label; the numbers run down from 600,
        // so the fold at 600 comes first and each group's settings follow their own group header
        // (590, 580).
        On = settings.Bind(Part, "TrashOn", true, Part, 599,
            "On: trash marks and the trash can, by the settings below. Off: neither shows or works (your marks are kept).");
        // None: marking off (but the marks kept). The same key as the favorite key makes the right-click mark it.
        Modifier = settings.Bind(Part, "TrashModifier", KeyCode.LeftAlt,
            "Trash: key held with a right-click", 598,
            "Hold it and right-click an item in your inventory to mark its kind as trash, or not: every item " +
            "of that kind, whatever its quality, now and later. None: marking is off (your marks are kept). If " +
            "it's the same key as the favorite key, the right-click marks a favorite.");
        Borders = settings.Bind(Part, "TrashBorders", true, "Trash borders", 589,
            "A border around every item marked as trash, just inside a favorite's.");
        BorderColor = settings.Bind(Part, "TrashBorderColor", Red, "Trash border color", 588,
            "The color of that border.");
        InChestWindows = settings.Bind(Part, "TrashInChestWindows", false, "Trash marks in chest windows too", 587,
            "On: the border shows on marked items in a chest's window as well, and the right-click marks there " +
            "too. The trash can only ever deletes from your inventory.");
        Button = settings.Bind(Part, "TrashButton", true, "Trash can beside the inventory", 579,
            "A trash can above the armor box. A click deletes every item marked as trash from your inventory, " +
            "but never what's on the hotbar, what you wear or hold, a favorite or a quest item, whatever is " +
            "marked.");
        ButtonOffset = settings.Bind(Part, "TrashButtonOffset", Vector2.zero, "Trash can position (offset)", 578,
            "Moves the trash can from its place above the armor box, in the inventory's own units: x to the " +
            "right, y up.");
        // Ask is numbered 597, just under Modifier, so it sits with the top settings rather than
        // in the can's group.
        Ask = settings.Bind(Part, "TrashAsk", TrashAsk.Always, "Ask before deleting", 597,
            "Always: the can says what it would delete and waits for your yes. MoreThanOneStack: it asks only " +
            "when more than one stack would go. Never: it deletes at once. The question's \"Don't ask again\" " +
            "box sets this to Never.");
        Carried = settings.Bind(Part, "TrashCarried", true, "The can deletes an item you're carrying", 577,
            "On: carrying an item (picked up with a click, or split off) and clicking the can deletes just what " +
            "you carry, whether it's marked or not. Off: the can asks you to put it down first.");
        // This is read only when Carried lets the can take a carried item; with Carried off it has
        // nothing to decide.
        CarriedKept = settings.Bind(Part, "TrashCarriedKept", false, "...a carried favorite or hotbar item too", 576,
            "Off: a favorite, or an item from your hotbar or EquipmentAndQuickSlots' quick slots, is never " +
            "deleted, even carried to the can. On: carried, it can be. What you wear or hold, and a quest " +
            "item, never.");
        Message = settings.Bind(Part, "TrashMessage", true, "Message after deleting", 575,
            "A line top left, such as \"Deleted 3 kinds, 57 items\".");
        // The file named here is only read; the "once" in the label is a promise the import code
        // keeps, not this binding.
        ImportHex = settings.Bind(Part, "TrashImportHex", true,
            "Take in my HexQuickStackStorage trash marks (once)", 586,
            "The first time the mod runs with this on, the items you marked as trash in HexQuickStackStorage " +
            "(BepInEx\\config\\HexQuickStackStorage.junk.txt, if it's there) are marked here too. That file is " +
            "only read, and only ever once. Your marks live in BepInEx\\config\\modprojects.marks.trash.txt.");
        // The fold's own toggle carries On, Modifier and Ask, so those three stay visible when the
        // two groups below are folded away.
        Folds.Fold unfolded = Folds.Add(settings, Part, "TrashUnfolded", Part, 600, On, Modifier, Ask);
        // Both groups hang on the same top fold, so closing it hides the marks and the can
        // together.
        Folds.AddGroup(settings, Part, "TrashMarksUnfolded", "Marks", 590,
            new ConfigEntryBase[] { Borders, BorderColor, InChestWindows, ImportHex }, unfolded);
        Folds.AddGroup(settings, Part, "TrashCanUnfolded", "The trash can", 580,
            new ConfigEntryBase[] { Button, ButtonOffset, Carried, CarriedKept, Message }, unfolded);
    }
}
