using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using DrareVex.Chests;

namespace ReserveStock
{
    /// <summary>
    /// HexQuickStackStorage, found through the loader: its test of whether a chest may be used (a chest first, a yes
    /// or no back) and its stacking into one chest (a chest second), which Reserve Stock's patches narrow.
    /// </summary>
    internal static class Hex
    {
        internal const string Guid = "com.hex.quickstackstorage";
        internal const string Name = "HexQuickStackStorage";

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Its test of whether its quick stack may use a chest, or null.</summary>
        internal static MethodBase CanUseContainer { get; private set; }

        /// <summary>Its stacking into one chest (its Place stacks), or null.</summary>
        internal static MethodBase QuickStackOne { get; private set; }

        /// <summary>What the ready message says about it.</summary>
        internal static string Status { get; private set; } = string.Empty;

        internal static void Resolve(List<string> missingOptional)
        {
            CanUseContainer = null;
            QuickStackOne = null;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            {
                Status = Name + " isn't installed.";
                return;
            }
            Type[] types = info.Instance.GetType().Assembly.GetTypes();
            CanUseContainer = types.SelectMany(type => type.GetMethods(Any)).FirstOrDefault(method => method.Name == nameof(CanUseContainer)
                && method.ReturnType == typeof(bool) && method.GetParameters().Length > 0 && method.GetParameters()[0].ParameterType == typeof(Container));
            QuickStackOne = types.SelectMany(type => type.GetMethods(Any)).FirstOrDefault(method => method.Name == nameof(QuickStackOne)
                && method.GetParameters().Length > 1 && method.GetParameters()[1].ParameterType == typeof(Container));
            if (CanUseContainer == null) missingOptional.Add(Name + "'s chest test (its quick stack may use reserved chests)");
            if (QuickStackOne == null) missingOptional.Add(Name + "'s Place stacks (it isn't kept out of reserved chests)");
            Status = CanUseContainer != null
                ? Name + " is installed: its quick stack leaves reserved chests alone."
                : Name + " is installed, but its quick stack couldn't be reached: it may use reserved chests.";
        }

        /// <summary>Whether Hex's quick stack may use the chest: not reserved, and not someone's chest kept from others' mods.</summary>
        internal static bool MayUse(Container chest, bool usable)
            => usable && chest != null && !ChestReserve.IsReserved(chest) && ChestAccess.MayTouch(chest);
    }
}
