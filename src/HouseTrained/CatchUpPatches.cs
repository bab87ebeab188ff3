using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace HouseTrained
{
    [HarmonyPatch]
    internal static class CatchUpTamePatch
    {
        static Procreation procreation;

        static bool Prepare()
            => GameHooks.ProcreationAwake != null && !Broken.Is(Feature.CatchUpTames);

        static MethodBase TargetMethod() => GameHooks.ProcreationAwake;

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.CatchUpTames, typeof(CatchUpTamePatch), original, ex, harmony);

        static void Postfix(Procreation __instance, bool __runOriginal)
        {
            // Skips when an earlier prefix stopped the original, when catch-up is off, or with
            // nothing to note.
            if (!__runOriginal || !Parts.CatchUpOn || __instance == null) return;
            // The instance goes through a static field so the cached delegate below can be reused
            // on every call; it is cleared straight after so no tame is kept alive.
            procreation = __instance;
            BreedCatchUp.Safely("noting a tame as it loads", work);
            procreation = null;
        }

        static void Work() => BreedCatchUp.NoteTame(procreation);

        /// <summary>
        /// Made once so each postfix call passes the same delegate instead of allocating a new one.
        /// </summary>
        static readonly Action work = Work;
    }

    [HarmonyPatch]
    internal static class CatchUpEggPatch
    {
        static EggGrow egg;

        static bool Prepare()
            => GameHooks.EggGrowStart != null && !Broken.Is(Feature.CatchUpEggs);

        static MethodBase TargetMethod() => GameHooks.EggGrowStart;

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.CatchUpEggs, typeof(CatchUpEggPatch), original, ex, harmony);

        static void Postfix(EggGrow __instance, bool __runOriginal)
        {
            if (!__runOriginal || !Parts.CatchUpOn || __instance == null) return;
            // Same static hand-off as the tame patch: set, run through Safely, clear.
            egg = __instance;
            BreedCatchUp.Safely("noting an egg as it loads", work);
            egg = null;
        }

        static void Work() => BreedCatchUp.NoteEgg(egg);

        static readonly Action work = Work;
    }

    [HarmonyPatch]
    internal static class CatchUpFirePatch
    {
        static Fireplace fire;

        static bool Prepare()
            => GameHooks.FireplaceAwake != null && !Broken.Is(Feature.CatchUpFires);

        static MethodBase TargetMethod() => GameHooks.FireplaceAwake;

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.CatchUpFires, typeof(CatchUpFirePatch), original, ex, harmony);

        static void Postfix(Fireplace __instance, bool __runOriginal)
        {
            if (!__runOriginal || !Parts.CatchUpOn || __instance == null) return;
            // Same static hand-off as the tame patch: set, run through Safely, clear.
            fire = __instance;
            BreedCatchUp.Safely("noting a fire as it loads", work);
            fire = null;
        }

        static void Work() => BreedCatchUp.NoteFire(fire);

        static readonly Action work = Work;
    }

    // Held off while the catch-up is worked out.
    [HarmonyPatch]
    internal static class CatchUpHoldBreedingPatch
    {
        static Procreation procreation;
        static bool held;

        static bool Prepare()
            => GameHooks.CatchUpProcreate != null && !Broken.Is(Feature.CatchUpTames);

        static MethodBase TargetMethod() => GameHooks.CatchUpProcreate;

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.CatchUpTames, typeof(CatchUpHoldBreedingPatch), original, ex, harmony);

        /// <summary>
        /// Runs before other prefixes so a held tame skips the original and any prefix after this
        /// one.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Procreation __instance)
        {
            // Outside a catch-up every call goes through untouched.
            if (!BreedCatchUp.Working || __instance == null) return true;
            procreation = __instance;
            // Reset first so a failure inside Safely leaves held false and breeding runs as
            // normal.
            held = false;
            BreedCatchUp.Safely("holding a tame's breeding while its catch-up is worked out", work);
            procreation = null;
            // Returning false skips the original breeding step for this call.
            return !held;
        }

        static void Work() => held = BreedCatchUp.Held(procreation);

        static readonly Action work = Work;
    }

    [HarmonyPatch]
    internal static class CatchUpHoldEatingPatch
    {
        static MonsterAI ai;
        static bool held;

        static bool Prepare()
            => GameHooks.CatchUpConsume != null && !Broken.Is(Feature.CatchUpEating)
               && !Broken.Is(Feature.CatchUpTames);

        static MethodBase TargetMethod() => GameHooks.CatchUpConsume;

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.CatchUpEating, typeof(CatchUpHoldEatingPatch), original, ex, harmony);

        /// <summary>
        /// Runs first so a held tame does not reach the original eating check.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!BreedCatchUp.Working || __instance == null) return true;
            ai = __instance;
            // Reset first so a failure inside Safely lets eating go ahead.
            held = false;
            BreedCatchUp.Safely("holding a tame's eating while its catch-up is worked out", work);
            ai = null;
            if (!held) return true;
            // A skipped original leaves __result as set here, so the caller sees no meal taken.
            __result = false;
            return false;
        }

        static void Work() => held = BreedCatchUp.Held(ai);

        static readonly Action work = Work;
    }
}
