using System;
using System.Runtime.CompilerServices;
using BepInEx;

namespace Hoarstone
{
    /// <summary>
    /// The two calls the tools need from Jotunn's ConfigurationManager support,
    /// behind methods marked so the JIT does not inline them into callers, which
    /// then keep working where Jotunn is not loaded.
    /// </summary>
    internal static class ManagerLink
    {
        private static bool broken;

        /// <summary>
        /// Not inlined, so a missing Jotunn fails only when this runs, inside the caller's try,
        /// rather than when the caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn() => Jotunn.Utils.ConfigManagerUtils.BuildSettingList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn() => Jotunn.Utils.ConfigManagerUtils.Plugin;

        /// <summary>The manager's own rebuild, where Jotunn has one, and nothing where it is not there.</summary>
        internal static Action Rebuild()
        {
            // Not remembered as broken, so every call tries again and returns null while Jotunn is
            // absent.
            try { return RebuildFromJotunn(); }
            catch (Exception) { return null; }
        }

        /// <summary>Jotunn's own link to the plugin, where a new enough Jotunn has one.</summary>
        internal static BaseUnityPlugin Plugin()
        {
            // Once a call has failed it is not tried again.
            if (broken) return null;
            try { return PluginFromJotunn(); }
            catch (Exception) { broken = true; return null; }
        }
    }
}
