/*
 * Two Harmony patches around breeding. BirthPatch calls Pens.AfterBirth at the start of its prefix
 * and again from a finalizer that runs however the procreation method ends, with Pens.BeforeBirth
 * between them while BirthsOn holds. EggPatch hands each item whose quality the game has just set
 * to Pens.AfterSetQuality. Each passes its argument to a cached parameterless delegate through a
 * static field that is cleared after the guarded call.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// A birth is noted before the game handles it, and what was noted is closed again
    /// afterwards, whatever happened.
    /// </summary>
    [HarmonyPatch]
    internal static class BirthPatch
    {
        static Procreation procreation;

        static bool Prepare()
        {
            return GameHooks.Procreate != null && GameHooks.SetLevel != null && !Broken.Is(Feature.PensBirths);
        }

        static MethodBase TargetMethod()
        { return GameHooks.Procreate; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.PensBirths, typeof(BirthPatch), original, ex, harmony); }

        static void Prefix(Procreation __instance)
        {
            // Runs before the BirthsOn check, so it happens on every procreation, births on or
            // off.
            Pens.AfterBirth();
            if (!Parts.BirthsOn)
            { return; }

            procreation = __instance;
            Module.Guard("noting a birth", work);
            procreation = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Pens.BeforeBirth(procreation); }

        /// <summary>
        /// Harmony runs this whether or not the original threw; returning __exception passes any
        /// exception on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            Pens.AfterBirth();
            return __exception;
        }
    }

    /// <summary>Puts a freshly made egg on its side of the pen's wall.</summary>
    [HarmonyPatch]
    internal static class EggPatch
    {
        static ItemDrop egg;

        /// <summary>
        /// Needs the Procreate hook as well, though it patches SetQuality.
        /// </summary>
        static bool Prepare()
        { return GameHooks.SetQuality != null && GameHooks.Procreate != null && !Broken.Is(Feature.PensEggs); }

        static MethodBase TargetMethod()
        { return GameHooks.SetQuality; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.PensEggs, typeof(EggPatch), original, ex, harmony); }

        static void Postfix(ItemDrop __instance, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped the original, and then the item is left
            // alone.
            if (!__runOriginal || !Parts.BirthsOn)
            { return; }

            egg = __instance;
            Module.Guard("putting an egg on its side of the wall", work);
            egg = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Pens.AfterSetQuality(egg); }
    }
}
