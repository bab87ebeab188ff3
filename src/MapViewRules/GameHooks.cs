/*
 * Looks up by reflection, once during Resolve, the Minimap members the mod reads, writes and
 * patches, and exposes them through accessors that tolerate a null map. UpdatePins, m_pins and
 * m_pinUpdateRequired are required and go into missing. The others go into missingOptional, each
 * with the fallback the player then sees. CanMovePins gathers what moving single pins needs, and
 * UpdatePlayerPins is looked up only when it holds. The request-flag accessors read and write the
 * game's own m_pinUpdateRequired directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MapViewRules
{
    /// <summary>
    /// What this mod takes out of the game's own code: the Minimap's pin lists, fields and the methods it patches.
    /// </summary>
    internal static class GameHooks
    {
        /// <summary>
        /// Each reference is null when its field is missing or has another type.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> pins;
        private static AccessTools.FieldRef<Minimap, bool> pinUpdateRequired;
        private static AccessTools.FieldRef<Minimap, bool[]> visibleIconTypes;
        private static AccessTools.FieldRef<Minimap, float> sharedMapDataFade;
        private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> playerPins;

        internal static MethodInfo UpdatePins { get; private set; }
        internal static MethodInfo CenterMap { get; private set; }
        internal static MethodInfo UpdatePlayerPins { get; private set; }
        internal static MethodInfo CreateMapNamePin { get; private set; }
        /// <summary>
        /// True only when CenterMap, CreateMapNamePin, m_visibleIconTypes and m_sharedMapDataFade
        /// are all found.
        /// </summary>
        internal static bool CanMovePins { get; private set; }

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            UpdatePins = Method("UpdatePins", Type.EmptyTypes);
            if (UpdatePins == null) missing.Add("Minimap.UpdatePins");
            CenterMap = Method("CenterMap", new Type[] { typeof(Vector3) });
            if (CenterMap == null) missingOptional.Add("Minimap.CenterMap (the pins are drawn again at every frame while you move, as the game does)");
            // Field<T> adds "Minimap.m_pins" or "Minimap.m_pinUpdateRequired" to missing when the
            // field is not found.
            pins = Field<List<Minimap.PinData>>("m_pins", missing);
            pinUpdateRequired = Field<bool>("m_pinUpdateRequired", missing);
            // This is reported in no list of its own; the combined message below covers it.
            CreateMapNamePin = Method("CreateMapNamePin", new Type[] { typeof(Minimap.PinData), typeof(RectTransform) });
            visibleIconTypes = OptionalField<bool[]>("m_visibleIconTypes");
            sharedMapDataFade = OptionalField<float>("m_sharedMapDataFade");
            CanMovePins = CenterMap != null && CreateMapNamePin != null && visibleIconTypes != null && sharedMapDataFade != null;
            // It stays null unless CanMovePins, so PlayerPinsPatch.Prepare then skips its patch.
            UpdatePlayerPins = CanMovePins ? Method("UpdatePlayerPins", new Type[] { typeof(float) }) : null;
            // This one is optional and has no message; PlayerPins returns null without it.
            playerPins = OptionalField<List<Minimap.PinData>>("m_playerPins");
            // The message is added only when CenterMap exists, since the CenterMap message above
            // already covers its absence.
            if (CenterMap != null && (!CanMovePins || UpdatePlayerPins == null))
                missingOptional.Add("what the game's Minimap needs for moving pins alone (UpdatePlayerPins, CreateMapNamePin, m_visibleIconTypes, m_sharedMapDataFade): whenever a pin that moves by itself moves, every pin is drawn again, as the game does");
        }

        /// <summary>
        /// The full list, in the order the game keeps it; never a copy.
        /// </summary>
        internal static List<Minimap.PinData> Pins(Minimap map)
        {
            // It returns null only for a null map.
            return map == null ? null : pins(map);
        }

        /// <summary>
        /// The game's list of other players' pins; null where the game doesn't hold it.
        /// </summary>
        internal static List<Minimap.PinData> PlayerPins(Minimap map)
        {
            return map == null || playerPins == null ? null : playerPins(map);
        }

        /// <summary>
        /// Whether the game shows pins of this kind. Without the array, or for an index outside it,
        /// the kind counts as shown.
        /// </summary>
        internal static bool KindShown(Minimap map, Minimap.PinType kind)
        {
            // For example, kind index 3 with a two-entry array counts as shown.
            bool[] visible = visibleIconTypes != null ? visibleIconTypes(map) : null;
            int at = (int)kind;
            return visible == null || at < 0 || at >= visible.Length || visible[at];
        }

        /// <summary>
        /// The game's shared-map fade; 1 where the game doesn't hold it.
        /// </summary>
        internal static float SharedMapFade(Minimap map)
        {
            // Falls back to 1 when the field wasn't found.
            return sharedMapDataFade == null ? 1f : sharedMapDataFade(map);
        }

        internal static void RequestPinUpdate(Minimap map)
        {
            // Sets the game's own redraw flag; a null map is ignored.
            if (map != null) pinUpdateRequired(map) = true;
        }

        internal static bool PinUpdateRequested(Minimap map)
        {
            // CenterMapPatch reads this before the game's centring.
            return map != null && pinUpdateRequired(map);
        }

        internal static void CancelPinUpdate(Minimap map)
        {
            if (map != null) pinUpdateRequired(map) = false;
        }

        private static MethodInfo Method(string name, Type[] parameters)
        {
            // Parameter types must match exactly; a method of that name with other parameters
            // gives null.
            return typeof(Minimap).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, parameters, null);
        }

        private static AccessTools.FieldRef<Minimap, T> Field<T>(string name, List<string> missing)
        {
            // OptionalField plus a "Minimap." entry in missing when it is absent.
            AccessTools.FieldRef<Minimap, T> found = OptionalField<T>(name);
            if (found == null) missing.Add("Minimap." + name);
            return found;
        }

        private static AccessTools.FieldRef<Minimap, T> OptionalField<T>(string name)
        {
            FieldInfo field = typeof(Minimap).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A same-named field of another type is treated as absent.
            if (field == null || field.FieldType != typeof(T)) return null;
            return AccessTools.FieldRefAccess<Minimap, T>(field);
        }
    }
}
