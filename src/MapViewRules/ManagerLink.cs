using System;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Utils;

namespace MapViewRules
{
    /// <summary>
    /// The one place this mod mentions Jotunn: it is named only inside methods that are never inlined,
    /// so a failure to load it is caught here.
    /// </summary>
    internal static class ManagerLink
    {
        /// <summary>
        /// Once reading the plugin has failed, it isn't tried again.
        /// </summary>
        private static bool broken;

        /// <summary>
        /// Jotunn's BuildSettingList, which has the manager re-read its setting list; null where it isn't there.
        /// </summary>
        internal static Action Rebuild()
        {
            // Not latched like Plugin: called once in Resolve, with a null result meaning no
            // rebuilds.
            try { return RebuildFromJotunn(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Jotunn's record of the Configuration Manager's plugin; null where it can't be had.
        /// </summary>
        internal static BaseUnityPlugin Plugin()
        {
            if (broken) return null;
            try { return PluginFromJotunn(); }
            catch (Exception) { broken = true; return null; }
        }

        /// <summary>
        /// Without NoInlining, the reference to Jotunn could be inlined into the caller, so the
        /// load failure would be thrown outside the try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn() { return ConfigManagerUtils.BuildSettingList; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn() { return ConfigManagerUtils.Plugin; }
    }
}
