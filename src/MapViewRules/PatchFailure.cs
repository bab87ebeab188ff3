using System;
using System.Reflection;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// What a patch that failed to apply leaves: its fallback is taken, the method is unpatched and a
    /// warning is logged; the exception is never passed on.
    /// </summary>
    internal static class PatchFailure
    {
        internal static Exception Contain(MethodBase original, Exception ex, Harmony harmony, Action lose, string what, string meanwhile)
        {
            // When Harmony calls cleanup without an error, the patch is left as it is.
            if (ex == null) return null;
            // Each step is guarded on its own, so a failure in one never stops the unpatching or
            // the log.
            try { lose(); }
            catch (Exception) { }
            try
            {
                // Only this Harmony id's patches are removed; other mods' patches on the method
                // stay.
                if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception) { }
            try
            {
                Module.Log.LogWarning(string.Format("Map View Rules couldn't follow {0}; another mod's patch on the same method may have failed first: {1}, until the game is started again. The rest of Map View Rules is not affected.\n{2}", what, meanwhile, ex));
            }
            catch (Exception) { }
            // Returning null tells Harmony to swallow the exception.
            return null;
        }
    }
}
