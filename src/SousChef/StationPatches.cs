using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SousChef
{
    // A placed or loaded station gets its slot count as soon as it wakes.
    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class StationAwake
    {
        private static void Postfix(CookingStation __instance)
        {
            // While the module is off, stations wake as the game builds them.
            if (!Module.IsOn) return;
            Module.Guard("setting up a cooking station", () =>
            {
                var station = Stations.Get(__instance);
                var zdo = station?.Zdo;
                if (zdo == null) return;
                // Only the view's owner passes true here, which bears on how the count is set.
                station.Apply(Counts.Target(station, zdo, station.View.IsOwner()));
            });
        }
    }

    // The station gets its count before a player uses it, interacts with it, or it checks
    // which items it can take.
    [HarmonyPatch]
    internal static class StationPress
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CookingStation), "OnUseItem");
            yield return AccessTools.Method(typeof(CookingStation), "OnInteract");
            yield return AccessTools.Method(typeof(CookingStation), "CanUseItems");
        }

        private static void Prefix(CookingStation __instance)
        {
            // These three are the entry points that read the slots, so the count is set before any
            // of them.
            if (Module.IsOn) Module.Guard("giving a cooking station its number of slots", () => Cooking.GiveCount(__instance));
        }
    }

    // The station gets its count before each cooking update, ahead of other patches.
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class StationCountFirst
    {
        /// <summary>
        /// First priority, together with the before list, sets the count before other mods' cooking
        /// patches see the slots.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("obtetia.drarevex.topperupper", "obtetia.topperupper")]
        private static void Prefix(CookingStation __instance)
        {
            if (Module.IsOn) Module.Guard("giving a cooking station its number of slots", () => Cooking.GiveCount(__instance));
        }
    }

    // Work done around each cooking update.
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class StationCount
    {
        private static void Prefix(CookingStation __instance)
        {
            if (Module.IsOn) Module.Guard("getting a cooking station ready for its count", () => Cooking.BeforeTick(__instance));
        }

        private static void Postfix(CookingStation __instance)
        {
            if (Module.IsOn) Module.Guard("taking food out of a cooking station", () => Cooking.AfterTick(__instance));
        }
    }

    // Adding food: where the first empty slot is past the station's own, the food goes there;
    // where every slot is taken and the station carries fewer than its own, the food is
    // dropped; otherwise the game adds it.
    [HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
    internal static class StationAdd
    {
        /// <summary>
        /// Both are negative so they cannot be mistaken for a slot index.
        /// </summary>
        private const int GameAdds = -1, Drops = -2;

        private static bool Prefix(CookingStation __instance, string __1 /*item*/, bool __2 /*user*/)
        {
            if (!Module.IsOn) return true;
            bool run = true;
            Module.Guard("adding food to a cooking station", () =>
            {
                var station = Stations.Get(__instance);
                var zdo = station?.Zdo;
                var slot = Decide(__instance, station, zdo, __1);
                if (slot == GameAdds) return;
                // When food is dropped the game's add is skipped, so the item is never placed as
                // well.
                if (slot == Drops) { Eject.Drop(__instance, zdo, __1, __2); run = false; return; }
                GameHooks.PutIn(__instance, slot, __1, __2);
                // Cleared right after the put, so if drawing fails the game still does not add the
                // food a second time.
                run = false;
                GameHooks.Draw(__instance, slot, __1);
                __instance.m_addEffect?.Create(__instance.m_slots[slot].position, Quaternion.identity);
            });
            return run;
        }

        // the slot the food goes to, or GameAdds, or Drops
        private static int Decide(CookingStation cs, Station station, ZDO zdo, string item)
        {
            if (zdo == null || string.IsNullOrEmpty(item) || !Allowed(cs, item)) return GameAdds;
            var slot = -1;
            for (var i = 0; i < cs.m_slots.Length; i++)
                if (string.IsNullOrEmpty(Record.Item(zdo, i))) { slot = i; break; }
            // A full station running short of its own count drops the food; at or above its own,
            // the game handles it.
            if (slot == -1) return station.Applied < station.Own ? Drops : GameAdds;
            // Slots below the station's own are left to the game, which fills them the usual way.
            if (slot >= station.Own) return slot;
            return GameAdds;
        }

        // whether one of the station's conversions takes the item
        private static bool Allowed(CookingStation cs, string item)
        {
            if (cs.m_conversion == null) return false;
            foreach (CookingStation.ItemConversion conversion in cs.m_conversion)
                if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == item) return true;
            return false;
        }
    }

    // Taking food: where the first done slot is past the station's own, the food is handed
    // out from there; otherwise the game takes it.
    [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
    internal static class StationTake
    {
        private static bool Prefix(CookingStation __instance, Vector3 __1 /*userPos*/, int __2)
        {
            if (!Module.IsOn) return true;
            bool run = true;
            Module.Guard("taking food out of a cooking station", () =>
            {
                var station = Stations.Get(__instance);
                var zdo = station?.Zdo;
                var slot = FirstDone(__instance, zdo);
                // A null station gives a null record, so slot is -1 and the check stops before
                // station is used.
                if (slot < 0 || slot < station.Own) return;
                var item = Record.Item(zdo, slot);
                var cheated = Record.Cheated(zdo, slot);
                // The game's removal is skipped only once at least one item is spawned; with a
                // count of zero the game runs as usual.
                for (var i = 0; i < __2; i++) { GameHooks.Spawn(__instance, item, slot, __1, cheated); run = false; }
                GameHooks.ClearSlot(__instance, slot);
                GameHooks.Draw(__instance, slot, "");
            });
            return run;
        }

        private static int FirstDone(CookingStation cs, ZDO zdo)
        {
            if (zdo == null) return -1;
            for (var i = 0; i < cs.m_slots.Length; i++)
            {
                var item = Record.Item(zdo, i);
                if (!string.IsNullOrEmpty(item) && Done(cs, item)) return i;
            }
            return -1;
        }

        // done means overcooked, or the output of one of this station's conversions
        private static bool Done(CookingStation cs, string item)
        {
            if (cs.m_overCookedItem != null && item == cs.m_overCookedItem.name) return true;
            if (cs.m_conversion == null) return false;
            foreach (CookingStation.ItemConversion conversion in cs.m_conversion)
                if (conversion != null && conversion.m_from != null && conversion.m_to != null && (conversion.m_from.gameObject.name == item || conversion.m_to.gameObject.name == item))
                    return item == conversion.m_to.name;
            return false;
        }
    }

    // A slot visual for an index the station does not have is skipped.
    [HarmonyPatch(typeof(CookingStation), "RPC_SetSlotVisual")]
    internal static class StationDrawn
    {
        private static bool Prefix(CookingStation __instance, int __1)
        {
            if (!Module.IsOn) return true;
            // Returning false skips the game's method for an index out of range, including a
            // negative one.
            return __instance.m_slots != null && __1 >= 0 && __1 < __instance.m_slots.Length;
        }
    }

    // After a slot's visual is set, the station's smoke is checked.
    [HarmonyPatch(typeof(CookingStation), "SetSlotVisual")]
    internal static class StationSlotDrawn
    {
        private static void Postfix(CookingStation __instance, int __0)
        {
            if (Module.IsOn) Module.Guard("keeping a cooking station's smoke off", () => Smoke.AfterSlotVisual(__instance, __0));
        }
    }

    // Before a station drops its items, the food in slots past its own is dropped and cleared.
    [HarmonyPatch(typeof(CookingStation), "DropAllItems")]
    internal static class StationDropped
    {
        private static void Prefix(CookingStation __instance)
        {
            if (!Module.IsOn) return;
            Module.Guard("dropping a removed cooking station's food", () =>
            {
                var station = Stations.Get(__instance);
                var zdo = station?.Zdo;
                if (zdo == null) return;
                var vessel = Eject.Scan(station);
                // Slots from the station's own slot count up to the scanned extent lie past its
                // own; lower slots are left to the game's drop.
                for (var i = __instance.m_slots.Length; i < vessel; i++)
                {
                    var item = Record.Item(zdo, i);
                    if (!string.IsNullOrEmpty(item)) { Eject.Drop(__instance, zdo, item, Record.Cheated(zdo, i)); GameHooks.ClearSlot(__instance, i); }
                }
            });
        }
    }

    // The station's count is added to its hover text, unless it has a food switch.
    [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
    internal static class StationHover
    {
        // runs after the other patches on the hover text
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CookingStation __instance, ref string __result)
        {
            if (!Module.IsOn || __instance.m_addFoodSwitch != null || string.IsNullOrEmpty(__result)) return;
            var at = __result;
            // The copy in at lets the lambda work on the text even though a ref parameter cannot
            // be captured; if Add throws, the text stays as it was.
            Module.Guard("adding the count to a cooking station's hover text", () => at = Hover.Add(__instance, at));
            __result = at;
        }
    }

    // A switch that belongs to a cooking station shows the station's count too; a fuel
    // switch only when the setting says so.
    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    internal static class DoorHover
    {
        // runs after the other patches on the hover text
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Switch __instance, ref string __result)
        {
            if (!Module.IsOn || string.IsNullOrEmpty(__result)) return;
            var at = __result;
            Module.Guard("adding the count to a cooking station's hover text", () =>
            {
                var station = Hover.StationOf(__instance, out var fuel);
                // A fuel switch adds the count only when the FuelDoor setting is on.
                if (station != null && (!fuel || Settings.FuelDoor.Value)) at = Hover.Add(station, at);
            });
            __result = at;
        }
    }
}
