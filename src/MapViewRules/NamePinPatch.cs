/*
 * Runs a prefix on the game's CreateMapNamePin that calls PinRedraws.NameMade for each pin name,
 * before the game makes it. The patch applies only when pins can move alone and either other
 * players' pins or Cartur's trackers can be followed. If it fails, both of those movers are marked
 * lost.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// The game's making of a pin's name: each one made is reported before the game makes it.
    /// </summary>
    [HarmonyPatch]
    internal static class NamePinPatch
    {
        private static bool Prepare()
        {
            // Either mover source is enough to need name counting.
            return GameHooks.CanMovePins && (GameHooks.UpdatePlayerPins != null || Cartur.TrackersDraw != null);
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.CreateMapNamePin;
        }

        private static System.Exception Cleanup(MethodBase original, System.Exception ex, Harmony harmony)
        {
            return PatchFailure.Contain(original, ex, harmony, delegate {
                PinRedraws.MoverLost(PinRedraws.Mover.Players);
                PinRedraws.MoverLost(PinRedraws.Mover.Trackers);
            }, "the game's pin names (Minimap.CreateMapNamePin)",
                "whenever a pin that moves by itself moves, every pin is drawn again, as the game does");
        }

        /// <summary>
        /// First priority reports the name ahead of any other prefix.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            PinRedraws.NameMade();
        }
    }
}
