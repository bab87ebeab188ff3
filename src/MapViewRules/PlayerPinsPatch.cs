/*
 * Wraps the game's UpdatePlayerPins. The prefix takes a SourceCall from PinRedraws.BeforeSource,
 * and the postfix hands it with Mover.Players to AfterSource inside Module.Guard. Because Guard
 * takes a parameterless Action, the map and call travel through static fields that are cleared in
 * finally. The patch applies only when UpdatePlayerPins was found, and a failure marks the players
 * mover lost.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// The game drawing other players' pins: before it, the state is taken; after it, the moved
    /// pins are dealt with.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerPinsPatch
    {
        private static bool Prepare()
        {
            return GameHooks.UpdatePlayerPins != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.UpdatePlayerPins;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PatchFailure.Contain(original, ex, harmony, delegate { PinRedraws.MoverLost(PinRedraws.Mover.Players); },
                "other players' pins (Minimap.UpdatePlayerPins)",
                "whenever another player's pin moves, every pin is drawn again, as the game does");
        }

        /// <summary>
        /// Last priority takes the state after every other prefix has run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Minimap __instance, out PinRedraws.SourceCall __state)
        {
            __state = PinRedraws.BeforeSource(__instance);
        }

        /// <summary>
        /// First priority handles the moves before any other postfix.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Minimap __instance, PinRedraws.SourceCall __state)
        {
            // Nothing is done when the call wasn't watched or the mod is off.
            if (!__state.Watching || !Module.IsOn) return;
            moved = __instance;
            call = __state;
            try { Module.Guard("moving other players' pins", After); }
            finally { moved = null; call = default(PinRedraws.SourceCall); }
        }

        /// <summary>
        /// The delegate is created once and reads the static fields set just before Guard runs it.
        /// </summary>
        private static readonly Action After = delegate {
            PinRedraws.AfterSource(moved, call, PinRedraws.Mover.Players);
        };

        private static Minimap moved;
        private static PinRedraws.SourceCall call;
    }
}
