using System.Collections.Generic;
using HarmonyLib;

namespace SousChef
{
    /// <summary>
    /// Runs around the game's cooking station: gives the station its slot count before it's read, and, on the station's
    /// owner, ejects food before and after the game's own cooking tick as the kind's settings say.
    /// </summary>
    internal static class Cooking
    {
        // the owner records its decision first; every station is then drawn at the count the record allows
        internal static void GiveCount(CookingStation cs)
        {
            // A station without a record is skipped. There's no slot count to read or write for
            // it.
            Station station = Stations.Get(cs);
            ZDO zdo = station?.Zdo;
            if (zdo == null)
            {
                return;
            }
            // The owner decides first and is always treated as stamped, so it draws its own
            // decision in the same tick.
            bool owner = station.View.IsOwner();
            if (owner)
            {
                Counts.Decide(station, zdo);
            }
            station.Apply(Counts.Target(station, zdo, owner));
        }

        // before the game's tick, on the owner: ejects from the slots the station is drawn with, knowing the time
        // since the last tick and whether the station is cooking
        internal static void BeforeTick(CookingStation cs)
        {
            Station station = Stations.Get(cs);
            ZDO zdo = station?.Zdo;
            // Ejecting changes the record, so only the owner does it; the others would race it.
            if (zdo == null || !station.View.IsOwner())
            {
                return;
            }
            EjectChoice ask = Choice(station);
            if (ask.Mode == EjectMode.Off)
            {
                return;
            }
            // Before the tick, only the slots the station is drawn with are read, because those
            // are what the game's tick will cook.
            List<SlotState> held = Read(station, zdo, station.Applied);
            Eject.Slots(station, zdo, EjectRules.BeforeTick(held, station.Applied, Delta(zdo), Lit(cs, zdo), ask));
        }

        // after the game's tick, on the owner: stamps the record, then ejects from every slot the station holds
        internal static void AfterTick(CookingStation cs)
        {
            Station station = Stations.Get(cs);
            ZDO zdo = station?.Zdo;
            if (zdo == null || !station.View.IsOwner())
            {
                return;
            }
            // Stamping comes before the scan, so the count the record holds is marked this
            // session's before anyone else reads it.
            Counts.Stamp(zdo);
            EjectChoice ask = Choice(station);
            // After the tick, every slot the record holds is scanned, including ones past the
            // drawn count, so food in slots hidden by a smaller count can still come out.
            List<SlotState> held = Read(station, zdo, Eject.Scan(station));
            Eject.Slots(station, zdo, EjectRules.AfterTick(held, station.Applied, ask));
        }

        /// <summary>The ask the slots get decided by, from the kind's own settings.</summary>
        internal static EjectChoice Choice(Station station)
        {
            KindSettings kind = Settings.Of(station.Kind);
            return new EjectChoice
            {
                Mode = kind.Eject.Value,
                BurnedToo = kind.Burned == null || kind.Burned.Value == BurnedFood.Ejected,
                Batch = Settings.Batch.Value,
                Window = Settings.Window.Value,
                Margin = Settings.Margin.Value,
                CanBurn = station.Cs.m_canOvercookItems,
            };
        }

        /// <summary>Every slot as the record holds it: its item, cooked time and state, and, for a filled slot, the cook
        /// time and cooked item of the station's conversion that item is the start or the end of.</summary>
        internal static List<SlotState> Read(Station station, ZDO zdo, int count)
        {
            List<SlotState> list = new List<SlotState>(count);
            List<CookingStation.ItemConversion> defs = station.Cs.m_conversion;
            for (int i = 0; i < count; i++)
            {
                SlotState state = new SlotState
                {
                    Item = Record.Item(zdo, i) ?? string.Empty,
                    CookedTime = Record.Cooked(zdo, i),
                    State = Record.State(zdo, i),
                    CookedItem = string.Empty,
                };
                // Only a filled slot looks up its conversion. An empty one keeps CookTime 0 and an
                // empty CookedItem.
                if (state.State != 0 && defs != null)
                {
                    foreach (CookingStation.ItemConversion def in defs)
                    {
                        if (def?.m_from == null || def.m_to == null)
                        {
                            continue;
                        }
                        // The item may be the raw input or the cooked output, so a slot already
                        // cooked still finds the cook time of its conversion.
                        if (def.m_from.gameObject.name == state.Item || def.m_to.gameObject.name == state.Item)
                        {
                            state.CookTime = def.m_cookTime;
                            state.CookedItem = def.m_to.gameObject.name;
                            break;
                        }
                    }
                }
                list.Add(state);
            }
            return list;
        }

        /// <summary>Seconds since the station's recorded start time, by the world's clock.</summary>
        internal static float Delta(ZDO zdo)
        {
            System.DateTime now = ZNet.instance.GetTime();
            // A missing start time defaults to now, so a station that never ticked gives a delta
            // of 0 and not years.
            System.DateTime last = new System.DateTime(zdo.GetLong(ZDOVars.s_startTime, now.Ticks));
            return (float)(now - last).TotalSeconds;
        }

        /// <summary>Whether the game's own tick would cook: a fire that's lit, or fuel beneath it (and something
        /// uncooked, unless it burns fuel while empty).</summary>
        internal static bool Lit(CookingStation cs, ZDO zdo)
        {
            return (cs.m_requireFire && GameHooks.FireLit(cs))
                || (cs.m_useFuel && zdo.GetFloat(ZDOVars.s_fuel) > 0f && (cs.m_useFueldWhileEmpty || GameHooks.HaveUncooked(cs)));
        }
    }

    /// <summary>
    /// The slot count a station is drawn with: written to the station's record by the player who decides it, and read
    /// back by everyone once the owner has stamped the record.
    /// </summary>
    internal static class Counts
    {
        /// <summary>Records the wished slot count, when this player is the one who decides it for the station.</summary>
        internal static void Decide(Station station, ZDO zdo)
        {
            // A profile that can't be read gives ID 0, and SlotCount.Decides settles whether 0 may
            // decide.
            if (!SlotCount.Decides(station.Builder, Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L))
            {
                return;
            }
            KindSettings kind = Settings.Of(station.Kind);
            int slots = SlotCount.Stored(SlotCount.Wish(kind.Slots.Value, station.Own, Settings.MoreSlots.Value), station.Own);
            // The count is written only when it changed, so the record isn't sent to other players
            // on every tick.
            if (zdo.GetInt(Record.SlotsKey) != slots)
            {
                zdo.Set(Record.SlotsKey, slots);
            }
        }

        /// <summary>The count the station is to be drawn with: the recorded one for the owner or once the record is
        /// stamped, the station's own otherwise.</summary>
        internal static int Target(Station station, ZDO zdo, bool owner)
        {
            // A client reads the recorded count only once the stamp's session is the record's
            // current owner and its start time matches. Otherwise it uses the station's own count.
            bool stamped = owner || SlotCount.Stamped(zdo.GetLong(Record.RunByKey), zdo.GetOwner(),
                zdo.GetLong(Record.RunAtKey), zdo.GetLong(ZDOVars.s_startTime));
            return SlotCount.Applied(station.Own, zdo.GetInt(Record.SlotsKey), stamped);
        }

        /// <summary>Stamps the record with this session and the station's start time; a record with no count is
        /// unstamped instead.</summary>
        internal static void Stamp(ZDO zdo)
        {
            // A count of 0 means nothing was decided. Unstamping then keeps clients from applying
            // a stale count.
            if (zdo.GetInt(Record.SlotsKey) == 0)
            {
                Unstamp(zdo);
                return;
            }
            zdo.Set(Record.RunByKey, ZDOMan.GetSessionID());
            zdo.Set(Record.RunAtKey, zdo.GetLong(ZDOVars.s_startTime, 0L));
        }

        /// <summary>Clears the session stamp, where there is one.</summary>
        internal static void Unstamp(ZDO zdo)
        {
            // The stamp is written only when one is there, which saves a record change and its
            // sync.
            if (zdo.GetLong(Record.RunByKey, 0L) != 0L)
            {
                zdo.Set(Record.RunByKey, 0L);
            }
        }
    }
}
