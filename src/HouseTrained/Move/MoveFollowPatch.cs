using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Move
{
    // Tames following a player: this part's own way to them replaces the
    // game's Follow while the part is on.
    [HarmonyPatch]
    internal static class MoveFollowPatch
    {
        private static bool Prepare()
        {
            return MoveHooks.Follow != null && !MoveHooks.Is(MoveFeature.Follow);
        }

        private static MethodBase TargetMethod()
        {
            return MoveHooks.Follow;
        }

        // A failed patch takes this feature down and is reported.
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return MoveHooks.Patching(MoveFeature.Follow, typeof(MoveFollowPatch), original, ex, harmony);
        }

        /// <summary>
        /// Runs after other mods' normal prefixes; one that has already skipped the method is
        /// honoured through __runOriginal.
        /// </summary>
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static bool Prefix(BaseAI __instance, GameObject __0, float __1, bool __runOriginal)
        {
            if (!__runOriginal || !MovePart.FollowOn || __instance == null) return true;
            // The arguments go through static fields so the cached work delegate needs no closure;
            // this assumes Follow is only ever called on one thread.
            ai = __instance;
            go = __0;
            dt = __1;
            run = true;
            MovePart.Guard("a follower's way to you", work);
            ai = null;
            go = null;
            // If Guard caught an error, run stays true and the game's Follow runs.
            return run;
        }

        private static BaseAI ai;
        private static GameObject go;
        private static float dt;
        private static bool run;
        private static readonly Action work = delegate { run = Followers.Before(ai, go, dt); };
    }

    // A stray's walk back, in place of the game's idle movement while the
    // part is on.
    [HarmonyPatch]
    internal static class MoveStrayPatch
    {
        private static bool Prepare()
        {
            return MoveHooks.IdleMovement != null && !MoveHooks.Is(MoveFeature.Strays);
        }

        private static MethodBase TargetMethod()
        {
            return MoveHooks.IdleMovement;
        }

        // As in following: a failed patch takes this feature down and is reported.
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return MoveHooks.Patching(MoveFeature.Strays, typeof(MoveStrayPatch), original, ex, harmony);
        }

        /// <summary>
        /// Runs early, so the stray's walk back takes the place of the idle movement before other
        /// prefixes run.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(BaseAI __instance, float __0, bool __runOriginal)
        {
            if (!__runOriginal || !MovePart.StraysOn || __instance == null) return true;
            ai = __instance;
            dt = __0;
            run = true;
            MovePart.Guard("a stray's way home", work);
            ai = null;
            return run;
        }

        private static BaseAI ai;
        private static float dt;
        private static bool run;
        private static readonly Action work = delegate { run = Strays.BeforeIdle(ai, dt); };
    }
}
