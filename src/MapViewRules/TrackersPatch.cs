/*
 * Wraps Cartur's Map Pins' tracker drawing the same way the players patch wraps UpdatePlayerPins.
 * State is taken before the call and handed with Mover.Trackers to PinRedraws.AfterSource after
 * it. The target gives no Minimap, so Minimap.instance is used at both ends. The patch needs both
 * the tracker method and CanMovePins, and a failure marks the trackers mover lost.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// Cartur's Map Pins drawing its trackers - the pins of boats, carts and tames it keeps: before it,
    /// the state is taken; after it, the moved pins are dealt with.
    /// </summary>
    [HarmonyPatch]
    internal static class TrackersPatch
    {
        private static bool Prepare()
        {
            return Cartur.TrackersDraw != null && GameHooks.CanMovePins;
        }

        private static MethodBase TargetMethod()
        {
            return Cartur.TrackersDraw;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PatchFailure.Contain(original, ex, harmony, delegate { PinRedraws.MoverLost(PinRedraws.Mover.Trackers); },
                "Cartur's Map Pins' trackers (Trackers.Draw)",
                "whenever a pin it keeps on a boat, cart or tame moves, every pin is drawn again, as without this mod");
        }

        [HarmonyPriority(Priority.Last)]
        private static void Prefix(out PinRedraws.SourceCall __state)
        {
            // Last priority takes the state after all other prefixes, from the current
            // Minimap.instance.
            __state = PinRedraws.BeforeSource(Minimap.instance);
        }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(PinRedraws.SourceCall __state)
        {
            // Nothing is done when the call wasn't watched or the mod is off.
            if (!__state.Watching || !Module.IsOn) return;
            moved = Minimap.instance;
            call = __state;
            // The fields hold the map and call for Guard's parameterless Action, and finally
            // clears them.
            try { Module.Guard("moving the pins of boats, carts and tames", After); }
            finally { moved = null; call = default(PinRedraws.SourceCall); }
        }

        /// <summary>
        /// The delegate is created once and reads the static fields set just before Guard runs it.
        /// </summary>
        private static readonly Action After = delegate {
            PinRedraws.AfterSource(moved, call, PinRedraws.Mover.Trackers);
        };

        private static Minimap moved;
        private static PinRedraws.SourceCall call;
    }
}
