using System;
using System.Collections.Generic;
using DrareVex.Chests;
using DrareVex.ListPicker;
using UnityEngine;
using TopperUpper.Logic;

namespace TopperUpper
{
    internal static class Lights
    {
        /// <summary>
        /// How near, in game seconds, a fireplace's last burn update must be to the server time
        /// before one of yours is fed; see CaughtUp.
        /// </summary>
        internal const float CatchUpWithin = 6f;

        /// <summary>
        /// What Read found on one light; Room is the fuel it can take now, worked out from Level
        /// and Max.
        /// </summary>
        internal struct State
        {
            internal ItemDrop FuelItem;
            internal float Level;
            internal float Max;
            internal int Room;
        }

        /// <summary>
        /// Returns true only for a Fireplace or Smelter that burns a fuel item with a positive
        /// maximum; on false, state is left at its default.
        /// </summary>
        internal static bool Read(Fed fed, out State state)
        {
            state = default(State);
            var fire = fed.Component as Fireplace;
            if (fire != null)
            {
                // Infinite fuel, no fuel item or no positive maximum leaves nothing to top up.
                if (fire.m_infiniteFuel || fire.m_fuelItem == null || fire.m_maxFuel <= 0f) return false;
                // "Candle_resin" is generated as Fireplace yet not refillable
                if (!fire.m_canRefill && fed.Prefab != "Candle_resin") return false;
                state.FuelItem = fire.m_fuelItem;
                // The level comes from the synced ZDO and is 0 when the value was never set.
                state.Level = fed.Zdo.GetFloat(ZDOVars.s_fuel, 0f);
                state.Max = fire.m_maxFuel;
                state.Room = Rooms.Fire(state.Level, state.Max);
                return true;
            }
            var kiln = fed.Component as Smelter;
            if (kiln != null)
            {
                if (kiln.m_fuelItem == null || kiln.m_maxFuel <= 0) return false;
                state.FuelItem = kiln.m_fuelItem;
                state.Level = fed.Zdo.GetFloat(ZDOVars.s_fuel, 0f);
                state.Max = kiln.m_maxFuel;
                state.Room = Rooms.Fuel(state.Level, kiln.m_maxFuel);
                return true;
            }
            return false;
        }

        /// <summary>Whether the settings feed this light's kind, and, for one no player built, whether world fires are fed.</summary>
        internal static bool KindSaysFed(Fed fed)
        {
            var own = Settings.LightKind(fed.Prefab);
            // Candle_resin is decided by the Candles setting alone, and a prefab with no setting
            // of its own falls back to OtherLights. A light no player built is fed only while
            // WorldFires is on.
            return (fed.Prefab == "Candle_resin" ? Settings.Candles.Value
                : own != null ? own.Value : Settings.OtherLights.Value) && (Settings.WorldFires.Value || fed.PlayerBuilt);
        }

        internal static bool IsFed(Fed fed) { return FeedMark.IsFed(fed.Mark, KindSaysFed(fed)); }

        /// <summary>Worth looking at: a light in your range the settings name fed that is due a top-up. One of yours waits until it has caught up; a neighbour's is only fed by hand (Owners).</summary>
        internal static bool Look(Fed fed, Vector3 him, float now, out float key)
        {
            key = 0f;
            // Cleared first, so a look that returns false without a reason, such as a light not
            // yet due, shows no stale one.
            fed.Why = null;
            State state;
            if (!Settings.FeedLights.Value || !Read(fed, out state)) return false;
            if (Rivals.Any) { fed.Why = string.Join(" and ", Rivals.Found) + " feeds it"; return false; }
            var mark = fed.Mark;
            if (!FeedMark.IsFed(mark, KindSaysFed(fed)))
            {
                // A mark of 2 reads as left alone; any other refusal is put down to the kind
                // setting.
                fed.Why = mark == 2 ? "Left alone" : "Its kind isn't fed (a setting)";
                return false;
            }
            var dist = Vector3.Distance(him, fed.Position);
            if (dist > Settings.LightReach) { fed.Why = "Farther from you than the light range"; return false; }
            if (!Rooms.LightDue(state.Level, state.Max, state.Room, Settings.LightTopUpAt.Value)) return false;
            if (fed.Mine && !CaughtUp(fed)) return false;
            if (!fed.Mine && !Owners.MayFeedByHand(fed, Settings.LightReach, now)) return false;
            // The sort key is the distance, or the fraction of fuel held: 3 of 10 gives 0.3. The
            // 0.01 floor keeps the division finite.
            key = Settings.WhenShort.Value == ShortFirst.TheNearest ? dist
                : state.Level / Mathf.Max(0.01f, state.Max);
            return true;
        }

        /// <summary>Tops up a light's fuel from the chests the settings pick.</summary>
        internal static void Feed(Fed fed)
        {
            State state;
            // A light can wait in the queue after its look, so every check is made again against
            // the state now.
            if (Player.m_localPlayer == null || !fed.Alive || !Settings.FeedLights.Value || Rivals.Any) return;
            if (!Read(fed, out state) || !IsFed(fed)) return;
            var mine = fed.Mine;
            var now = Time.time;
            // One of a neighbour's lights is only ever fed by hand.
            if (!mine && !Owners.MayFeedByHand(fed, Settings.LightReach, now)) return;
            if (state.Room <= 0 || (mine && !CaughtUp(fed))) return;
            // The chests near the light, or those within the chest range near you.
            var fromLight = Settings.LightFuelFrom.Value == FuelFrom.ChestsNearTheLight;
            var rules = Settings.Rules(fromLight ? Settings.LightChestReach : Settings.ChestRange);
            var taking = new Taking(fromLight ? ChestFinder.Find(fed.Position, rules, false)
                : Counts.ChestsNearHim(rules.Range), rules.LeaveOne, rules.UseReserved);
            var tally = Counts.For(fed);
            var fuel = state.FuelItem.m_itemData.m_shared.m_name;
            var lanes = new List<Lane> { new Lane { Input = fuel } };
            // Only what is held above the reserve counts, the second function sets no cap of its
            // own, and items on the Never list are not taken.
            var grants = FeedRule.Plan(state.Room, lanes,
                name => FeedRule.AboveReserve(tally.HeldOf(name), RuleLists.ReserveOf(name)),
                name => int.MaxValue, taking.CanGive, RuleLists.Never);
            if (grants.Count == 0)
            {
                fed.Why = Why(fuel, tally, taking);
                // Each fruitless try raises Barren, which Loop uses to space out the next looks.
                fed.Barren++;
                return;
            }
            // One write book for the whole set, finished with the effects once carried.
            var book = new WriteBook();
            List<Given> given;
            try { given = Feeding.Carry(grants, taking, (grant, units) => Add(fed, units, book)); }
            finally { taking.Finish(); Adds.Effects(fed, book); }
            Feeding.Count(given);
            if (!mine) fed.HandFedAt = now;
            fed.Why = null;
            // Barren goes back to 0 only when something was given.
            fed.Barren = given.Count > 0 ? 0 : fed.Barren + 1;
            Feeding.Tell(fed, given, taking.ChangedCount, !mine);
        }

        private static void Add(Fed fed, int units, WriteBook book)
        {
            // Only a smelter's fuel goes through the write book.
            if (fed.Component is Smelter) Adds.SmelterFuel(fed, units, book);
            else Adds.FireFuel(fed, units);
        }

        /// <summary>A fireplace burns on by the game's own clock, so it is fed only once its last update is within 6 game seconds.</summary>
        private static bool CaughtUp(Fed fed)
        {
            // Anything but a fireplace counts as caught up, and so does any light when there is no
            // ZNet. A fireplace's last update ticks are checked against the server time.
            return !(fed.Component is Fireplace) || ZNet.instance == null
                || CatchUp.Done(fed.Zdo.GetLong(ZDOVars.s_lastTime, 0L), ZNet.instance.GetTime().Ticks,
                    CatchUpWithin, false);
        }

        /// <summary>The line when a light couldn't be fed: which of the settings it came to, else the chests that were there.</summary>
        internal static string Why(string fuel, Tally tally, Taking taking)
        {
            var name = Names.Item(fuel);
            if (RuleLists.Never(fuel)) return name + " is never taken (a setting)";
            int? reserve = RuleLists.ReserveOf(fuel);
            // Held at or below the reserve counts as kept: 10 held with 10 kept is refused.
            if (reserve != null && tally.HeldOf(fuel) <= reserve.Value)
                return string.Format("{0} kept: {1} near you, {2} kept", name, tally.HeldOf(fuel), reserve.Value);
            return taking.Chests.Count == 0 ? "No chest your game holds is near" : "No " + name + " to spare in the chests near";
        }
    }
}
