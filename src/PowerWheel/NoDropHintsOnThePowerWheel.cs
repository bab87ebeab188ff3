using System;
using System.Reflection;
using HarmonyLib;
using Valheim.UI;

namespace PowerWheel
{
    // Keeps the game's drop hints from showing while the mod's wheel is open.
    //
    // The target method comes from GameHooks; the patch is skipped when it
    // isn't found, and a failure to apply it removes it and warns.
    [HarmonyPatch]
    internal static class NoDropHintsOnThePowerWheel
    {
        private static bool Prepare() { return GameHooks.ShowThrowHint != null; }
        private static MethodBase TargetMethod() { return GameHooks.ShowThrowHint; }

        private static void Postfix(RadialBase __instance, ref bool __result)
        {
            // Only the mod's own wheel loses its drop hints; other wheels keep them.
            if (__result && Module.IsOn && Wheel.IsOurs(__instance)) __result = false;
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            // Same as for the stone patch: the error is logged and swallowed.
            if (ex == null) return null;
            try { if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id); }
            catch (Exception) { }
            try { Module.Log.LogWarning("The game's drop hints may show under the power wheel: their patch couldn't be applied " + "(another mod's patch on the same method may have failed first). The wheel works on.\n" + ex); }
            catch (Exception) { }
            return null;
        }
    }
}
