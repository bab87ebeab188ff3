/*
 * Records which features have stopped working and writes the player-facing warning for each.
 * Patching handles a hook that could not be applied: it marks the feature lost, removes whatever
 * this Harmony instance had already patched onto that method, and warns. Running handles a hook
 * that throws during play: it marks the feature lost and warns once. Both build their message from
 * What and Consequence. Callers ask Is before doing a feature's work.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BarNone
{
    /// <summary>
    /// The parts of the module that each hook into one game method and can stop on their own. The values run from 0
    /// without gaps: Broken keeps one flag per value, indexed by it.
    /// </summary>
    internal enum Feature
    {
        Reach,
        SmokePuffs,
        Fires,
        Projectiles,
        SkyRoof,
        SkySpace,
        SkyBeehives,
        SkyWisps,
        SkyWindmills,
        Items,
    }

    // features that stopped working, and the warning each gives when it stops
    internal static class Broken
    {
        /// <summary>
        /// Sized from the enum's value count, so each Feature's integer value is a valid index only
        /// while the values stay contiguous from 0.
        /// </summary>
        private static readonly bool[] lost = new bool[Enum.GetValues(typeof(Feature)).Length];

        internal static bool Is(Feature feature) { return lost[(int)feature]; }

        // a hook that will not patch on
        internal static Exception Patching(Feature feature, MethodBase original, Exception error, Harmony harmony)
        {
            // With no error nothing is flagged or logged; the result is null on both paths.
            if (error == null) return null;
            // The flag is set before anything that can throw, so the feature counts as lost even
            // if unpatching or logging fails.
            lost[(int)feature] = true;
            // Passing harmony.Id removes only this instance's prefixes, postfixes, transpilers and
            // finalizers on that method, leaving other patchers' work on it in place; any failure
            // is swallowed.
            try
            {
                // what did patch on before the fault is taken back out
                if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception) { }
            // The warning is guarded too, so a failing log call cannot raise a second exception
            // out of the handler.
            try
            {
                Module.Warn("Bar None couldn't change " + What(feature)
                    + " (another mod's patch on the same method may have failed first): "
                    + string.Format("{0} until the game is started again. " +
                        "The rest of Bar None is not affected.\n{1}", Consequence(feature), error));
            } catch (Exception) { }
            return null;
        }

        // a hook that fails while it is being used
        internal static void Running(Feature feature, string task, Exception error)
        {
            // Only the first runtime failure of a feature warns; later failures, or a failure
            // after Patching already flagged it, return quietly.
            if (lost[(int)feature]) return;
            lost[(int)feature] = true;
            // Consequence texts mostly end in a comma, so the sentence reads, for example,
            // "projectiles hit every piece, as in the game, until the game is started again."
            Module.Warn("Bar None stopped changing " + What(feature) + " after an error while " + task + ": "
                + Consequence(feature) + " until the game " + string.Format("is started again. " +
                    "The rest of Bar None is not affected.\n{0}", error));
        }

        internal static string What(Feature feature)
        {
            switch (feature)
            {
                case Feature.Reach:       return "what you point at (Player.FindHoverObject)";
                case Feature.SmokePuffs:  return "smoke puffs (Smoke.Awake)";
                case Feature.Fires:       return "fires' clear space (Fireplace.CheckUnderTerrain)";
                case Feature.Projectiles: return "projectile hits (Projectile.OnHit)";
                case Feature.SkyRoof:     return "crops' sky (Plant.HaveRoof)";
                case Feature.SkySpace:    return "crops' growing space (Plant.HaveGrowSpace)";
                case Feature.SkyBeehives: return "beehives' cover (Beehive.HaveFreeSpace)";
                case Feature.SkyWisps:    return "wisp fountains' cover (WispSpawner.HaveFreeSpace)";
                case Feature.SkyWindmills: return "windmills' cover (Windmill.CheckCover)";
                // The default branch serves Feature.Items and any value without a case of its own;
                // Consequence below follows the same layout.
                default:                   return "loose items (ItemDrop.Awake)";
            }
        }

        internal static string Consequence(Feature feature)
        {
            switch (feature)
            {
                case Feature.Reach:       return "you reach no further than the first thing in the way, as in the game,";
                case Feature.SmokePuffs:  return "smoke stops at every piece, as in the game,";
                case Feature.Fires:       return "fires follow the game's own clear-space test";
                case Feature.Projectiles: return "projectiles hit every piece, as in the game,";
                case Feature.SkyRoof:     return "crops and saplings under listed pieces have \"no sun\", as in the game, and die when they ripen,";
                case Feature.SkySpace:    return "listed pieces take a crop's growing space, as in the game,";
                case Feature.SkyBeehives: return "beehives count listed pieces as cover, as in the game,";
                case Feature.SkyWisps:    return "wisp fountains count listed pieces as cover, as in the game,";
                case Feature.SkyWindmills: return "windmills count listed pieces as cover, as in the game,";
                default:                   return "items land on every piece, as in the game,";
            }
        }
    }
}
