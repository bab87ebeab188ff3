using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Utils;
using UnityEngine;

namespace QuickFix
{
    // The settings manager as Jotunn exposes it. Every Jotunn call sits in a method of its own,
    // so a missing or changed Jotunn fails only there and leaves the caller with nothing.
    internal static class ManagerLink
    {
        static bool broken;

        /// <summary>
        /// Catches the failure of the inner call, which the JIT raises only when the method is
        /// compiled.
        /// </summary>
        internal static Action Rebuild()
        {
            try
            {
                return RebuildFromJotunn();
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static BaseUnityPlugin Plugin()
        {
            // After one failure Jotunn is not tried again.
            if (broken)
                return null;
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

        /// <summary>
        /// No inlining, so a missing Jotunn type fails in this method instead of in the caller with
        /// its try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Action RebuildFromJotunn()
        {
            return ConfigManagerUtils.BuildSettingList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static BaseUnityPlugin PluginFromJotunn()
        {
            return ConfigManagerUtils.Plugin;
        }
    }
}
