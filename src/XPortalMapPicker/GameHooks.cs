using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace XPortalMapPicker
{
    /// <summary>
    /// What this mod takes out of the game's own code: the map's clicks it holds back while picking, the logout that
    /// ends picking, and the map's pin list and pin name part, which the game keeps to itself.
    /// </summary>
    internal static class GameHooks
    {
        private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> pins;
        private static AccessTools.FieldRef<Minimap, GameObject> pinNamePrefab;

        internal static MethodBase MapLeftClick { get; private set; }
        internal static MethodBase MapRightClick { get; private set; }
        internal static MethodBase MapDoubleClick { get; private set; }

        /// <summary>
        /// Null when the game has no such method; picking then isn't ended at logout.
        /// </summary>
        internal static MethodBase WorldShutdown { get; private set; }

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            MapLeftClick = Method(typeof(Minimap), "OnMapLeftClick", missing);
            MapRightClick = Method(typeof(Minimap), "OnMapRightClick", missing);
            MapDoubleClick = Method(typeof(Minimap), "OnMapDoubleClick", missing);
            WorldShutdown = Method(typeof(ZNet), "Shutdown", null);
            if (WorldShutdown == null) missingOptional.Add("ZNet.Shutdown (picking on the map isn't ended at logout)");
            pins = Field<List<Minimap.PinData>>("m_pins");
            if (pins == null) missingOptional.Add("Minimap.m_pins (a portal pin taken off the map by something else comes back only when its portal changes)");
            // The portal pins warn for themselves when a name under the pointer is wanted and this is missing.
            pinNamePrefab = Field<GameObject>("m_pinNamePrefab");
        }

        /// <summary>
        /// Every pin on the map, the game's own list; null when it can't be read.
        /// </summary>
        internal static IEnumerable<Minimap.PinData> Pins(Minimap map)
        {
            return map == null || pins == null ? null : pins(map);
        }

        /// <summary>
        /// The part the map copies for a pin's name, or null.
        /// </summary>
        internal static GameObject PinNamePrefab(Minimap map)
        {
            return map == null || pinNamePrefab == null ? null : pinNamePrefab(map);
        }

        /// <summary>
        /// The method with no parameters, or null, named in <paramref name="missing"/> when that is given.
        /// </summary>
        private static MethodInfo Method(Type type, string name, List<string> missing)
        {
            MethodInfo found = AccessTools.Method(type, name, Type.EmptyTypes);
            if (found == null) missing?.Add(type.Name + "." + name);
            return found;
        }

        private static AccessTools.FieldRef<Minimap, T> Field<T>(string name)
        {
            FieldInfo field = AccessTools.Field(typeof(Minimap), name);
            return field == null || field.FieldType != typeof(T) ? null : AccessTools.FieldRefAccess<Minimap, T>(field);
        }
    }
}
