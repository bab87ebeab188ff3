using System;
using System.Reflection;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// The part of the game that keeps the pins in step with the map's centre: before it, whether a
    /// redraw was already asked for; after it, whether the pins are drawn again.
    /// </summary>
    [HarmonyPatch]
    internal static class CenterMapPatch
    {
        private static bool Prepare()
        {
            return GameHooks.CenterMap != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.CenterMap;
        }

        /// <summary>
        /// A failure here to apply the patch only loses the move shortcut; the hook is removed, not
        /// rethrown.
        /// </summary>
        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PatchFailure.Contain(original, ex, harmony, PinRedraws.Unhook,
                "the map's re-centering (Minimap.CenterMap)",
                "the pins are drawn again at every frame while you move, as the game does");
        }

        /// <summary>
        /// Whether a redraw of the pins was already asked for, before the game has resolved it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Minimap __instance, out bool __state)
        {
            __state = Module.IsOn && GameHooks.PinUpdateRequested(__instance);
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(Minimap __instance, bool __state)
        {
            // When switched off, moved pins are put back rather than decided on.
            if (!Module.IsOn) { Module.Guard("putting the map's pins back", Off); return; }
            centring = __instance;
            askedBefore = __state;
            // The static fields hand the arguments to a cached delegate and are cleared
            // afterwards.
            try { Module.Guard("deciding when the map's pins are drawn again", Decide); }
            finally { centring = null; }
        }

        private static readonly Action Off = PinRedraws.Off;

        private static Minimap centring;
        private static bool askedBefore;

        private static readonly Action Decide = delegate {
            PinRedraws.AfterCentring(centring, askedBefore);
        };
    }
}
