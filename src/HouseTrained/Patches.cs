/*
 * Hooks four game methods with Harmony: idle movement, target updating, following, and the
 * tameable command call. A patch is applied only when its Prepare finds every reflected game
 * member it needs and its feature is not marked broken, and any patching failure is handed to
 * Broken.Patching through Cleanup. Each hook copies its arguments into static fields, runs a
 * cached parameterless Action through Module.Guard with a description, then copies results back
 * and clears the object fields. The cached delegates let every call reuse one Action instance.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained
{
    //
    // The ground's glue with the game.
    //
    [HarmonyPatch]
    internal static class GroundIdlePatch
    {
        private static BaseAI ai;
        private static float dt;
        private static bool run;

        /// <summary>
        /// When this returns false, Harmony leaves the idle method unpatched.
        /// </summary>
        private static bool Prepare()
        {
            return GameHooks.IdleMovement != null && GameHooks.MoveTo != null &&
                   GameHooks.AiCharacter != null && !Broken.Is(Feature.GroundIdle);
        }
        private static MethodBase TargetMethod() { return GameHooks.IdleMovement; }
        /// <summary>
        /// Harmony passes any patching exception here, and what Broken.Patching returns goes back
        /// to Harmony.
        /// </summary>
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.GroundIdle, typeof(GroundIdlePatch), original, ex, harmony);
        }

        // Ahead of the game's idle wandering.
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(BaseAI __instance, float __0, bool __runOriginal)
        {
            // Returning true leaves the original to run just as it would without this prefix.
            if (!__runOriginal || !Ground.Live || __instance == null) return true;
            // Run starts true, so the original idle wandering still runs unless Ground.BeforeIdle
            // returns false.
            ai = __instance; dt = __0; run = true;
            // Ai is cleared after the guarded call so the static field keeps no AI between calls.
            Module.Guard("a tame's walk back to the Hoarstone's ground", before); ai = null;
            // False makes Harmony skip the game's idle wandering for this call.
            return run;
        }

        private static void Before() { run = Ground.BeforeIdle(ai, dt); }
        /// <summary>
        /// Held once in a static field so every call passes the same Action to Module.Guard.
        /// </summary>
        private static readonly System.Action before = Before;

        [HarmonyPriority(Priority.High)]
        private static void Postfix(BaseAI __instance, bool __runOriginal)
        {
            if (!__runOriginal || !Ground.Live || __instance == null) return;
            ai = __instance;
            Module.Guard("a tame's wander on the Hoarstone's ground", after); ai = null;
        }

        private static void After() { Ground.AfterIdle(ai); }
        private static readonly System.Action after = After;
    }

    [HarmonyPatch]
    internal static class GroundTargetPatch
    {
        private static MonsterAI ai;
        private static bool hear;
        private static bool see;

        private static bool Prepare()
        {
            return GameHooks.UpdateTarget != null && GameHooks.GroundTargetCreature != null &&
                   GameHooks.LastKnownTargetPos != null && GameHooks.BeenAtLastPos != null &&
                   GameHooks.TimeSinceSensed != null && GameHooks.TimeSinceAttacking != null &&
                   GameHooks.TargetStatic != null && GameHooks.GroundTimeSinceHurt != null &&
                   GameHooks.GroundTargetInfo != null && GameHooks.GroundAlerted != null &&
                   GameHooks.AiCharacter != null && !Broken.Is(Feature.GroundTarget);
        }
        private static MethodBase TargetMethod() { return GameHooks.UpdateTarget; }
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.GroundTarget, typeof(GroundTargetPatch), original, ex, harmony);
        }

        /// <summary>
        /// Low priority puts this postfix after higher-priority ones on the same method, so it sees
        /// the flags as they left them.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(MonsterAI __instance, ref bool __2, ref bool __3, bool __runOriginal)
        {
            if (!__runOriginal || !Ground.Live || __instance == null) return;
            // The hear and see ref arguments are copied into statics so Work can hand them by ref
            // to Ground.AfterUpdateTarget.
            ai = __instance; hear = __2; see = __3;
            Module.Guard("a tame's target on the Hoarstone's ground", work);
            // Writing them back is what carries Ground's changes to the caller's flags.
            __2 = hear; __3 = see; ai = null;
        }

        private static void Work() { Ground.AfterUpdateTarget(ai, ref hear, ref see); }
        private static readonly System.Action work = Work;
    }

    [HarmonyPatch]
    internal static class GroundFollowPatch
    {
        private static BaseAI ai;
        private static GameObject go;
        private static float dt;
        private static bool run;

        private static bool Prepare()
        {
            return GameHooks.Follow != null && GameHooks.MoveTo != null && GameHooks.AiCharacter != null &&
                   !Broken.Is(Feature.GroundFollow);
        }
        private static MethodBase TargetMethod() { return GameHooks.Follow; }
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.GroundFollow, typeof(GroundFollowPatch), original, ex, harmony);
        }

        private static bool Prefix(BaseAI __instance, GameObject __0, float __1, bool __runOriginal)
        {
            // With Settings.GroundFollow on, following is left entirely to the game.
            if (!__runOriginal || !Ground.Live || Settings.GroundFollow.Value || __instance == null) return true;
            ai = __instance; go = __0; dt = __1; run = true;
            Module.Guard("a follower at the Hoarstone's ground's edge", work);
            ai = null; go = null;
            return run;
        }

        private static void Work() { run = Ground.BeforeFollow(ai, go, dt); }
        private static readonly System.Action work = Work;
    }

    [HarmonyPatch]
    internal static class StayMarkPatch
    {
        private static Tameable tameable;
        private static bool followedBefore;

        private static bool Prepare()
        {
            return GameHooks.TameableRpcCommand != null && !Broken.Is(Feature.TameStayMark);
        }
        private static MethodBase TargetMethod() { return GameHooks.TameableRpcCommand; }
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.TameStayMark, typeof(StayMarkPatch), original, ex, harmony);
        }

        /// <summary>
        /// The following state is read before the command changes it and is passed to the postfix
        /// through __state. If the read throws, the state stays false.
        /// </summary>
        private static void Prefix(Tameable __instance, out bool __state)
        {
            __state = false;
            if (!Parts.ModuleOn || __instance == null) return;
            try { __state = Following.FollowingHere(__instance); }
            catch (Exception) { }
        }

        private static void Postfix(Tameable __instance, bool __state, bool __runOriginal)
        {
            // Skipped when the original did not run, so AfterCommand never sees a command that was
            // not carried out.
            if (!__runOriginal || !Parts.ModuleOn || __instance == null) return;
            tameable = __instance; followedBefore = __state;
            Module.Guard("marking a tame told to stay", work);
            tameable = null;
        }

        /// <summary>
        /// Ground.AfterCommand gets both the tame and whether it was following before the command.
        /// </summary>
        private static void Work() { Following.AfterCommand(tameable, followedBefore); }
        private static readonly System.Action work = Work;
    }
}
