using System;
using System.Runtime.CompilerServices;
using BepInEx;
using DrareVex.Kit;
using UnityEngine;

#nullable disable

namespace PortionControl
{
    // the only calls into Jotunn, each in a method of its own that isn't inlined, so the module runs on without it
    internal static class ManagerLink
    {
        // set once the plugin couldn't be reached: it isn't asked for again
        private static bool broken;

        /// <summary>
        /// The first failure is remembered, so a missing Jotunn doesn't throw on every frame that
        /// draws a title row.
        /// </summary>
        internal static BaseUnityPlugin Plugin()
        {
            if (broken) return null;

            try { return PluginFromJotunn(); }
            catch (Exception)
            {
                broken = true;

                return null;
            }
        }

        internal static Action Rebuild()
        {
            try { return RebuildFromJotunn(); }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Kept out of line so Jotunn's types are only resolved when this runs, inside the caller's
        /// try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn() => Jotunn.Utils.ConfigManagerUtils.BuildSettingList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn() => Jotunn.Utils.ConfigManagerUtils.Plugin;
    }
}
