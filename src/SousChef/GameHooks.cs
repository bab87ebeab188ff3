/*
 * Finds CookingStation's non-public members by name once, in Resolve, and caches them as fields,
 * methods and two delegates so the rest of the mod can read a station's view, slot effects and
 * sounds, set or redraw a slot, spawn an item and ask whether the fire is lit or anything uncooked
 * remains. The accessors below have no null checks of their own and rely on Resolve having found
 * every member, which is what an empty addition to missing means.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SousChef
{
    /// <summary>
    /// The game's own cooking machinery, found once by name through reflection, with the two
    /// checks turned into delegates.
    ///
    /// Anything that isn't there is reported as missing.
    /// </summary>
    internal static class GameHooks
    {
        internal static FieldInfo View;
        internal static FieldInfo SlotEffects;
        internal static FieldInfo SlotSounds;
        internal static Type SoundType;

        private static MethodInfo setSlot;
        private static MethodInfo spawnItem;
        private static MethodInfo setSlotVisual;
        private static Func<CookingStation, bool> isFireLit;
        private static Func<CookingStation, bool> haveUncookedItem;

        /// <summary>The station status enum's value 0, passed for a slot that isn't done.</summary>
        private static object notDone;

        /// <summary>
        /// Adds one entry to missing when any required member is absent or has an unexpected type.
        /// </summary>
        internal static void Resolve(System.Collections.Generic.List<string> missing,
                                     System.Collections.Generic.List<string> missingOptional)
        {
            var type = typeof(CookingStation);

            View = type.GetField("m_nview", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            SlotEffects = type.GetField("m_ps", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            SlotSounds = type.GetField("m_as", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            // SetSlot and SetSlotVisual are looked up by their exact parameter lists, which
            // include the nested Status enum, so both stay null and the hooks count as not ready
            // when the enum is absent or isn't an enum.
            var statusType = type.GetNestedType("Status", BindingFlags.NonPublic | BindingFlags.Public);
            if (statusType != null && statusType.IsEnum)
            {
                // Enum.ToObject boxes 0 as the Status type itself, so reflective Invoke accepts it
                // where that enum is expected.
                notDone = Enum.ToObject(statusType, 0);
                setSlot = type.GetMethod("SetSlot", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(int), typeof(string), typeof(float), statusType, typeof(bool) }, null);
                setSlotVisual = type.GetMethod("SetSlotVisual", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(int), typeof(string), typeof(bool), statusType }, null);
            }

            spawnItem = type.GetMethod("SpawnItem", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                null, new[] { typeof(string), typeof(int), typeof(Vector3), typeof(bool) }, null);

            var lit = type.GetMethod("IsFireLit", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                null, Type.EmptyTypes, null);
            var uncooked = type.GetMethod("HaveUncookedItem", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
                null, Type.EmptyTypes, null);
            // The bool return type is checked first, so a delegate of type Func<CookingStation,
            // bool> is built only from a method that actually returns bool.
            if (lit != null && lit.ReturnType == typeof(bool))
                isFireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(lit);
            if (uncooked != null && uncooked.ReturnType == typeof(bool))
                haveUncookedItem = AccessTools.MethodDelegate<Func<CookingStation, bool>>(uncooked);

            // SoundType is the element type of the m_as array; readiness below requires it to
            // derive from Component.
            SoundType = SlotSounds?.FieldType.IsArray == true ? SlotSounds.FieldType.GetElementType() : null;

            // Every field type is checked along with its presence, so a member that kept its name
            // but changed type also makes the hooks not ready.
            bool ready = View != null && View.FieldType == typeof(ZNetView)
                      && SlotEffects != null && SlotEffects.FieldType == typeof(ParticleSystem[])
                      && SoundType != null && typeof(Component).IsAssignableFrom(SoundType)
                      && setSlot != null && setSlotVisual != null && spawnItem != null
                      && isFireLit != null && haveUncookedItem != null;

            if (!ready)
                missing.Add("the game's cooking stations as this version knows them (a game update changed them)");
        }

        /// <summary>
        /// Each returns null when the stored value is not of the expected type.
        /// </summary>
        internal static ZNetView ViewOf(CookingStation station) => View.GetValue(station) as ZNetView;
        internal static ParticleSystem[] EffectsOf(CookingStation station) =>
            SlotEffects.GetValue(station) as ParticleSystem[];
        internal static Array SoundsOf(CookingStation station) => SlotSounds.GetValue(station) as Array;

        /// <summary>
        /// Empties the slot: empty item, zero cooked time, the not-done status and no cheat flag.
        /// </summary>
        internal static void ClearSlot(CookingStation station, int slot)
            => setSlot.Invoke(station, new object[] { slot, string.Empty, 0f, notDone, false });

        /// <summary>
        /// Same call as ClearSlot, so a placed item starts at zero cooked time and not done,
        /// carrying the given cheat flag.
        /// </summary>
        internal static void PutIn(CookingStation station, int slot, string item, bool cheated)
            => setSlot.Invoke(station, new object[] { slot, item, 0f, notDone, cheated });

        /// <summary>
        /// SpawnItem takes the item first and the slot second, the reverse of this wrapper's
        /// parameters.
        /// </summary>
        internal static void Spawn(CookingStation station, string item, int slot, Vector3 toward, bool cheated)
            => spawnItem.Invoke(station, new object[] { item, slot, toward, cheated });

        internal static void Draw(CookingStation station, int slot, string item)
            => setSlotVisual.Invoke(station, new object[] { slot, item, false, notDone });

        /// <summary>
        /// These call the cached delegates directly rather than going through MethodInfo.Invoke.
        /// </summary>
        internal static bool FireLit(CookingStation station) => isFireLit(station);
        internal static bool HaveUncooked(CookingStation station) => haveUncookedItem(station);
    }
}
