using System;
using BepInEx;
using Jotunn.Utils;

namespace TopperUpper
{
    // The one place the mod reaches for Configuration Manager, through Jotunn. Either lookup failing leaves the
    // settings screen as it was instead of crashing, and a failed plugin lookup isn't tried again.
    internal static class ManagerLink
    {
        /// <summary>
        /// Set on the first failed plugin lookup and never cleared, so later calls return null
        /// without touching Jotunn again.
        /// </summary>
        private static bool broken;

        internal static Action Rebuild()
        {
            // A failed rebuild is not remembered, unlike a failed plugin lookup, so each call
            // tries again.
            try { return RebuildFromJotunn(); } catch (Exception) { return null; }
        }

        internal static BaseUnityPlugin Plugin()
        {
            if (broken) return null;

            try { return PluginFromJotunn(); } catch (Exception) { broken = true; return null; }
        }

        // Kept out of line, so Jotunn is only loaded when one of these is actually called.
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn() { return ConfigManagerUtils.BuildSettingList; }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn() { return ConfigManagerUtils.Plugin; }
    }
}
