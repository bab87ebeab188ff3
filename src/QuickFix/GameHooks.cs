/*
 * Finds private members of the game by reflection once, in Resolve, and keeps them as fields,
 * field references and delegates for the other methods. Resolve adds a readable description to
 * `missing` for each required member it can't find. It adds to `missingOptional` for features that
 * only lose some behaviour, and the wrapper for such a feature then does nothing. The accessors
 * for placement status, ghost and action pause call their field references directly, so they
 * expect Resolve to have run and found those fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuickFix
{
    // The game's members the mod reaches by reflection, looked up once; whatever is missing is
    // reported, as required or as optional.
    internal static class GameHooks
    {
        /// <summary>
        /// By-reference accessors built by Field; SetPlacementStatus writes through the reference
        /// into the player's own field.
        /// </summary>
        static AccessTools.FieldRef<Player, Player.PlacementStatus> placementStatus;
        static AccessTools.FieldRef<Player, GameObject> placementGhost;
        static AccessTools.FieldRef<Player, float> actionQueuePause;
        static MethodInfo doInteractAnimation;
        static Func<InventoryGui, ItemDrop.ItemData, bool> canRepair;
        // The game's translation table keyed by $token, and the cache its lookups answer from.
        // Each cleared when missing.
        static FieldInfo translations;
        static FieldInfo translationCache;
        static MethodInfo evictAll;
        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            translations = typeof(Localization).GetField("m_translations", BindingFlags.Instance | BindingFlags.NonPublic);
            translationCache = typeof(Localization).GetField("m_cache", BindingFlags.Instance | BindingFlags.NonPublic);
            evictAll = translationCache != null ? translationCache.FieldType.GetMethod(
                "EvictAll", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null) : null;
            // The table is used only when it is exactly a string-to-string dictionary and its
            // cache type has a public parameterless EvictAll; otherwise translations is nulled,
            // which turns SetWord into a no-op even though translationCache may still be set.
            if (translations == null || translations.FieldType != typeof(Dictionary<string, string>) || evictAll == null)
            {
                translations = null;
                missingOptional.Add("the stone's new name showing at once (it shows from the next start)");
            }

            updateKnownRecipes = typeof(Player).GetMethod("UpdateKnownRecipesList", BindingFlags.Instance | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (updateKnownRecipes == null)
                missingOptional.Add("the stone's recipe learned at once when it's offered again (it's learned at your next pickup)");
            if (OwnStoneLoadPatch.Target() == null)
                missingOptional.Add("keeping a stack of the stone larger than its stack size whole as it loads (the game cuts it)");
            // Static accepts a field whose type is T or derives from it, and adds to missing
            // otherwise.
            allStations = Static<List<CraftingStation>>(typeof(CraftingStation), "m_allStations", missing);
            allExtensions = Static<List<StationExtension>>(typeof(StationExtension), "m_allExtensions", missing);

            placementStatus = Field<Player.PlacementStatus>("m_placementStatus", missing);
            placementGhost = Field<GameObject>("m_placementGhost", missing);
            actionQueuePause = Field<float>("m_actionQueuePause", missing);
            // Looked up on Humanoid with one GameObject parameter; InteractGesture invokes it with
            // the player as the instance.
            doInteractAnimation = typeof(Humanoid).GetMethod("DoInteractAnimation", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(GameObject) }, null);
            if (doInteractAnimation == null)
                missingOptional.Add("the game's interact gesture at a Grinding Wheel or Smith's Anvil (Humanoid.DoInteractAnimation)");

            MethodInfo repair = typeof(InventoryGui).GetMethod("CanRepair", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(ItemDrop.ItemData) }, null);
            if (repair == null || repair.ReturnType != typeof(bool))
            {
                missing.Add("the game's repair rule (InventoryGui.CanRepair)");
                // The early return leaves canRepair unset, so GameCanRepair answers false.
                return;
            }
            // An open instance delegate: its first argument is the InventoryGui the method runs
            // on, so each call avoids reflection's Invoke.
            canRepair = (Func<InventoryGui, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<InventoryGui, ItemDrop.ItemData, bool>), repair);
        }

        static FieldInfo allStations;
        static FieldInfo allExtensions;
        internal static List<CraftingStation> AllStations()
        {
            // Reads the static list at call time, so the caller sees the game's current list; null
            // when the field wasn't found or holds another type.
            return allStations != null ? allStations.GetValue(null) as List<CraftingStation> : null;
        }

        internal static List<StationExtension> AllExtensions()
        {
            return allExtensions != null ? allExtensions.GetValue(null) as List<StationExtension> : null;
        }

        internal static Player.PlacementStatus PlacementStatus(Player player)
        {
            return placementStatus(player);
        }

        internal static void SetPlacementStatus(Player player, Player.PlacementStatus status)
        {
            placementStatus(player) = status;
        }

        internal static GameObject PlacementGhost(Player player)
        {
            return placementGhost(player);
        }

        internal static float ActionQueuePause(Player player)
        {
            return actionQueuePause(player);
        }

        internal static void InteractGesture(Player player, GameObject thing)
        {
            if (doInteractAnimation != null)
                doInteractAnimation.Invoke(player, new object[] { thing });
        }

        // The game's own answer for one item.
        internal static bool GameCanRepair(ItemDrop.ItemData item)
        {
            // False, not the game's rule, whenever the delegate wasn't built or no inventory
            // screen exists yet.
            return canRepair != null && InventoryGui.instance != null && canRepair(InventoryGui.instance, item);
        }

        // Sets one word in the game's translations table and empties the cache of words it has
        // already answered, so the next lookup meets the new one.
        internal static void SetWord(string key, string text)
        {
            if (translations == null)
                return;
            Localization localization = Localization.instance;
            Dictionary<string, string> table = localization != null ? translations.GetValue(localization) as Dictionary<string, string> : null;
            if (table == null)
                return;
            // Adds the key or overwrites its existing text.
            table[key] = text;
            // translationCache is non-null here, because translations is kept only when evictAll,
            // looked up from the cache's type, was found.
            object cache = translationCache.GetValue(localization);
            if (cache != null)
                evictAll.Invoke(cache, null);
        }

        // So the stone is learned when it's offered again, not when it's next picked up.
        internal static void LearnRecipes(Player player)
        {
            // Does nothing when the method wasn't found or there is no player.
            if (updateKnownRecipes != null && player != null)
                updateKnownRecipes.Invoke(player, null);
        }

        static FieldInfo Static<T>(Type type, string name, List<string> missing)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && typeof(T).IsAssignableFrom(field.FieldType))
                return field;
            // The report names the type and field, for example "the game's
            // CraftingStation.m_allStations".
            missing.Add("the game's " + type.Name + "." + name);
            return null;
        }

        static MethodInfo updateKnownRecipes;

        static AccessTools.FieldRef<Player, T> Field<T>(string name, List<string> missing)
        {
            FieldInfo field = typeof(Player).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Field requires the exact type, unlike Static, because FieldRefAccess builds a typed
            // reference to it; on a miss the accessor stays null.
            if (field == null || field.FieldType != typeof(T))
            {
                missing.Add("the game's Player." + name);
                return null;
            }
            return AccessTools.FieldRefAccess<Player, T>(field);
        }
    }
}
