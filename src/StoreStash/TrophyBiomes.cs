using System;
using DrareVex.Catalogue;

namespace StoreStash;

/// <summary>
/// The help for the trophy chest's "Pick up the trophy from the same biome" and its set-only twin, worked out here,
/// where the biome catalogue is; Stash asks it once per key press, and that's cheap.
/// </summary>
internal static class TrophyBiomes
{
    /// <summary>The reader of an item's biome (what the chest minds), or null when the choice needs none.</summary>
    internal static Func<string, Heightmap.Biome>? Reading(TrophyChoice choice)
    {
        // The naming options don't need a biome; on those a key press reads nothing but the two settings.
        if (choice != TrophyChoice.SameBiomeTrophyChest && choice != TrophyChoice.SameBiomeTrophyChestOnly)
        {
            // Null tells the caller to skip biome reading entirely, so the catalogue is never
            // built for the naming choices.
            return null;
        }
        // Prepare runs before Of is handed out, so the first lookup finds a built catalogue
        // whenever a world exists.
        Prepare();
        return Of;
    }

    /// <summary>Builds the catalogue once a world's there.</summary>
    internal static Action Prepare = () =>
    {
        // Without a loaded scene the prefabs the catalogue reads aren't there yet; it waits and
        // tries again on the next press.
        if (ZNetScene.instance != null && !Biomes.Built)
        {
            Biomes.Build(line => Module.Log.LogInfo(line));
        }
    };

    /// <summary>Reads the catalogue; Stash hears about it without knowing the catalogue.</summary>
    internal static Func<string, Heightmap.Biome> Of = Biomes.OfItem;
}
