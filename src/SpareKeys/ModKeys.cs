/*
 * Turns configuration settings and other key sources into Use records that say which key does what
 * and where it works. The static constructor fills a table of the pack's known keys through K,
 * keyed by module, a newline and the setting key, and Template reads that table for pack settings
 * while other mods' settings take their place from learned Whens lines. FromSetting parses the
 * stored key and puts its combo into Template's result. The other factories build Use records for
 * fixed window keys, game buttons a module takes over, Jötunn buttons, console binds and keys read
 * in a mod's code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpareKeys;

// What the keys of the pack's own modules do and where they work, and what they
// take off the base game while they do.
internal static class ModKeys
{
    /// <summary>
    /// Compared case-insensitively in PackModuleOf, where it marks the bundle whose sections each
    /// name a module before " - ".
    /// </summary>
    internal const string BundleId = "obtetia.drarevex";
    /// <summary>
    /// The single entry of takesMods for four keys; Template copies it onto a Use only when the key
    /// is over the game and its TakesModsWhen check passes.
    /// </summary>
    internal const string QuickSlots = "randyknapp.mods.equipmentandquickslots: Quick slot hotkey";

    /// <summary>
    /// Keyed by module + "\n" + setting key with ordinal comparison, so case matters; K writes
    /// through the indexer, so registering the same pair twice keeps the later entry instead of
    /// throwing.
    /// </summary>
    private static readonly Dictionary<string, Known> pack = new(StringComparer.Ordinal);

    /// <summary>
    /// The five control and alt key codes as ints, run through Combo.Sorted, shared as the
    /// StoppedBy list of several keys; keys registered without one get Combo.NoMods.
    /// </summary>
    internal static readonly int[] CtrlOrAlt = Combo.Sorted(new[]
    {
        KeyCode.LeftControl, KeyCode.RightControl,
        KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr
    }.Select(code => (int)code));

    /// <summary>
    /// Button names the two pointing setup keys list as taken; Template passes them on as
    /// TakesButtons because both keys are also over the game.
    /// </summary>
    private static readonly string[] WorldButtons =
    [
        "ToggleWalk", "AutoPickup", "GP", "Sit", "Use", "Hide", "Inventory", "Map",
        "OpenRadial", "OpenEmote", "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4",
        "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8",
    ];

    /// <summary>
    /// Shared by the sic and patrol keys, which both pass it with takesExactly.
    /// </summary>
    private static readonly string[] TameCommandTakes = [ "AutoRun" ];

    // Register a known key of the pack: where it works, what it takes off the game
    // while it does, and the settings of its module that switch it or move it.
    private static void K(string module, string key, Place place, string? note = null,
        bool held = false, bool overGame = false,
        string? onlyWhenKey = null, string? onlyWhenValue = null,
        string? altKey = null, string? altValue = null, Place? altPlace = null,
        string[]? takes = null, int[]? stoppedBy = null, bool takesExactly = false,
        Func<SettingRecord, bool>? onlyWhen = null, bool whileOff = false,
        string[]? takesMods = null, Func<SettingRecord, bool>? takesModsWhen = null)
    {
        // Built the same way as the lookups in WorksWhileOff, PackPlace and Template, so a change
        // to the separator must be made in all four; a null note becomes empty so WithNote can
        // skip it.
        pack[module + "\n" + key] = new Known
        {
            TakesMods = takesMods,
            TakesModsWhen = takesModsWhen,
            Place = place, Note = note ?? string.Empty, Held = held,
            OverGame = overGame,
            OnlyWhenKey = onlyWhenKey, OnlyWhenValue = onlyWhenValue, OnlyWhen = onlyWhen,
            AltKey = altKey, AltValue = altValue, AltPlace = altPlace,
            Takes = takes, StoppedBy = stoppedBy ?? Combo.NoMods,
            TakesExactly = takesExactly, WhileOff = whileOff
        };
    }

    // Keys of one module that stand aside for another of its keys: each line the
    // owner and its setting, then the other setting it stands aside for.
    private static readonly string[][] standsAside =
    [
        [ "pack:House Trained", "GroundReturnKey", "RideOnKey" ],
        [ "pack:House Trained", SaddleBagE, "RideOnKey" ],
    ];

    // Whether a stands aside for b: the same owner, and the table lists the pair.
    internal static bool StandsAside(Use a, Use b) =>
        a != null && b != null
        && a.OwnerId == b.OwnerId
        && standsAside.Any(each => each[0] == a.OwnerId
            && (each[1] == a.Detail || each[1] == a.What)
            && each[2] == b.Detail);

    // Whether one is left here: a module's own setting decides when it says Always,
    // Never or false, otherwise the shared setting does.
    internal static bool LeavesOneHere(string own, string shared)
    {
        // Example: own "Always" returns true whatever shared holds; own "never" returns false,
        // since both tests ignore case.
        if (string.Equals(own, "Always", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(own, "Never", StringComparison.OrdinalIgnoreCase)
            || string.Equals(own, "false", StringComparison.OrdinalIgnoreCase)) return false;
        // Any other own value, empty or null included, defers to shared: shared "FALSE" gives
        // false, while a null or missing shared value gives true.
        return !string.Equals(shared, "false", StringComparison.OrdinalIgnoreCase);
    }

    // A sibling's setting in the same pack folder.
    internal static string PartValue(SettingRecord record, string part, string key) =>
        record.Elsewhere(PartValueSection(record.Section, part), key);

    /// <summary>
    /// Swaps the last part of a section name for part, keeping the folder in front of the first " -
    /// ". Example: "Storage - Chests" with part "Crafting" gives "Storage - Crafting"; a section
    /// whose folder is "General" gives just "Crafting".
    /// </summary>
    internal static string PartValueSection(string section, string part)
    {
        string source = section ?? string.Empty;
        // cut must be above zero, so a name that starts with " - " or has no dash is taken whole
        // as the folder.
        int cut = source.IndexOf(" - ", StringComparison.Ordinal);
        string folder = cut > 0 ? source.Substring(0, cut) : source;
        return string.Equals(folder, "General", StringComparison.Ordinal)
            ? part : folder + " - " + part;
    }

    /// <summary>
    /// Exposes the table's keys in their joined module + "\n" + key form.
    /// </summary>
    internal static IEnumerable<string> PackKeys => pack.Keys;

    // Whether a key of the pack still works while its module is switched off.
    internal static bool WorksWhileOff(string module, string key) =>
        pack.TryGetValue(module + "\n" + key, out Known known) && known.WhileOff;

    /// <summary>
    /// Returns null for a pair that was never registered, unlike Template, which falls back to
    /// Place.Anywhere.
    /// </summary>
    internal static Place PackPlace(string module, string key) =>
        pack.TryGetValue(module + "\n" + key, out Known known) ? known.Place : null;

    /// <summary>
    /// Runs once before the class is first used, after every static field initializer has run in
    /// textual order, so RidingAtNothing, declared further down, is already set when it is read
    /// below.
    /// </summary>
    static ModKeys()
    {
        // Each window place is built once and reused, as the open key's place and again for the
        // keys that work inside that window.
        Place cartWindow = Place.Window("Add to Cart's window");
        Place outfitterWindow = Place.Window("Outfitter's window");
        Place armorStand = Place.Aim(new[] { "an armor stand" });

        // Or joins two places, here the world without the build menu and the cart's own window.
        K("Add to Cart", "OpenKey", Place.NoBuildMenu.Or(cartWindow));
        K("Bar None", "ReachKey", Place.Holding(new[] { "anything but a build tool" }),
            "held, to reach through pieces", held: true);
        // This is the only registration with whileOff, so WorksWhileOff and Template's SwitchedOff
        // treat it alone as working while its module is off.
        K("Craft from Chests", "ToggleKey", Place.World.Also(Where.Inventory, null), whileOff: true);
        K("Craft from Chests", "FillKey", Place.Aim(new[]
            { "a smelter", "the hot tub", "a fire", "a cooking station", "a shield generator", "a ballista" }),
            "held while pressing the game's use", held: true);
        K("Grounded", "Key", Place.Holding(new[] { "a build tool" }).Also(Where.Inventory, null).Also(Where.Map, null),
            "held while placing a rug", held: true);
        // Template leaves this key out unless the module's sibling setting "Key" reads exactly
        // "OwnKey".
        K("Handyman", "OwnKey", Place.Holding(new[] { "the hammer", "another mod's build tool" }),
            "while \"Key\" is OwnKey", onlyWhenKey: "Key", onlyWhenValue: "OwnKey");
        K("Hoarstone", "ShowKey", Place.World.Also(Where.Inventory, null).Also(Where.Map, null));
        K("Item Stand Icons", "HoldKey", Place.Anywhere, "held, to show the marks", held: true);
        K("Outfitter", "WindowKey", Place.NoBuildMenu.Also(Where.Inventory, null).Or(outfitterWindow));
        K("Outfitter", "PickKey", Place.Inventory.At(new[] { "an item" }),
            "held with a click on a cell, to pick what you carry for saving", held: true);
        K("Outfitter", "HighlightKey", outfitterWindow, "held with a left click on a cell", held: true);
        // Marked over the game with no takes list, so the Use gets OverGame but TakesButtons stays
        // null.
        K("Outfitter", "EquipKey", armorStand, overGame: true);
        K("Outfitter", "SaveKey", armorStand, overGame: true);
        K("Outfitter", "PersonalKey", armorStand, overGame: true);
        // Kept only while the sibling "ChangePose" reads the exact string "true"; other spellings
        // such as "True" leave it out.
        K("Outfitter", "PoseKey", armorStand, "while \"Change a marked stand's pose\" is on", overGame: true,
            onlyWhenKey: "ChangePose", onlyWhenValue: "true");
        K("Portion Control", "AllButOneKey", Place.OverInventory("the split window"));
        K("Portion Control", "MaxWeightKey", Place.OverInventory("the split window"));
        K("Reserve Stock", "Key", Place.Aim(new[] { "a container" }), overGame: true);
        K("Spare Keys", "OpenKey", Place.NoBuildMenu.Or(Place.Window("Spare Keys' window")));
        // Both hint keys are ignored together with control or alt through the shared StoppedBy
        // list.
        K("Spare Keys", "HintsHideKey", Place.World, stoppedBy: CtrlOrAlt);
        K("Spare Keys", "HintsGeneralHideKey", Place.World, stoppedBy: CtrlOrAlt);
        K("StoreStash", "QuickStackKey", Place.World.Also(Where.Inventory, null));
        K("StoreStash", "PersonalKey", Place.World.Also(Where.Inventory, null));
        K("StoreStash", "MineKey", Place.Aim(new[] { "a container" }).Or(Place.OverInventory("a chest open")));
        K("StoreStash", "OneStackKey", Place.Inventory.At(new[] { "an item" }));
        K("StoreStash", "FavoriteModifier", Place.Inventory.At(new[] { "an item" }),
            "held with a right-click, to mark a favorite", held: true);
        K("StoreStash", "TrashModifier", Place.Inventory.At(new[] { "an item" }),
            "held with a right-click, to mark trash", held: true, onlyWhenKey: "TrashOn", onlyWhenValue: "true");
        K("StoreStash", "SetupKey", Place.Aim(new[] { "a container" }).Or(Place.OverInventory("a chest open")),
            onlyWhenKey: "SetupOn", onlyWhenValue: "true");
        K("StoreStash", "SetupCopyKey", Place.OverInventory("a chest open"), onlyWhenKey: "SetupOn", onlyWhenValue: "true");
        K("StoreStash", "SetupPasteKey", Place.OverInventory("a chest open"), onlyWhenKey: "SetupOn", onlyWhenValue: "true");
        // Any value other than exactly "false", a missing one included, lets the two pointing keys
        // take the quick slot setting.
        Func<SettingRecord, bool> pointingFirst = record => record.Sibling("SetupPointingBeforeQuickSlots") != "false";
        // Its takes list only reaches the Use because overGame is set; without it Template drops
        // both Takes and TakesMods.
        K("StoreStash", "SetupCopyKeyPointing", Place.Aim(new[] { "a container" }), overGame: true,
            onlyWhenKey: "SetupOn", onlyWhenValue: "true", takes: WorldButtons,
            takesMods: new[] { QuickSlots }, takesModsWhen: pointingFirst);
        K("StoreStash", "SetupPasteKeyPointing", Place.Aim(new[] { "a container" }), overGame: true,
            onlyWhenKey: "SetupOn", onlyWhenValue: "true", takes: WorldButtons,
            takesMods: new[] { QuickSlots }, takesModsWhen: pointingFirst);
        K("StoreStash", "OneStackPersonalModifier", Place.Inventory.At(new[] { "an item" }),
            "held with the one-stack key, for your personal chests", held: true);
        K("StoreStash", "SortKey", Place.Inventory, onlyWhenKey: "SortOn", onlyWhenValue: "true");
        K("StoreStash", "OverflowKey", Place.World.Also(Where.Inventory, null), onlyWhenKey: "OverflowOn", onlyWhenValue: "true");

        Place terrainPicked = Place.NoBuildMenu.With(new[] { "a terrain tool" });
        Place terrainHeld = Place.Holding(new[] { "a terrain tool" });
        K("Terraformer", "RadiusKey", terrainHeld, "held with the wheel", held: true);
        K("Terraformer", "SharpnessKey", terrainHeld, "held with the wheel", held: true);
        Func<SettingRecord, bool> undoFirst = record => record.Sibling("UndoBeforeQuickSlots") != "false";
        // An empty takes array rather than null, so TakesButtons is set but names no button, while
        // TakesMods still depends on undoFirst.
        K("Terraformer", "ResetKey", terrainPicked, overGame: true, takes: new string[0],
            takesMods: new[] { QuickSlots }, takesModsWhen: undoFirst);
        K("Terraformer", "UndoKey", terrainPicked, overGame: true, takes: new string[0],
            takesMods: new[] { QuickSlots }, takesModsWhen: undoFirst);
        K("Terraformer", "StraightenKey", terrainPicked, "a square tool picked");
        // Registers FlattenKey1, FlattenKey2 and FlattenKey3 with the same place and note.
        for (int number = 1; number <= 3; number++)
            K("Terraformer", "FlattenKey" + number, terrainHeld, "held while flattening", held: true);
        K("Terraformer", "PaintOnlyKey", terrainPicked, "held while painting", held: true);
        K("Terraformer", "TreePreviewKey", Place.NoBuildMenu.With(new[] { "the cultivator" }),
            "held, a sapling picked", held: true);
        K("Terraformer", "PreviousTreeKey", Place.NoBuildMenu.With(new[] { "the cultivator" }), "while the grown tree shows");
        K("Terraformer", "NextTreeKey", Place.NoBuildMenu.With(new[] { "the cultivator" }), "while the grown tree shows");
        K("Terraformer", "WidthKey", terrainHeld, "held with the wheel", held: true);

        K("PowerWheel", "OwnKey", Place.Walking.With(new[] { "anything but a build tool" }),
            onlyWhenKey: "Key", onlyWhenValue: "OwnKey");

        // Shared by the station key and the link key, so both aim at the same kinds of station.
        string[] stations = { "a smelter", "a fermenter", "a shield generator", "a cooking station", "a ballista", "a beehive", "a sap collector" };
        K("Topper-Upper", "LightKey", Place.Aim(new[] { "a fire", "the hot tub" }), overGame: true);
        K("Topper-Upper", "StationKey", Place.Aim(stations), overGame: true);
        // Not over the game, so Template gives this key no TakesButtons.
        K("Topper-Upper", "LinkKey", Place.Aim(stations).Or(Place.World.At(new[] { "anything but a container" })),
            "to link a station, and while linking to end it");

        // The same item place serves the key held over an item and the ignore key.
        Place overItem = Place.Inventory.At(new[] { "an item" })
            .Or(Place.OverWorld("the build menu").At(new[] { "an item" }));
        Place everywhere = Place.World.Also(Where.Inventory, null).Also(Where.Map, null).Also(Where.Menu, null);
        // When the sibling "When" reads "ToggledByKey", Template uses everywhere instead, marks
        // the Use as not held and shows the place without this note.
        K("Use Case", "Key", overItem, "held", held: true,
            altKey: "When", altValue: "ToggledByKey", altPlace: everywhere);
        K("Use Case", "PinKey", everywhere);
        K("Use Case", "IgnoreKey", overItem, "while its panel shows");

        K("House Trained", "FollowSaddleKey", Place.Aim(new[] { "a tame" }), "at a saddle", overGame: true);
        // Kept only while "GroundReturn" is "true"; it takes auto-run and use exactly and is
        // stopped by control or alt.
        K("House Trained", "GroundReturnKey", Place.Aim(new[] { "a tame", "a saddle" }),
            "on a tame off a Hoarstone's ground", overGame: true,
            onlyWhenKey: "GroundReturn", onlyWhenValue: "true",
            takes: new[] { "AutoRun", "Use" }, stoppedBy: CtrlOrAlt, takesExactly: true);
        K("Nap Time", "NapKey", Place.Aim(new[] { "a bed" }), "at your own bed, by day, to pick a nap", overGame: true);
        K("Grand Entrance", "Key", Place.Walking.With(new[] { "anything but a build tool" }).At(new[] { "a door" }),
            "on a door of a listed kind", overGame: true);

        // Shared by the ride-on and ride-off keys, which both take these two buttons exactly.
        string[] rideTakes = { "GP", "Use" };
        Place atSaddle = new Place(Where.World, null, new[] { "on foot" }, new[] { "a saddle" });
        // With the sibling "RideAnywhere" at "false" the place narrows to atSaddle, and the Use's
        // When shows that place without the note.
        K("House Trained", "RideOnKey", new Place(Where.World, null, new[] { "on foot" }, new[] { "a tame", "a saddle" }),
            "anywhere on a saddled tame you may ride", overGame: true,
            onlyWhenKey: "RideKeys", onlyWhenValue: "true",
            altKey: "RideAnywhere", altValue: "false", altPlace: atSaddle,
            takes: rideTakes, takesExactly: true);
        // RidingAtNothing is a static field declared below; its initializer has already run by
        // now.
        K("House Trained", "RideOffKey", RidingAtNothing, overGame: true,
            onlyWhenKey: "RideKeys", onlyWhenValue: "true", takes: rideTakes, takesExactly: true);
        K("House Trained", "RidePowerKey", Place.Riding,
            "unless PowerWheel watches the same key: then its hold opens the wheel, a tap uses the power", overGame: true,
            onlyWhenKey: "RideKeys", onlyWhenValue: "true", takes: new[] { "GP" }, takesExactly: true);
        // Kept only while "EggsAround" is "true"; it is held, and not over the game, so it takes
        // no buttons.
        K("House Trained", "EggsKey", Place.Aim(new[] { "an egg" }), "held while E picks one up", held: true,
            onlyWhenKey: "EggsAround", onlyWhenValue: "true");

        Place atWild = Place.Walking.With(new[] { "anything but a build tool" }).At(new[] { "a wild creature" });
        // When "SicHeelAnywhere" is "true", the place widens to also cover pointing at nothing.
        K("House Trained", "SicKey", atWild, "pointing at a creature, up to 50 m", overGame: true,
            onlyWhenKey: "Sic", onlyWhenValue: "true",
            altKey: "SicHeelAnywhere", altValue: "true",
            altPlace: atWild.Or(Place.Walking.With(new[] { "anything but a build tool" }).At(new[] { "nothing" })),
            takes: TameCommandTakes, stoppedBy: CtrlOrAlt, takesExactly: true);
        K("House Trained", "PatrolKey", Place.Walking.With(new[] { "anything but a build tool" }).At(new[] { "a tame", "a saddle" }),
            "on one of your tames or its saddle", overGame: true,
            onlyWhenKey: "Patrol", onlyWhenValue: "true",
            takes: TameCommandTakes, stoppedBy: CtrlOrAlt, takesExactly: true);
        K("House Trained", "KeepKey", Place.Walking.With(new[] { "anything but a build tool" }).At(new[] { "a tame", "a saddle" }),
            "pointing at a tame, to keep it or let it go",
            onlyWhenKey: "KeepTames", onlyWhenValue: "true", stoppedBy: CtrlOrAlt);

        // Checked per record: LeavesOneHere weighs the sibling "LeaveOne" against the same key in
        // the shared chests section, and with "LastOneStations" at "true" the place becomes world
        // or inventory.
        K("Craft from Chests", "LastOneKey", Place.Build.Or(Place.Inventory),
            "tapped, or held while building or crafting", held: true,
            altKey: "LastOneStations", altValue: "true", altPlace: Place.World.Also(Where.Inventory, null),
            stoppedBy: CtrlOrAlt,
            onlyWhen: record => LeavesOneHere(record.Sibling("LeaveOne"), record.Elsewhere(ChestsEveryMod, "LeaveOne")));
        // Adds two more checks to the same leave-one test: the sibling "LastOneBuilding" and the
        // "Building" value of the sibling "Crafting" section, read through PartValue; either
        // reading "false" leaves the key out.
        K("Craft from Chests", "LastOneHeldKey", Place.Holding(new[] { "the hammer", "another mod's build tool" }),
            "held while building", held: true,
            onlyWhen: record => LeavesOneHere(record.Sibling("LeaveOne"), record.Elsewhere(ChestsEveryMod, "LeaveOne"))
                && record.Sibling("LastOneBuilding") != "false"
                && PartValue(record, "Crafting", "Building") != "false");
        K("Craft from Chests", "StepFiveKey", Place.Inventory, "held while clicking + or -, to step by five", held: true,
            onlyWhenKey: "Batches", onlyWhenValue: "true");
        K("Craft from Chests", "MostKey", Place.Inventory, "held while clicking + or -, for the most or 1", held: true,
            onlyWhenKey: "Batches", onlyWhenValue: "true");

        K("Pick Me Not", "Key", Place.Walking.With(new[] { "anything but a build tool" }).At(new[] { "something to pick", "a plant" }),
            overGame: true);

        Place worldOrMap = Place.World.Also(Where.Map, null);
        // Registers each listed key of one module for the world or the map, all stopped by control
        // or alt.
        foreach (string key in new[]
        {
            "MarkerKey", "RunAllKey", "PauseKey", "OverlayKey", "LightShadowsKey", "LightsKey", "SunShadowsKey",
            "ParticlesKey", "GrassKey", "TerrainKey", "PiecesKey", "FarPiecesKey", "VegetationKey", "PostProcessingKey"
        })
            K("Bottleneck", key, worldOrMap, stoppedBy: CtrlOrAlt);
    }

    // Fixed keys of the pack's own windows, for each module that is there.
    internal static IEnumerable<Use> PackFixed(Func<string, bool> moduleThere)
    {
        // Two fixed search keys, both F and neither held; a module missing from the game yields
        // nothing.
        foreach ((string module, string what, string window, KeyCode key, bool held) in new (string, string, string, KeyCode, bool)[]
        {
            ("Add to Cart", "Search the window", "Add to Cart's window", KeyCode.F, false),
            ("Outfitter", "Search the drawer", "Outfitter's window", KeyCode.F, false),
        })
        {
            // The combo is the raw KeyCode int, not an id from KeyCatalog as in the other
            // factories.
            if (moduleThere(module)) yield return new Use
            {
                OwnerId = "pack:" + module,
                Owner = module, Group = "pack", What = what, Section = "Its window",
                Detail = "a fixed key",
                Combo = new Combo((int)key), Held = held,
                Place = Place.Window(window), When = window,
                Known = true, Kind = UseKind.PackFixed, Loose = true,
            };
        }
    }

    /// <summary>
    /// The place of the ride-off key only, built with the constructor that takes a single Where.
    /// </summary>
    private static readonly Place RidingAtNothing = new(Where.World, null,
        new[] { "riding" }, new[] { "nothing", "a wild creature", "a tame" });

    /// <summary>
    /// Must stay above packButtons: RideButton reads it while packButtons is initialized, and a
    /// field declared later would still be null at that point.
    /// </summary>
    private static readonly Place RidingWalking = new(
        new[] { new KeyScreen(Where.World, "walking about") },
        new[] { "riding" }, new[] { "anything but a saddle" }, null);

    // The game's buttons a module of the pack takes over, and when it does.
    private static readonly PackButton[] packButtons =
    [
        RideButton("Attack", "RideLeft", "Riding: the left mouse button"),
        RideButton("Block", "RideRight", "Riding: the right mouse button"),
        RideButton("SecondaryAttack", "RideMiddle", "Riding: the middle mouse button"),
        RideButton("Jump", "RideSpace", "Riding: Space"),
        new PackButton
        {
            Module = "House Trained", Button = "Use",
            What = "Riding: E for the world", Place = Place.Riding, HintsOnly = true,
            Counts = value => value("RideWorld") == "true",
        },
        new PackButton
        {
            Module = "House Trained", Button = "Use", What = ModKeys.SaddleBagE,
            Place = new Place(new[] { new KeyScreen(Where.World, "walking about") },
                new[] { "on foot" }, new[] { "a saddle" }, null),
            Counts = value => value("RideKeys") == "true" && value("RideSaddleE") == "OpensBag"
                && value("SaddleBags") == "true",
        },
        new PackButton
        {
            Module = "House Trained", Button = "Inventory",
            What = "Riding: the saddle bag with the inventory", Place = Place.Riding,
            Counts = value => value("SaddleBagInventoryKey") == "true"
                && value("SaddleBags") == "true",
        },
    ];

    /// <summary>
    /// Matched, trimmed and ignoring case, against the last part of a section name in IsRidingPart.
    /// </summary>
    internal const string RidingPartName = "Riding";

    /// <summary>
    /// Ends in "(every mod)", so PackModuleOf assigns settings in this section to no module; the
    /// leave-one checks read it through Elsewhere.
    /// </summary>
    internal const string ChestsEveryMod = "Chests (every mod)";
    /// <summary>
    /// Used both as a pack button's What and in standsAside; because StandsAside compares a.What as
    /// well as a.Detail, the saddle bag button's Use matches and stands aside for RideOnKey.
    /// </summary>
    internal const string SaddleBagE = "At a saddle: open its saddle bag";

    /// <summary>
    /// One shared Known with only a riding place and default fields, given by Template to unknown
    /// keys found in a riding section.
    /// </summary>
    private static readonly Known RidingPart = new() { Place = Place.Riding };

    internal static IEnumerable<PackButton> PackButtons => packButtons;

    /// <summary>
    /// value reads a module's setting by name; buttonKey gives the combo currently bound to a game
    /// button.
    /// </summary>
    internal static List<Use> FromPackButtons(Func<string, string, string> value,
        Func<string, bool> moduleOn, Func<string, Combo> buttonKey, bool forHints)
    {
        List<Use> made = new();
        foreach (PackButton each in packButtons)
        {
            // Looked up before the hints filter, so buttonKey is called for every entry,
            // hints-only ones included.
            Combo combo = buttonKey(each.Button);
            // Entries marked HintsOnly are kept only when building for hints.
            if (each.HintsOnly && !forHints) continue;
            // An unbound button or a Counts check that fails drops the entry; Counts gets a reader
            // already tied to the entry's module.
            if (combo.IsNone || !each.Counts(key => value(each.Module, key))) continue;
            // A Use is made even when the module is off, with SwitchedOff set, so it can still be
            // shown as switched off.
            made.Add(new Use
            {
                OwnerId = "pack:" + each.Module,
                Owner = each.Module,
                Group = "pack",
                What = each.What,
                Section = "The game's buttons",
                Detail = each.Button,
                Combo = combo,
                Place = each.Place,
                When = "the game's " + (GameKeys.ActionName(each.Button) ?? each.Button) + ", " + each.Place.Words,
                Known = true, Kind = UseKind.Shortcut, Loose = true,
                OverGame = true, TakesButtons = new[] { each.Button }, TakesExactly = true,
                SwitchedOff = !moduleOn(each.Module),
            });
        }
        // Empty when no button is bound or none of the checks pass.
        return made;
    }

    // A mouse or jump button taken over while riding, unless its setting leaves it to the game.
    private static PackButton RideButton(string button, string setting, string what) => new()
    {
        Module = "House Trained", Button = button, What = what, Place = RidingWalking,
        Counts = value => value("RideAttacks") == "true" && value(setting) is { } held && held != "AsTheGame",
    };

    /// <summary>
    /// A registered key's rules as K stores them; unset fields keep these defaults, so an entry
    /// without a place works anywhere.
    /// </summary>
    private sealed class Known
    {
        internal Place Place = Place.Anywhere;
        internal string Note = string.Empty;
        internal bool Held;
        internal bool OverGame;
        /// <summary>
        /// OnlyWhenKey and OnlyWhenValue go together: Template keeps the key only when that sibling
        /// equals the value exactly.
        /// </summary>
        internal string OnlyWhenKey;
        internal string OnlyWhenValue;
        internal Func<SettingRecord, bool> OnlyWhen;
        /// <summary>
        /// When the sibling AltKey equals AltValue, AltPlace replaces Place and Held no longer
        /// applies.
        /// </summary>
        internal string AltKey;
        internal string AltValue;
        internal Place AltPlace;
        internal string[] Takes;
        internal int[] StoppedBy = Combo.NoMods;
        internal bool TakesExactly;
        internal bool WhileOff;
        internal string[] TakesMods;
        internal Func<SettingRecord, bool> TakesModsWhen;
    }

    /// <summary>
    /// One game button a module takes over, with the check that decides whether it is taken.
    /// </summary>
    internal sealed class PackButton
    {
        internal string Module;
        internal string Button;
        internal string What;
        internal Place Place;
        /// <summary>
        /// Gets a reader from a setting name to its value within Module, and returns whether the
        /// button is taken now.
        /// </summary>
        internal Func<Func<string, string>, bool> Counts;
        /// <summary>
        /// Set only on the world use button, whose entry FromPackButtons skips unless it is
        /// building for hints.
        /// </summary>
        internal bool HintsOnly;
    }

    // A setting's key: a shortcut, a key code, or a text setting whose name looks like a key.
    internal static Use FromSetting(SettingRecord record, out string unreadable, IList<Whens.Line> whens = null)
    {
        // Stays null for string settings, which KeyText.Loose parses without reporting.
        unreadable = null;
        Combo combo;
        switch (record.Type)
        {
            case "KeyboardShortcut":
                combo = KeyText.Shortcut(record.Value, out unreadable);
                break;
            case "KeyCode":
                combo = KeyText.Single(record.Value, out unreadable);
                break;
            // A string setting counts only when its name passes LooksLikeKeyName; other types, and
            // strings with other names, give null.
            case "String" when LooksLikeKeyName(record.Key):
                combo = KeyText.Loose(record.Value);
                break;
            default:
                return null;
        }
        // A setting with no key bound gives no Use, before any lookup of its place.
        if (combo.IsNone) return null;

        // Template can still return null for a pack key whose condition is off or a learned line
        // without a place; the combo is filled in only after.
        Use use = Template(record, whens);
        if (use is null) return null;
        use.Combo = combo;
        return use;
    }

    internal static Use Template(SettingRecord record, IList<Whens.Line> whens = null)
    {
        // Chosen from the same setting types as FromSetting, so a record that passes there always
        // gets a kind here.
        UseKind kind;
        switch (record.Type)
        {
            case "KeyboardShortcut":
                kind = UseKind.Shortcut;
                break;
            case "KeyCode":
                kind = UseKind.KeyCodeSetting;
                break;
            case "String":
                kind = UseKind.TextSetting;
                break;
            default:
                return null;
        }

        // PackModule is set for pack settings only, so it picks the pack table or the learned
        // lines below.
        bool inPack = record.PackModule != null;
        Known known = null;
        Whens.Line learned = null;
        if (inPack)
        {
            // A pack key that was never registered leaves known null; it then works anywhere,
            // unless its section is a riding part.
            pack.TryGetValue(record.PackModule + "\n" + record.Key, out known);

            // A key that only works while another setting of its module has a value,
            // or while its own condition holds, is left out otherwise.
            if (known is not null && (known.OnlyWhenKey is not null && record.Sibling(known.OnlyWhenKey) != known.OnlyWhenValue
                || known.OnlyWhen is not null && !known.OnlyWhen(record)))
                return null;
        }
        else
        {
            // A key of another mod gets the place its learned line gives; a line without a place leaves it out.
            learned = Whens.Find(whens, record.PluginId, record.PluginName, record.Key, record.DisplayName);
            // No learned line at all leaves learned null, and the key works anywhere with Known
            // false.
            if (learned is { Place: null }) return null;
        }

        // An unknown key of a module's riding part works while riding.
        if (inPack && known is null && IsRidingPart(record.Section)) known = RidingPart;

        // The alternative place applies only when the sibling named by AltKey equals AltValue
        // exactly.
        bool swapped = known is { AltKey: not null }
            && record.Sibling(known.AltKey) == known.AltValue;

        // Precedence: the alternative place, then the registered place, then the learned place,
        // then anywhere.
        Place placed = swapped ? known.AltPlace
            : known?.Place ?? learned?.Place ?? Place.Anywhere;
        // Held is dropped when swapped, OverGame gates TakesButtons, TakesExactly and TakesMods,
        // and a pack key is switched off with its module unless it works while off.
        return new Use
        {
            OwnerId = inPack ? "pack:" + record.PackModule : record.PluginId,
            Owner = inPack ? record.PackModule : record.PluginName,
            Group = inPack ? "pack" : record.PluginId,
            What = string.IsNullOrEmpty(record.DisplayName) ? record.Key : record.DisplayName,
            Section = record.Section ?? string.Empty,
            Detail = record.Key,
            Combo = Combo.None,
            Place = placed,
            When = swapped ? placed.Words
                : known is not null ? WithNote(placed, known.Note)
                : learned is not null ? placed.Words : string.Empty,
            Known = known is not null || learned is not null,
            Kind = kind,
            Maybe = kind == UseKind.TextSetting,
            Held = known?.Held == true && !swapped,
            Loose = inPack
                || kind == UseKind.KeyCodeSetting,
            OverGame = known is { OverGame: true },
            TakesButtons = known is { OverGame: true } ? known.Takes : null,
            TakesExactly = known is { OverGame: true, TakesExactly: true },
            StoppedBy = known?.StoppedBy ?? Combo.NoMods,
            SwitchedOff = inPack && !record.ModuleOn && known?.WhileOff != true,
            TakesMods = known is { OverGame: true, TakesMods: { } lent, TakesModsWhen: var whenLent }
                && (whenLent == null || whenLent(record))
                ? lent : null,
        };
    }

    // Whether a section is a module's riding part: its last part is named Riding.
    internal static bool IsRidingPart(string section)
    {
        // Example: "Pets - Riding " gives "Riding " after the last " - ", which matches once
        // trimmed; a name with no dash is compared whole, so " riding " matches too.
        string source = section ?? string.Empty;
        int cut = source.LastIndexOf(" - ", StringComparison.Ordinal);
        return string.Equals((cut >= 0 ? source.Substring(cut + 3) : source).Trim(), RidingPartName,
            StringComparison.OrdinalIgnoreCase);
    }

    // A place's words with the key's note in front of them.
    private static string WithNote(Place place, string note) =>
        string.IsNullOrEmpty(note) ? place.Words : note + ", " + place.Words;

    // Whether a setting's name says it holds a key.
    internal static bool LooksLikeKeyName(string key)
    {
        // Lowercases first so any casing matches; e.g. "ToggleBinding" holds "bind" and counts as
        // a key name.
        string lower = (key ?? string.Empty).ToLowerInvariant();
        return lower.Contains("key") || lower.Contains("hotkey") || lower.Contains("shortcut")
            || lower.Contains("bind") || lower.Contains("button");
    }

    // The pack module a setting belongs to, or null outside the pack: the bundle's
    // own sections name it before " - ", a sibling mod of the pack is its own module.
    internal static string PackModuleOf(string pluginId, string pluginName, string section)
    {
        // Example: in the bundle, section "Crafting - Stations" gives "Crafting", a section
        // without " - " is its own module name, and an empty section or one ending "(every mod)"
        // gives null.
        if (string.Equals(pluginId, BundleId, StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(section) || section.EndsWith("(every mod)", StringComparison.Ordinal)) return null;
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            return dash > 0 ? section.Substring(0, dash) : section;
        }
        // Outside the bundle, only ids with this prefix, ignoring case, belong to the pack, with
        // the plugin's name as the module.
        if (pluginId == null
            || !pluginId.StartsWith("obtetia.", StringComparison.OrdinalIgnoreCase)) return null;
        return pluginName;
    }

    /// <summary>
    /// The prefix FromJotunnButton strips before splitting a button's name.
    /// </summary>
    internal const string JotunnGamepad = "Joy!";

    // A button a Jötunn mod added, named button!modId, unless a setting of the same
    // mod already has its key.
    internal static Use FromJotunnButton(string name, string path,
        Func<string, string> pluginName, ICollection<Use> settingUses)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Example: "Joy!Dash!some.mod" becomes "Dash!some.mod", then splits at its last '!' into
        // button "Dash" and mod id "some.mod".
        string identity = name.StartsWith(JotunnGamepad, StringComparison.Ordinal)
            ? name.Substring(JotunnGamepad.Length) : name;
        int separator = identity.LastIndexOf('!');
        // A name without '!', or with it first or last, gives no button or no id and is skipped.
        if (separator <= 0 || separator == identity.Length - 1) return null;
        // A path KeyCatalog cannot map gives a negative id and no Use.
        int key = KeyCatalog.IdOfPath(path);
        if (key < 0) return null;

        string button = identity.Substring(0, separator);
        string modId = identity.Substring(separator + 1);
        // Skipped when a setting Use of the same mod, compared ignoring case, already has this key
        // as its Main.
        if (settingUses.Any(use => string.Equals(use.OwnerId, modId, StringComparison.OrdinalIgnoreCase)
            && use.Main == key)) return null;

        // Falls back to the raw id when the mod's name is unknown.
        string owner = pluginName(modId) ?? modId;
        return new Use
        {
            OwnerId = modId,
            Owner = owner, Group = modId, What = WithoutPrefix(button, owner),
            Section = "Jötunn buttons", Detail = name,
            Combo = new Combo(key), Kind = UseKind.JotunnButton, Maybe = true, Loose = true,
        };
    }

    // A button's name without its owner's name and an underscore in front.
    private static string WithoutPrefix(string button, string owner)
    {
        // Example: owner "My Mod" gives "MyMod_", so button "MyMod_Dash" becomes "Dash"; a null
        // owner gives just "_", which is too short to strip.
        string prefix = (owner ?? string.Empty).Replace(" ", string.Empty) + "_";
        // A button no longer than the prefix is kept whole, so it never becomes empty.
        return prefix.Length > 1 && button.Length > prefix.Length
            && button.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? button.Substring(prefix.Length) : button;
    }

    // A key bound to commands in the game's console.
    internal static Use FromConsoleBind(KeyCode key, IEnumerable<string> commands)
    {
        // A key KeyCatalog has no id for gives no Use.
        int id = KeyCatalog.IdOf(key);
        if (id < 0) return null;
        // Null commands join to an empty line instead of throwing.
        string line = string.Join("; ", commands ?? Enumerable.Empty<string>());
        return new Use
        {
            OwnerId = "console",
            Owner = "Console binds", Group = "console", What = line,
            Section = "Console binds", Detail = "bind " + key + " " + line,
            Combo = new Combo(id),
            Place = Place.World.Also(Where.Inventory, null).Also(Where.Map, null)
                .Also(Where.Menu, "the pause menu").Also(Where.Window, null),
            When = "except while typing in chat or the console",
            Known = true,
            Kind = UseKind.ConsoleBind,
            Loose = true,
        };
    }

    // A key a mod reads in its code.
    internal static Use FromCode(string pluginId, string pluginName, KeyCode key, bool held, string where)
    {
        // As with console binds, a key without a catalog id is dropped.
        int id = KeyCatalog.IdOf(key);
        if (id < 0) return null;
        return new Use
        {
            OwnerId = pluginId,
            Owner = pluginName,
            Group = pluginId,
            What = held ? "Held, read in its code" : "Read in its code",
            Section = "In its code",
            Detail = where,
            Combo = new Combo(id),
            Kind = UseKind.Code,
            Maybe = true,
            // Only a modifier key counts as held.
            Held = held && KeyCatalog.IsModifier(id),
            Loose = true,
        };
    }
}
