using System;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Utils;

namespace StoreStash
{
    /// <summary>
    /// The link to Jotunn's configuration manager helpers, kept in methods of their own that are
    /// never inlined, so a missing or broken Jotunn only makes these calls return null.
    /// </summary>
    internal static class ManagerLink
    {
        /// <summary>
        /// Once the plugin lookup has thrown, it is not tried again.
        /// </summary>
        private static bool broken;

        /// <summary>Jotunn's rebuild of the setting list, or null when it can't be had.</summary>
        internal static Action Rebuild()
        {
            try
            {
                // A failure to load Jotunn surfaces as an exception when the non-inlined method is
                // compiled, which the catch here can take.
                return RebuildFromJotunn();
            }
            catch (Exception)
            {
                // Unlike Plugin, a failure here does not set broken, so each call tries again.
                return null;
            }
        }

        /// <summary>The plugin Jotunn's helper reports, or null once asking it has failed.</summary>
        internal static BaseUnityPlugin Plugin()
        {
            if (broken) return null;

            try
            {
                return PluginFromJotunn();
            }
            catch (Exception)
            {
                broken = true;
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn() => ConfigManagerUtils.BuildSettingList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn() => ConfigManagerUtils.Plugin;
    }
}
