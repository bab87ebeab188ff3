using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// The game's drawing of the map's pins: before it, pins held in place are put back; after it,
    /// this mod draws its own rules over the result.
    /// </summary>
    [HarmonyPatch]
    internal static class UpdatePinsPatch
    {
        /// <summary>The map being drawn right now.</summary>
        private static Minimap drawing;

        /// <summary>
        /// Runs first, so the pins are back in place before any other mod's prefix looks at them.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            if (PinRedraws.Slid) Module.Guard("putting the map's pins back before they are drawn", PutBack);
        }

        /// <summary>
        /// Runs before Cartur's postfix, so its pins are sorted with the map's.
        /// </summary>
        [HarmonyBefore("com.jekkle.valheim.carturmappins")]
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Minimap __instance)
        {
            if (!Module.IsOn) return;
            drawing = __instance;
            // Delegates are read from static fields to avoid building a closure on every frame;
            // the finally clears the map even on a throw.
            try { Module.Guard("sorting the map's pins", Draw); }
            finally { drawing = null; }
        }

        private static readonly Action Draw = delegate {
            PinRedraws.Drawn(drawing);
            Drawing.Draw(drawing);
        };
        private static readonly Action PutBack = PinRedraws.BeforeDrawing;

        private static MethodBase TargetMethod()
        {
            return GameHooks.UpdatePins;
        }
    }
}
