/*
 * Hooks five game methods with Harmony: finding the hovered object, a smoke puff waking, a dropped
 * item waking, a fire's terrain check and a projectile's hit. Each patch is applied only when its
 * Prepare finds the game member ready, and it reports patching failures to Broken under its own
 * feature. Arguments reach the work through static fields and a cached delegate that Module.Guard
 * runs. The fields are set just before the guarded call and nulled just after, so no call sees
 * another call's objects and no game object stays referenced.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace BarNone
{
    // Reach, smoke, items, fires and projectiles: each patch hands its work to its part under the module's guard.

    [HarmonyPatch]
    internal static class FindHoverObjectPatch
    {
        private static Player player;
        private static GameObject hovered;
        private static Character creature;

        /// <summary>
        /// Harmony skips this patch when Prepare returns false, so a missing member leaves hovering
        /// entirely to the game.
        /// </summary>
        private static bool Prepare() { return GameHooks.FindHoverObject != null; }
        private static MethodBase TargetMethod() { return GameHooks.FindHoverObject; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            // Harmony hands any patching failure here; it is recorded under Reach, and whatever
            // Broken.Patching returns goes back to Harmony.
            return Broken.Patching(Feature.Reach, original, ex, harmony);
        }

        private static void Postfix(Player __instance, ref GameObject __0, ref Character __1)
        {
            if (!ReachPart.On) return;  // the verdict stays the game's
            // The arguments are copied into fields because the cached delegate takes no
            // parameters; if the guarded work never assigns them, the game's own values are
            // written back unchanged.
            player = __instance;  hovered = __0;  creature = __1;
            Module.Guard("reaching through a piece", work);
            __0 = hovered;  __1 = creature;
            player = null;  hovered = null;  creature = null;
        }

        /// <summary>
        /// Created once, so each hover check reuses one delegate instead of allocating a new one.
        /// </summary>
        private static readonly Action work = Work;

        private static void Work()
        {
            ReachPart.AfterFindHoverObject(player, ref hovered, ref creature);
        }
    }

    [HarmonyPatch]
    internal static class SmokeAwakePatch
    {
        private static Smoke puff;

        /// <summary>
        /// Also stands aside when Rivals reports that smoke belongs to something else, as the fire
        /// patch does.
        /// </summary>
        private static bool Prepare() { return GameHooks.SmokeAwake != null && !Rivals.SmokeStandsAside; }
        private static MethodBase TargetMethod() { return GameHooks.SmokeAwake; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.SmokePuffs, original, ex, harmony);
        }

        private static void Postfix(Smoke __instance)
        {
            if (!SmokePart.PuffsOn) return;

            puff = __instance;
            Module.Guard("letting a new puff of smoke through pieces", work);
            puff = null;
        }

        private static readonly Action work = Work;

        private static void Work()
        {
            SmokePart.AfterSmokeAwake(puff);
        }
    }

    [HarmonyPatch]
    internal static class ItemDropAwakePatch
    {
        private static ItemDrop item;

        private static bool Prepare() { return GameHooks.ItemsReady; }
        private static MethodBase TargetMethod() { return GameHooks.ItemDropAwake; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.Items, original, ex, harmony);
        }

        private static void Postfix(ItemDrop __instance)
        {
            if (!ItemPart.On) return;

            item = __instance;
            Module.Guard("letting a new item fall through pieces", work);
            item = null;
        }

        private static readonly Action work = Work;

        private static void Work()
        {
            ItemPart.AfterItemDropAwake(item);
        }
    }

    [HarmonyPatch]
    internal static class CheckUnderTerrainPatch
    {
        private static Fireplace fire;

        private static bool Prepare() { return GameHooks.FireReady && !Rivals.SmokeStandsAside; }
        private static MethodBase TargetMethod() { return GameHooks.CheckUnderTerrain; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.Fires, original, ex, harmony);
        }

        private static void Postfix(Fireplace __instance, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix skipped the game's check, and then
            // there is no game result to revisit.
            if (!__runOriginal || !SmokePart.FiresOn) return;

            fire = __instance;
            Module.Guard("checking the space above a fire", work);
            fire = null;
        }

        private static readonly Action work = Work;

        private static void Work()
        {
            SmokePart.AfterCheckUnderTerrain(fire);
        }
    }

    [HarmonyPatch]
    internal static class ProjectileOnHitPatch
    {
        private static Projectile projectile;
        private static Collider hit;
        private static bool runGame;

        private static bool Prepare() { return GameHooks.ProjectilesReady && !Rivals.ProjectilesStandAside; }
        private static MethodBase TargetMethod() { return GameHooks.ProjectileOnHit; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.Projectiles, original, ex, harmony);
        }

        /// <summary>
        /// Priority.First runs this prefix ahead of lower-priority prefixes, so whether a
        /// projectile passes is settled before they act.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Projectile __instance, Collider __0)
        {
            // With no collider, or while the part is neither on nor logging, the game's hit runs
            // untouched.
            if (__0 == null || !ProjectilePart.Watching) return true;

            projectile = __instance;  hit = __0;
            // Defaults to true so the game's hit still runs if the guarded work never sets it;
            // returning false makes Harmony skip the game's hit.
            runGame = true;
            Module.Guard("letting a projectile through a piece", work);
            projectile = null;  hit = null;
            return runGame;
        }

        private static readonly Action work = Work;

        private static void Work()
        {
            // BeforeOnHit gives false only for a projectile that should pass through a listed
            // piece.
            runGame = ProjectilePart.BeforeOnHit(projectile, hit);
        }
    }
}
