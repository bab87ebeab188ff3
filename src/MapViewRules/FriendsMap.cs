/*
 * Resolve looks up two Minimap materials and the game's shared fade. If any of the three is
 * absent, all are dropped and the feature is reported as optional. Tick runs each LateUpdate:
 * while the mod is on and the setting is PinsOnly, it zeroes the fade on both materials and
 * remembers the map in held. When that stops applying, or the Minimap instance changes, Release
 * writes the game's own fade back. HidesPin is the separate rule for ExploredGroundOnly.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MapViewRules
{
    /// <summary>
    /// While the friends' map is set to show pins only, sets the shared-map fade of the map's two
    /// materials to zero every frame; on release the game's own fade is put back.
    /// </summary>
    internal static class FriendsMap
    {
        /// <summary>
        /// Resolve turns this name into fadeId once, and every read and write uses that ID.
        /// </summary>
        private const string FadeProperty = "_SharedFade";
        private static AccessTools.FieldRef<Minimap, Material> smallShader;
        private static AccessTools.FieldRef<Minimap, Material> largeShader;
        private static AccessTools.FieldRef<Minimap, float> gameFade;
        private static int fadeId;
        /// <summary>
        /// The map whose materials currently have their fade taken off.
        /// </summary>
        private static Minimap held;

        /// <summary>
        /// All three lookups must be present, or none of them is used.
        /// </summary>
        private static bool CanHoldFog { get { return smallShader != null && largeShader != null && gameFade != null; } }

        internal static void Resolve(List<string> missingOptional)
        {
            smallShader = Field<Material>("m_mapSmallShader");
            largeShader = Field<Material>("m_mapLargeShader");
            gameFade = Field<float>("m_sharedMapDataFade");
            fadeId = Shader.PropertyToID(FadeProperty);
            if (CanHoldFog) return;
            // Clearing all three leaves no partial set behind CanHoldFog.
            smallShader = null;
            largeShader = null;
            gameFade = null;
            missingOptional.Add("Minimap.m_mapSmallShader, m_mapLargeShader or m_sharedMapDataFade (\"Friends' map: Pins only\" then leaves the friends' explored ground as the game draws it)");
        }

        internal static bool HidesPin(Minimap.PinData pin, RecordIndex record, bool recordPending)
        {
            // This hides pins with a nonzero owner ID, except those Sorter.MadeByCartur attributes
            // to Cartur's Map Pins.
            return Settings.FriendsMap.Value == FriendsMapShows.ExploredGroundOnly && pin.m_ownerID != 0
                && !Sorter.MadeByCartur(pin, record, recordPending);
        }

        internal static void Tick()
        {
            Minimap map = Minimap.instance;
            bool want = Module.IsOn && CanHoldFog && map != null && Settings.FriendsMap.Value == FriendsMapShows.PinsOnly;
            // If the instance changed, the old map gets its fade back before the new one is
            // zeroed.
            if (held != null && (!want || held != map)) Release();
            if (!want) return;
            Material small = smallShader(map), large = largeShader(map);
            // Missing materials leave held unset, so nothing is restored later.
            if (small == null || large == null) return;
            // It writes only when the value isn't already zero.
            if (small.GetFloat(fadeId) != 0f) small.SetFloat(fadeId, 0f);
            if (large.GetFloat(fadeId) != 0f) large.SetFloat(fadeId, 0f);
            held = map;
        }

        internal static void Release()
        {
            Minimap map = held;
            // held is cleared before restoring, so a later Tick won't release the same map twice.
            held = null;
            if (map == null || !CanHoldFog) return;
            float fade = gameFade(map);
            Material small = smallShader(map), large = largeShader(map);
            if (small != null) small.SetFloat(fadeId, fade);
            if (large != null) large.SetFloat(fadeId, fade);
        }

        private static AccessTools.FieldRef<Minimap, T> Field<T>(string name)
        {
            FieldInfo field = typeof(Minimap).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A field of another type counts as absent.
            if (field == null || field.FieldType != typeof(T)) return null;
            return AccessTools.FieldRefAccess<Minimap, T>(field);
        }
    }
}
