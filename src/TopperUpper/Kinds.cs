using System.Collections.Generic;

namespace TopperUpper;

/// <summary>One kind of object the mod feeds: its prefab name, its settings entry and how the
/// settings describe it, with an optional note.</summary>
internal sealed class Kind
{
    internal readonly string Prefab;
    internal readonly string Key;
    internal readonly string Name;
    internal readonly bool Default;        // the setting's default value
    internal readonly string Note;

    internal Kind(string prefab, string key, string name, bool on, string note = null)
    {
        Prefab = prefab;
        Key = key;
        Name = name;
        Default = on;
        Note = note;
    }
}

/// <summary>
/// Every prefab Topper-Upper may feed, keyed by prefab name, each with its own on/off default.
/// </summary>
internal static class Kinds
{
    /// <summary>The resin candle's prefab name.</summary>
    internal const string Candle = "Candle_resin";

    /// <summary>The hot tub's prefab name.</summary>
    internal const string HotTub = "piece_bathtub";

    /// <summary>The light kind with that prefab name, or null.</summary>
    internal static Kind Light(string prefab) => Find(Lights, prefab);

    internal static Kind Station(string prefab) => Find(Stations, prefab);

    /// <summary>The cooking kind with that prefab name, or null.</summary>
    internal static Kind Cook(string prefab) => Find(Cooking, prefab);

    /// <summary>
    /// Compared by exact, case-sensitive name; the first match wins.
    /// </summary>
    private static Kind Find(Kind[] kinds, string prefab)
    {
        foreach (Kind kind in kinds)
        {
            if (kind.Prefab == prefab) { return kind; }
        }

        return null;
    }

    /// <summary>The lit objects.</summary>
    internal static readonly Kind[] Lights = new Kind[]
    {
        new Kind("piece_walltorch", "Sconce", "Sconce", true),
        new Kind("piece_groundtorch", "StandingIronTorch", "Standing Iron Torch", true),
        new Kind("piece_groundtorch_wood", "StandingWoodTorch", "Standing Wood Torch", true),
        new Kind("piece_groundtorch_green", "GreenTorch", "Standing Green-burning Iron Torch", true),
        new Kind("piece_groundtorch_blue", "BlueTorch", "Standing Blue-burning Iron Torch", true),
        new Kind("piece_brazierfloor01", "StandingBrazier", "Standing Brazier", true),
        new Kind("piece_brazierfloor02", "BlueBrazier", "Blue Standing Brazier", true),
        new Kind("piece_brazierceiling01", "HangingBrazier", "Hanging Brazier", true),
        new Kind("fire_pit", "Campfire", "Campfire", true),
        new Kind("fire_pit_iron", "IronFirePit", "Iron Fire Pit", true),
        new Kind("hearth", "Hearth", "Hearth", true),
        new Kind("bonfire", "Bonfire", "Bonfire", true),
        new Kind("piece_jackoturnip", "JackOTurnip", "Jack-o-turnip", true),
        new Kind("piece_snowlantern", "SnowLantern", "Snow Lantern", true),
        new Kind("piece_bathtub", "HotTub", "Hot Tub", true,
            "It burns a wood every 5,000 s, bathed in or not."),
    };

    /// <summary>The processing stations, and the ones harvested or loaded from chests.</summary>
    internal static readonly Kind[] Stations = new Kind[]
    {
        new Kind("smelter", "Smelter", "Smelter", true),
        new Kind("blastfurnace", "BlastFurnace", "Blast Furnace", true),
        new Kind("charcoal_kiln", "CharcoalKiln", "Charcoal Kiln", true),
        new Kind("windmill", "Windmill", "Windmill", true),
        new Kind("piece_spinningwheel", "SpinningWheel", "Spinning Wheel", true),
        new Kind("eitrrefinery", "EitrRefinery", "Eitr Refinery", true),
        new Kind("piece_FrostKiln", "FrigidKiln", "Frigid Kiln", true),
        new Kind("fermenter", "Fermenter", "Fermenter", true),
        new Kind("piece_shieldgenerator", "ShieldGenerator", "Shield Generator", true),
        new Kind("piece_FrostFoundry", "FrostFoundry", "Frost Foundry (its fuel)", true,
            "Only its fuel: it burns Liquid Frost only while casting."),
        // Off by default: an oven it doesn't bake in burns wood even while empty.
        new Kind("piece_oven", "StoneOven", "Stone Oven (its fuel)", false,
            "Only its fuel, for an oven it doesn't bake in: it burns wood even while empty. " +
            "An oven it bakes in (\"Cooking\") gets its wood with its food."),
        new Kind("piece_turret", "Ballista", "Ballista (missiles)", false),
        new Kind("piece_beehive", "Beehive", "Beehive (harvest the honey)", false),
        new Kind("piece_birdnest", "BirdsNest", "Birds' Nest (harvest the feathers)", false),
        new Kind("piece_sapcollector", "SapExtractor", "Sap Extractor (harvest the sap)", false),
    };

    /// <summary>The cooking objects, kept apart from Stations.</summary>
    internal static readonly Kind[] Cooking = new Kind[]
    {
        new Kind("piece_cookingstation", "CookSpit", "Cooking Station", true),
        new Kind("piece_cookingstation_iron", "CookIron", "Iron Cooking Station", true),
        new Kind("piece_oven", "CookOven", "Stone Oven (baking)", true),
    };

    /// <summary>Prefab names the mod never feeds.</summary>
    internal static readonly HashSet<string> Never = new HashSet<string>
    {
        "BatteringRam",
    };
}
