using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Chests;
using HarmonyLib;
using TopperUpper.Logic;
using TopperUpper.Loose;
using UnityEngine;

namespace TopperUpper
{
    /// <summary>
    /// Cooking stations: which are cooked at and how (raw food from chests, done food taken out, fuel), taking done
    /// food out before it burns and putting it away, and counting a station's time away in parts.
    /// </summary>
    internal static class Cooking
    {
        /// <summary>How often each cooking station is looked at for done food, in seconds.</summary>
        internal const float TakeOutEvery = 1f;
        /// <summary>How long before food would burn the time away stops to take it out, in seconds.</summary>
        internal const double AwayMargin = 1.0;

        private static readonly Retries<Fed> WaitingForOutput = new Retries<Fed>();
        private static readonly HashSet<Fed> OutputGivenUp = new HashSet<Fed>();
        private static readonly List<ItemDrop> Left = new List<ItemDrop>();
        private static readonly HashSet<Fed> CountedAway = new HashSet<Fed>();
        private static float nextLook;
        private static bool stepping;

        // ------------------------------------------------------------ what a station is

        /// <summary>A station that cooks food: the named cooking kinds (the oven while it bakes), and other mods' stations with food to cook; not one fed only its fuel.</summary>
        internal static bool IsCookingKind(Fed fed)
        {
            if (fed == null || !(fed.Component is CookingStation cooking)) return false;
            ConfigEntryFor(fed.Prefab, out var cook, out var fuel);
            if (cook != null) return cook.Value || fuel == null;
            return fuel == null && cooking.m_conversion != null && cooking.m_conversion.Count > 0;
        }

        /// <summary>Whether the settings feed this station's kind: a cooking kind by its "Cooking" switch, one fed only its fuel by its "Stations" switch.</summary>
        internal static bool KindSaysFed(Fed fed)
        {
            ConfigEntryFor(fed.Prefab, out var cook, out var fuel);
            if (IsCookingKind(fed)) return cook != null ? cook.Value : Settings.OtherCooking.Value;
            return fuel != null ? fuel.Value : Settings.OtherStations.Value;
        }

        private static void ConfigEntryFor(string prefab, out BepInEx.Configuration.ConfigEntry<bool> cook, out BepInEx.Configuration.ConfigEntry<bool> fuel)
        {
            cook = Settings.CookKind(prefab);
            fuel = Settings.StationKind(prefab);
        }

        /// <summary>Whether it cooks, is fed raw food, and has done food taken out; nothing for a station fed only its fuel.</summary>
        internal static CookRole RoleOf(Fed fed)
        {
            if (!IsCookingKind(fed) || !GameHooks.CookingFood) return default;
            List<Link> links = Links.Of(fed);
            return CookRules.Role(KindSaysFed(fed), fed.Mark, LinkText.CountOf(links, false) > 0, links.Count > 0,
                Settings.RawFoodFrom.Value, Settings.TakeOutOf.Value);
        }

        /// <summary>The station's line in its hover text.</summary>
        internal static string State(Fed fed, CookingStation station, bool fedNow)
        {
            CookRole role = RoleOf(fed);
            return CookWords.State(fed.Mark == FeedMark.LeftAlone, fedNow, role.FeedsRaw, role.TakesOut, FuelWanted(fed, station, role));
        }

        /// <summary>A station that cooks over a fire whose fire is out, when raw food waits for its fire.</summary>
        internal static bool FireOut(CookingStation cooking)
            => cooking.m_requireFire && Settings.NeedsFire.Value && GameHooks.CookingFireLit != null
               && !GameHooks.Call<bool>(GameHooks.CookingFireLit, cooking);

        /// <summary>Whether its fuel is fed: one fed only its fuel, an oven fed raw food when its wood goes with it, else its fuel switch.</summary>
        internal static bool FuelWanted(Fed fed, CookingStation cooking, CookRole role)
        {
            if (!cooking.m_useFuel || cooking.m_fuelItem == null || cooking.m_maxFuel <= 0) return false;
            if (!IsCookingKind(fed)) return true;
            if (role.FeedsRaw && Settings.OvenWood.Value) return true;
            var fuel = Settings.StationKind(fed.Prefab);
            return fuel != null && fuel.Value && FeedMark.IsFed(fed.Mark, true);
        }

        /// <summary>Whether the station is due a feed: raw food into its free slots, or its fuel.</summary>
        internal static bool Wants(Fed fed, CookingStation cooking, StationTopUp topUp)
        {
            CookRole role = RoleOf(fed);
            if (role.FeedsRaw && fed.Mine && !FireOut(cooking) && !HoldsLeftIn(fed, cooking)
                && Rooms.StationDue(CookRules.FreeSlots(Slots(fed, cooking)), SlotCount(cooking), topUp)) return true;
            if (!FuelWanted(fed, cooking, role)) return false;
            if (Settings.FuelOnlyWhileWorking.Value && !Stations.HasUncooked(cooking)) return false;
            return Rooms.StationDue(Rooms.Fuel(fed.Zdo.GetFloat(ZDOVars.s_fuel, 0f), cooking.m_maxFuel), cooking.m_maxFuel, topUp);
        }

        // ------------------------------------------------------------ its slots

        internal static int SlotCount(CookingStation cooking) => cooking.m_slots != null ? cooking.m_slots.Length : 0;

        /// <summary>What each slot holds, how long it has cooked and how far.</summary>
        internal static IList<CookSlot> Slots(Fed fed, CookingStation cooking)
        {
            var slots = new List<CookSlot>();
            ZDO zdo = fed.Zdo;
            for (int i = 0; i < SlotCount(cooking); i++)
                slots.Add(new CookSlot(zdo.GetString("slot" + i, string.Empty), zdo.GetFloat("slot" + i, 0f), zdo.GetInt("slotstatus" + i, 0)));
            return slots;
        }

        private static List<CookConversion> Conversions(CookingStation cooking)
        {
            var table = new List<CookConversion>();
            if (cooking.m_conversion == null) return table;
            foreach (CookingStation.ItemConversion each in cooking.m_conversion)
                if (each?.m_from != null && each.m_to != null)
                    table.Add(new CookConversion { From = each.m_from.gameObject.name, To = each.m_to.gameObject.name, CookTime = each.m_cookTime });
            return table;
        }

        private static string Overcooked(CookingStation cooking) => cooking.m_overCookedItem != null ? cooking.m_overCookedItem.name : null;

        internal static bool HasFreeSlot(Fed fed, CookingStation cooking)
        {
            if (GameHooks.CookingFreeSlot != null) return GameHooks.Call<int>(GameHooks.CookingFreeSlot, cooking) >= 0;
            return CookRules.FreeSlots(Slots(fed, cooking)) > 0;
        }

        /// <summary>Puts one raw food in, through the station's own message.</summary>
        internal static void AddRaw(Fed fed, string prefab) => fed.View.InvokeRPC("RPC_AddItem", prefab, false);

        /// <summary>The raw foods it cooks from chests: its list in order, or all it can cook in the game's order.</summary>
        internal static List<Lane> Lanes(Fed fed, CookingStation cooking)
        {
            var all = new List<CookingStation.ItemConversion>();
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (CookingStation.ItemConversion each in cooking.m_conversion)
                if (each?.m_from != null && each.m_to != null && named.Add(each.m_from.gameObject.name)) all.Add(each);
            NameList list = RuleLists.CookListOf(fed.Prefab);
            var ordered = list.Count > 0 ? list.Order(all, each => each.m_from.gameObject.name, true) : all;
            var lanes = new List<Lane>();
            foreach (CookingStation.ItemConversion each in ordered)
                lanes.Add(new Lane { Input = each.m_from.m_itemData.m_shared.m_name, Prefab = each.m_from.gameObject.name, Product = each.m_to.m_itemData.m_shared.m_name });
            return lanes;
        }

        /// <summary>What the slots will make, by shared name, for the maximums.</summary>
        internal static void CountMade(Fed fed, CookingStation cooking, Dictionary<string, int> made)
        {
            List<CookConversion> table = Conversions(cooking);
            string overcooked = Overcooked(cooking);
            foreach (CookSlot slot in Slots(fed, cooking))
            {
                ItemDrop item = RuleLists.Item(CookRules.MadeOf(slot, overcooked, table));
                if (item != null) Tally.Add(made, item.m_itemData.m_shared.m_name, 1);
            }
        }

        // ------------------------------------------------------------ where done food goes

        /// <summary>Whether a product the station makes would have somewhere to go once done, so its raw food may go in.</summary>
        internal static bool MayTakeOut(Fed fed, CookingStation cooking, ItemDrop product)
        {
            if (product == null) return true;
            return CookRules.MayTakeOut(Somewhere(fed, LinkText.CountOf(Links.Of(fed), true) > 0, product.m_itemData), Settings.Nowhere.Value);
        }

        /// <summary>Whether the last done food in it has nowhere to go and stays in.</summary>
        internal static bool HoldsLeftIn(Fed fed, CookingStation cooking)
        {
            return CookRules.HoldsLeftIn(MayTakeOutEach(fed, cooking, LinkText.CountOf(Links.Of(fed), true) > 0, out _, out _));
        }

        // The chests nearby are asked only when no output is linked.
        private static bool Somewhere(Fed fed, bool outputLinked, ItemDrop.ItemData sample)
        {
            return CookRules.HasSomewhere(outputLinked, Settings.NoLinkedOutput.Value, () =>
            {
                ChestRules near = Settings.Rules(Settings.StationOutputReach);
                List<Container> chests = ChestFinder.Find(fed.Position, near, false);
                return Stow.WouldTake(sample, chests, Stow.Rules(near, Settings.OnlyWhereHeld.Value, Settings.FollowSetups.Value, Settings.LeaveOthersMarked.Value));
            });
        }

        /// <summary>For each slot holding done food, in slot order, whether it may come out; `burned` says which of them burned, `ground` which go onto the ground.</summary>
        private static List<bool> MayTakeOutEach(Fed fed, CookingStation cooking, bool outputLinked, out List<bool> burned, out List<bool> ground)
        {
            var may = new List<bool>();
            burned = new List<bool>();
            ground = new List<bool>();
            string overcooked = Overcooked(cooking);
            var answers = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (CookSlot slot in Slots(fed, cooking))
            {
                if (string.IsNullOrEmpty(slot.Item) || slot.Status == CookRules.NotDone) continue;
                bool black = slot.Status == CookRules.Burned || slot.Item == overcooked;
                burned.Add(black);
                if (black && Settings.Burned.Value == BurnedFood.LeaveWhereItFalls) { may.Add(true); ground.Add(true); continue; }
                if (!answers.TryGetValue(slot.Item, out bool somewhere))
                {
                    ItemDrop item = RuleLists.Item(slot.Item);
                    somewhere = item == null || Somewhere(fed, outputLinked, item.m_itemData);
                    answers[slot.Item] = somewhere;
                }
                may.Add(CookRules.MayTakeOut(somewhere, Settings.Nowhere.Value));
                ground.Add(!somewhere);
            }
            return may;
        }

        /// <summary>The items cooking left on the ground on purpose, by instance id, for the loose pickup to leave.</summary>
        internal static IEnumerable<int> LeftOnTheGround()
        {
            Left.RemoveAll(drop => drop == null);
            return Left.Select(drop => drop.GetInstanceID()).ToList();
        }

        // ------------------------------------------------------------ taking done food out

        internal static void Tick()
        {
            if (!Module.IsOn || !GameHooks.CookingFood || !Settings.FeedStations.Value || Rivals.Any) return;
            float now = Time.time;
            if (now < nextLook && now >= nextLook - TakeOutEvery) return;
            nextLook = now + TakeOutEvery;
            var expired = new List<Fed>();
            WaitingForOutput.Due(now, fed => fed.Alive, expired);
            foreach (Fed fed in expired) OutputGivenUp.Add(fed);
            foreach (Fed fed in Registry.All.ToArray())
            {
                if (fed.Type != FedType.Cooking || !fed.Alive || !fed.Mine) continue;
                Fed one = fed;
                Module.Guard("taking done food out of a cooking station", () => TakeOut(one, (CookingStation)one.Component));
            }
        }

        /// <summary>
        /// Takes out what may come out of a station it takes done food out of, and puts it away. A linked output not
        /// loaded or not this game's yet keeps the food in, tried again for a minute, then it goes as if none was linked.
        /// </summary>
        private static void TakeOut(Fed fed, CookingStation cooking)
        {
            if (!Stations.Feedable(fed) || !RoleOf(fed).TakesOut) return;
            Links.Resolve(fed, out _, out List<Container> outputs);
            bool outputLinked = LinkText.CountOf(Links.Of(fed), true) > 0;
            bool ready = outputs.Count > 0 && outputs.All(ChestClaims.MayChangeAnyMod);
            if (outputLinked && !ready)
            {
                if (!OutputGivenUp.Contains(fed))
                {
                    WaitingForOutput.Add(fed, Time.time);
                    return;
                }
                outputLinked = false;
            }
            else
            {
                WaitingForOutput.Remove(fed);
                OutputGivenUp.Remove(fed);
            }
            List<bool> may = MayTakeOutEach(fed, cooking, outputLinked, out _, out List<bool> nowhere);
            var ontoTheGround = new List<bool>();
            int removals = CookRules.Removals(may, ontoTheGround);
            if (removals == 0) return;
            var putAway = new List<ItemDrop>();
            for (int i = 0; i < removals; i++)
            {
                // What comes out only so a later slot can be reached, and what has nowhere to go, stays where it falls.
                List<ItemDrop> cameOut = RemoveOne(fed, cooking);
                if (ontoTheGround[i] || nowhere[i]) Left.AddRange(cameOut);
                else putAway.AddRange(cameOut);
            }
            if (putAway.Count == 0) return;
            var leftByChoice = new HashSet<string>(StringComparer.Ordinal);
            Products.PutAway(fed, putAway, leftByChoice);
            foreach (ItemDrop drop in putAway)
                if (drop != null && drop.m_itemData?.m_shared != null && leftByChoice.Contains(drop.m_itemData.m_shared.m_name)) Left.Add(drop);
        }

        /// <summary>Takes the first done food out through the station's own message; what it put on the ground.</summary>
        private static List<ItemDrop> RemoveOne(Fed fed, CookingStation cooking)
        {
            List<ItemDrop> loaded = GameWorld.Loaded();
            int before = loaded != null ? loaded.Count : 0;
            fed.View.InvokeRPC("RPC_RemoveDoneItem", cooking.transform.position, 1);
            loaded = GameWorld.Loaded();
            var made = new List<ItemDrop>();
            if (loaded == null) return made;
            for (int i = before; i < loaded.Count; i++) if (loaded[i] != null) made.Add(loaded[i]);
            return made;
        }

        // ------------------------------------------------------------ the time away

        /// <summary>
        /// Before the station's own cooking update: a long time away is counted in parts, each stopping just before
        /// something in it would burn, with its done food taken out after each part; the game's update counts the rest.
        /// </summary>
        internal static void BeforeUpdate(CookingStation cooking)
        {
            if (stepping || !Module.IsOn || !Settings.CookAway.Value || !Settings.FeedStations.Value || Rivals.Any
                || GameHooks.CookingUpdate == null || ZNet.instance == null) return;
            Fed fed = Registry.Of(cooking);
            if (fed == null || !fed.Mine || !CountedAway.Add(fed)) return;
            if (!Stations.Feedable(fed) || !RoleOf(fed).TakesOut) return;
            ZDO zdo = fed.Zdo;
            long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
            if (start <= 0L) return;
            long nowTicks = ZNet.instance.GetTime().Ticks;
            double gap = (nowTicks - start) / (double)TimeSpan.TicksPerSecond;
            List<double> steps = CookRules.Steps(Slots(fed, cooking), Conversions(cooking), cooking.m_canOvercookItems, gap, AwayMargin);
            if (steps.Count == 0) return;
            double counted = 0;
            stepping = true;
            try
            {
                foreach (double step in steps)
                {
                    zdo.Set(ZDOVars.s_startTime, nowTicks - (long)(step * TimeSpan.TicksPerSecond));
                    try
                    {
                        GameHooks.CookingUpdate.Invoke(cooking, null);
                        counted += step;
                    }
                    catch (Exception)
                    {
                        counted = CookRules.CountedAfterError(counted, step, zdo.GetLong(ZDOVars.s_startTime, 0L) == nowTicks);
                        break;
                    }
                    TakeOut(fed, cooking);
                }
            }
            finally
            {
                stepping = false;
                // The game's own update counts what is left of the time away.
                zdo.Set(ZDOVars.s_startTime, nowTicks - (long)(Math.Max(0, gap - counted) * TimeSpan.TicksPerSecond));
            }
        }

        internal static void Forget()
        {
            WaitingForOutput.Clear();
            OutputGivenUp.Clear();
            Left.Clear();
            CountedAway.Clear();
            nextLook = 0f;
        }
    }

    /// <summary>A cooking station's time away, counted in parts before its own update counts it at once.</summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class CookAwayBeforeUpdate
    {
        private static void Prefix(CookingStation __instance)
        {
            if (Module.IsOn) Module.Guard("counting a cooking station's time away", () => Cooking.BeforeUpdate(__instance));
        }
    }
}
