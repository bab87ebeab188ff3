/*
 * Runs the riding keys just before the local player's update, inside Module.Guard. Prepare skips
 * patching when the update method is not found or the feature is marked broken, and Cleanup passes
 * patching errors to Broken.Patching.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace HouseTrained
{
    /// <summary>Runs the riding keys before the local player's update.</summary>
    [HarmonyPatch]
    internal static class RideKeysPatch
    {
        /// <summary>
        /// Holds the player only for the guarded call, so the cached delegate can reach it.
        /// </summary>
        private static Player player;

        private static bool Prepare() { return GameHooks.PlayerUpdate != null && !Broken.Is(Feature.RideKeys); }
        private static MethodBase TargetMethod() { return GameHooks.PlayerUpdate; }
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.RideKeys, typeof(RideKeysPatch), original, ex, harmony); }

        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("obtetia.drarevex.powerwheel", "modprojects.powerwheel")]
        private static void Prefix(Player __instance)
        {
            if (!Parts.ModuleOn || __instance == null || __instance != Player.m_localPlayer) return;
            player = __instance;
            Module.Guard("the riding keys", work);
            player = null;
        }

        private static void Work() { Riding.BeforePlayerUpdate(player); }

        /// <summary>
        /// Cached once, so no delegate is made on each update.
        /// </summary>
        private static readonly Action work = Work;
    }
}
