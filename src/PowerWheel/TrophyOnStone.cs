using System;
using System.Reflection;
using HarmonyLib;

namespace PowerWheel
{
    // Notes the trophies placed at the boss stones when a stone is activated.
    //
    // The target method comes from GameHooks; the patch is skipped when it
    // isn't found. A failure in noting stops it for the rest of the session
    // with a warning, and a failure to apply the patch removes it and warns.
    [HarmonyPatch]
    internal static class TrophyOnStone
    {
        private static bool lost;

        /// <summary>
        /// Returning false makes Harmony skip this patch when the method was not found.
        /// </summary>
        private static bool Prepare() { return GameHooks.BossStoneSetActivated != null; }
        private static MethodBase TargetMethod() { return GameHooks.BossStoneSetActivated; }

        private static void Postfix(BossStone __instance, bool active)
        {
            // Only activations are noted, and only while the mod is on.
            if (!active || lost || !Module.IsOn) return;
            try { Trophies.SeenOn(__instance); }
            catch (Exception exception)
            {
                lost = true;
                Module.Log.LogWarning("Trophies on the boss stones are no longer noted this session (\"What counts as earned\" at " +
                    "TrophyAtStone counts what was noted, and powers taken at their stones).\n" + exception);
            }
        }

        /// <summary>
        /// Returning null swallows the patch error so the mod still loads; the unpatch removes only
        /// this mod's own patches on the method.
        /// </summary>
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            if (ex == null) return null;
            try { if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id); }
            catch (Exception) { }
            try
            {
                Module.Log.LogWarning("Trophies on the boss stones can't be noted: the patch on " +
                    "BossStone.SetActivated couldn't be applied (\"What counts as earned\" at " +
                    "TrophyAtStone counts powers taken at their stones). The wheel works on.\n" + ex);
            }
            catch (Exception) { }
            return null;
        }
    }
}
