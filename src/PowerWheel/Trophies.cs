using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PowerWheel;

// The powers whose boss trophy has been seen on its stone, for each world,
// kept on the local player's character.
internal static class Trophies
{
    // The key in the character's custom data, followed by the world's id.
    internal const string DataKey = "PowerWheel_TrophiesOnStones_";

    // The player the current world's set was last kept with.
    private static Player keptWith;

    // Marks the power of a stone's item stand as seen.
    internal static void SeenOn(BossStone stone)
    {
        // Null when any link is missing; SeenPower then does nothing.
        string power = stone != null && stone.m_itemStand != null
                       && stone.m_itemStand.m_guardianPower != null
            ? stone.m_itemStand.m_guardianPower.name
            : null;
        SeenPower(power);
    }

    // Marks a power as seen in the current world and keeps the set with the
    // local player when it grew or the player changed.
    internal static void SeenPower(string power)
    {
        long? world = World();
        if (string.IsNullOrEmpty(power) || world == null)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        // The set for this world is made on first use.
        bool added = Of(world.Value).Add(power);
        if (added)
        {
            KeyLog.Line("A boss stone holds its trophy: " + power + " counts as earned in this world (\"What counts as earned\" at TrophyAtStone).");
        }

        // Written when the set grew, or when another character is now local, so it gets this
        // world's set too.
        if (added || (player != null && !ReferenceEquals(player, keptWith)))
        {
            Keep(player, world.Value);
        }
    }

    // Whether the power's trophy has been seen on its stone in this world,
    // after bringing the player's record in step.
    internal static bool Placed(Player player, string power)
    {
        long? world = World();
        if (world == null)
        {
            return false;
        }

        // Merges first, so powers kept on the character from an earlier session count.
        Keep(player, world.Value);
        return Of(world.Value).Contains(power);
    }

    // Merges the character's record for `world` with the seen set and writes
    // it back only when it changed.
    private static void Keep(Player player, long world)
    {
        // No player, nothing written; the seen set stays in memory until one is here.
        if (player == null)
        {
            return;
        }

        keptWith = player;
        HashSet<string> powers = Of(world);
        string key = DataKey + world;
        // A missing entry leaves kept null, which reads as an empty set.
        player.m_customData.TryGetValue(key, out string kept);
        HashSet<string> had = PowerRules.ReadTrophies(kept);
        powers.UnionWith(had);
        // Written only on change, so an unchanged check doesn't touch the character's data.
        if (!had.SetEquals(powers))
        {
            player.m_customData[key] = PowerRules.WriteTrophies(powers);
        }
    }

    private static readonly Dictionary<long, HashSet<string>> Seen =
        new Dictionary<long, HashSet<string>>();

    private static HashSet<string> Of(long world)
    {
        if (!Seen.TryGetValue(world, out HashSet<string> set))
        {
            set = new HashSet<string>();
            Seen.Add(world, set);
        }

        return set;
    }

    /// <summary>
    /// Null with no world loaded, as in the main menu.
    /// </summary>
    private static long? World() =>
        ZNet.instance != null && ZNet.instance.GetWorld() != null
            ? ZNet.instance.GetWorld().m_uid
            : (long?)null;
}
