using System;
using System.Runtime.CompilerServices;
using BepInEx;

namespace UseCase
{
    /// <summary>
    /// Reaches the Configuration Manager helpers through Jotunn; when they cannot be reached, the link
    /// answers null.
    /// </summary>
    internal static class ManagerLink
    {
        internal static Action Rebuild()
        {
            // Any failure, including a missing Jotunn type, makes the link answer null.
            try { return RebuildFromJotunn(); }
            catch (Exception) { return null; }
        }
        internal static BaseUnityPlugin Plugin()
        {
            // After one failure the plugin call is not tried again.
            if (broken) { return null; }
            try { return PluginFromJotunn(); }
            catch (Exception) { broken = true; return null; }
        }
        private static bool broken;

        // Kept apart and not inlined, so that a missing referenced type fails inside the calls above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn()
        {
            // The method group becomes a delegate here, so calling it later still needs Jotunn
            // loaded.
            return Jotunn.Utils.ConfigManagerUtils.BuildSettingList;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn()
        {
            return Jotunn.Utils.ConfigManagerUtils.Plugin;
        }
    }
}
