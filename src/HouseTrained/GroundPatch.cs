/*
 * Patches the game's ground-contact update so that, for a tamed character that has ground contact
 * while GroundOn holds, Pens.BeforeGroundContact runs before the game's own update. The character
 * reaches the cached parameterless delegate through the static tame field, which is cleared again
 * once the guarded call returns.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>Keeps a tame off other creatures and fences, before the game settles on
    /// what it stands on.</summary>
    [HarmonyPatch]
    internal static class GroundPatch
    {
        static Character tame;

        static bool Prepare()
        {
            // If any hook is missing or the feature is marked broken, Harmony leaves the method
            // unpatched.
            return GameHooks.UpdateGroundContact != null && GameHooks.GroundContact != null && GameHooks.GroundCollider != null && GameHooks.GroundPoint != null
                && GameHooks.Body != null && GameHooks.ResetGroundContact != null && !Broken.Is(Feature.PensGround);
        }

        static MethodBase TargetMethod()
        { return GameHooks.UpdateGroundContact; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.PensGround, typeof(GroundPatch), original, ex, harmony); }

        static void Prefix(Character __instance)
        {
            if (!Parts.GroundOn || !GameHooks.GroundContact(__instance) || !__instance.IsTamed())
            { return; }

            tame = __instance;
            Module.Guard("keeping a tame off creatures and fences", work);
            tame = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Pens.BeforeGroundContact(tame); }
    }
}
