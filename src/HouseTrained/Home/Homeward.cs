using System.Collections.Generic;
using HouseTrained.Pack;
using UnityEngine;

namespace HouseTrained.Home
{
    /// <summary>
    /// Watches tames that are walking home while out of the area the game runs, and puts them home when that area moves on.
    /// While one walks, Dalnono's AI throttle and tame sleep are kept off it, and they are given back once it no longer walks.
    /// </summary>
    internal static class Homeward
    {
        private const float PutRecently = 1f;
        private const float LandedRecently = 10f;

        private sealed class Entry
        {
            internal Character Tame;
            internal ZNetView View;
            internal ZDO Record;
            internal ZDOID Id;
            internal string Prefab;
            internal float Apart = 1.5f;
            internal float LastWalk;
            internal bool MetAsAreaMoved;
            internal DalnonoAi.Held Held;
            internal bool ToldHeld;
            internal Vector3 Home = Nowhere;
            internal string By = "walks home";
            internal float MostInside = float.NegativeInfinity;
            internal float FriendInside = float.NegativeInfinity;
        }

        private readonly struct Put
        {
            internal readonly ZDOID Id;
            internal readonly float At;

            internal Put(ZDOID id, float at)
            {
                Id = id;
                At = at;
            }
        }

        private readonly struct Landed
        {
            internal readonly Vector3 Where;
            internal readonly float At;

            internal Landed(Vector3 where, float at)
            {
                Where = where;
                At = at;
            }
        }

        private static readonly Vector3 Nowhere = new Vector3(float.NaN, float.NaN, float.NaN);
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Put> PutLately = new List<Put>();
        private static readonly List<Landed> LandedLately = new List<Landed>();

        /// <summary>
        /// Cached delegates, so each Guard call passes the same Action and no new delegate is
        /// allocated per call.
        /// </summary>
        private static readonly System.Action walk = WalkNow;
        private static readonly System.Action about = AboutNow;
        private static readonly System.Action tick = TickNow;
        private static readonly System.Action leaving = LeavingNow;

        private static readonly List<Vector3> Taken = new List<Vector3>();
        // The centre of the zone a place is in.
        private static readonly System.Func<Vector3, Vector3> middleOf = place => ZoneSystem.GetZonePos(ZoneSystem.GetZone(place));

        private static Character walkTame;
        private static ZNetView walkView;
        private static Vector3 walkHome;
        private static string walkBy;
        private static bool walkPut;

        private static readonly List<Seen> Known = new List<Seen>();

        /// <summary>When the zone the game considers yours last changed (WatchArea).</summary>
        private static float areaMovedAt = float.NegativeInfinity;

        /// <summary>When Tick last ran: the time the stale entries of PutLately and LandedLately are measured against.</summary>
        private static float tickAt;

        private static Vector2s areaZone;

        /// <summary>Whether areaZone has been set yet.</summary>
        private static bool areaKnown;

        /// <summary>True while one is being watched.</summary>
        internal static bool Any => Entries.Count > 0;

        /// <summary>
        /// Takes up a tame walking home. True if it was put home right away.
        /// </summary>
        internal static bool Walk(Character tame, ZNetView view, Vector3 home, string by)
        {
            if (!HomePart.On || tame == null || view == null) return false;

            // Guard takes a parameterless Action, so the arguments travel through these statics.
            // They are cleared afterwards so the tame is not kept alive and a later call cannot
            // see stale ones.
            walkTame = tame;
            walkView = view;
            walkHome = home;
            walkBy = by;
            walkPut = false;
            HomePart.Guard("a tame walking home", walk);
            walkTame = null;
            walkView = null;
            return walkPut;
        }

        /// <summary>Notes a tame about to walk home.</summary>
        internal static void About(Character tame, ZNetView view)
        {
            if (!HomePart.On || tame == null || view == null) return;

            walkTame = tame;
            walkView = view;
            HomePart.Guard("a tame about to walk home", about);
            walkTame = null;
            walkView = null;
        }

        /// <summary>
        /// Runs inside Guard with walkTame and walkView set by Walk. walkPut is the only result
        /// Walk reads back.
        /// </summary>
        private static void WalkNow()
        {
            float now = Time.time;
            var entry = Note(walkTame, walkView, now);
            if (entry == null) return;                    // not one to take up

            entry.Home = walkHome;
            entry.By = walkBy;
            Hold(entry);

            var alone = walkTame.transform.position;
            float inside = InsideHere(alone);
            entry.MostInside = Mathf.Max(entry.MostInside, inside);
            entry.FriendInside = FriendInsideHere(alone);

            if (HomeRules.PutsHome(Settings.HomeAtEdge.Value, walkView.IsOwner(), true, HomeRules.KnownHome(walkHome),
                HomeRules.FriendTakesOver(inside, entry.FriendInside),
                HomeRules.CameFromInside(entry.MostInside, entry.MetAsAreaMoved),
                inside))
            {
                Entries.Remove(entry);
                PutHome(entry, now, "came to the edge of the area your game runs");
                walkPut = true;
            }
        }

        private static void AboutNow()
        {
            var entry = Note(walkTame, walkView, Time.time);
            if (entry == null) return;                    // not one to take up

            Hold(entry);
            entry.MostInside = Mathf.Max(entry.MostInside, InsideHere(walkTame.transform.position));
        }

        /// <summary>Takes up a tame not already watched over, and keeps when this one was last seen walking home.</summary>
        private static Entry Note(Character tame, ZNetView view, float now)
        {
            var record = view.IsValid() ? view.GetZDO() : null;
            if (record == null) return null;

            foreach (var put in PutLately)
            {
                // An entry counts only within PutRecently (1 s) of its put, and only when it is
                // not in the future. For example, put at 100.0 and asked at 100.8 returns null, so
                // a tame put home a moment ago is not taken up again by its next walk call.
                if (put.Id == record.m_uid && (now - put.At) <= PutRecently && now >= put.At) return null;
            }

            // By the tame itself, not by the record's id.
            Entry entry = null;
            // Matched by reference, so a tame whose view gives it a new record keeps its entry and
            // its MostInside and Held.
            foreach (var have in Entries)
            {
                if (have.Tame == tame) { entry = have; break; }
            }
            if (entry == null)
            {
                entry = new Entry
                {
                    Tame = tame,
                    Prefab = Utils.GetPrefabName(tame.gameObject),
                    Apart = HomeRules.Apart(Tames.Of(tame).BodyRadius * tame.transform.localScale.y),
                    MetAsAreaMoved = HomeRules.MetAsAreaMoved(now, areaMovedAt),
                };
                Entries.Add(entry);
            }
            // Refreshed on every call, since view, record and id can change while the same tame is
            // watched.
            entry.View = view;
            entry.Record = record;
            entry.Id = record.m_uid;
            entry.LastWalk = now;
            return entry;
        }

        /// <summary>Keeps the two brakes off a walking tame while that is allowed, else gives them back.</summary>
        private static void Hold(Entry entry)
        {
            bool wanted = HomeRules.HoldsOff(Settings.HomeDalnono.Value, HomePart.On, entry.View.IsOwner(), true);

            if (!wanted)
            {
                GiveBack(entry);
                return;
            }

            var before = entry.Held;
            // Hold ORs in only what it turned off just now, so Held keeps what was taken earlier
            // even when a component is already off.
            entry.Held = DalnonoAi.Hold(entry.Tame, entry.Held);

            // Logged once per walk, on the first change. ToldHeld is reset in GiveBack so a later
            // hold is logged again.
            if (entry.Held != before && !entry.ToldHeld)
            {
                entry.ToldHeld = true;
                Tell(entry, entry.By + ", and Dalnono's " + What(entry.Held) + " leaves it alone until it's home");
            }
        }

        /// <summary>Puts back the brakes taken off. Nothing when none were taken off.</summary>
        private static void GiveBack(Entry entry)
        {
            // Held None means nothing to restore, and this also keeps the "no longer walking home"
            // message from repeating.
            if (entry.Held == DalnonoAi.Held.None) return;

            var given = entry.Held;
            // Cleared before the components are restored, so Held never names something already
            // given back.
            entry.Held = DalnonoAi.Held.None;
            entry.ToldHeld = false;

            // A destroyed tame cannot be restored, but Held is still cleared so the entry is not
            // given back twice.
            if (entry.Tame != null)
            {
                DalnonoAi.GiveBack(entry.Tame, given);
                Tell(entry, "is no longer walking home: Dalnono's " + What(given) + " has it again");
            }
        }

        private static string What(DalnonoAi.Held held)
        {
            if (held == (DalnonoAi.Held.Throttle | DalnonoAi.Held.Sleep)) return "AI throttle and tame sleep";
            return held == DalnonoAi.Held.Sleep ? "tame sleep" : "AI throttle";
        }

        /// <summary>
        /// How far inside the simulated area a point is, measured from the middle of the reference position's zone.
        /// </summary>
        internal static float InsideHere(Vector3 point)
        {
            var net = ZNet.instance;
            var zoneSystem = ZoneSystem.instance;
            // With no network or zone system the point counts as infinitely inside, which the
            // rules treat as nowhere near the edge.
            if (net == null || zoneSystem == null) return float.PositiveInfinity;

            var middle = ZoneSystem.GetZonePos(ZoneSystem.GetZone(net.GetReferencePosition()));
            var sim = net.GetSyncedSimulationDistance();
            return HomeRules.InsideBy(
                point.x - middle.x, point.z - middle.z,
                sim.NearSimulationDistance, sim.IsClassic, zoneSystem.m_zoneSize);
        }

        /// <summary>
        /// How far inside the area simulated for any other known player a point is.
        /// </summary>
        internal static float FriendInsideHere(Vector3 point)
        {
            var net = ZNet.instance;
            var zoneSystem = ZoneSystem.instance;
            // The friend's side returns negative infinity in the same case, so without a world no
            // friend ever takes over.
            if (net == null || zoneSystem == null) return float.NegativeInfinity;

            // Known is reused every call to avoid allocating. The same player can appear up to
            // three times, once for each way it was seen.
            Known.Clear();
            var players = Player.GetAllPlayers();
            if (players != null)
            {
                foreach (var player in players)
                {
                    if (player != null)
                        Known.Add(new Seen(player.transform.position, player.GetZDOID().UserID,
                            SeenBy.Loaded, player == Player.m_localPlayer));
                }
            }
            var list = net.GetPlayerList();
            var man = ZDOMan.instance;
            if (list != null)
            {
                foreach (var who in list)
                {
                    var character = who.m_characterID;
                    // Entries without a character, such as players still loading, give no position
                    // and are skipped.
                    if (character.IsNone()) continue;
                    var zdo = man != null ? man.GetZDO(who.m_characterID) : null;
                    if (zdo != null) Known.Add(new Seen(zdo.GetPosition(), character.UserID, SeenBy.LastHeard, false));
                    // A shared map position is added only when that player made it public.
                    if (who.m_publicPosition) Known.Add(new Seen(who.m_position, character.UserID, SeenBy.SharedMap, false));
                }
            }

            var sim = net.GetSyncedSimulationDistance();
            return HomeRules.FriendInside(point, Known, ZDOMan.GetSessionID(), middleOf,
                sim.NearSimulationDistance, sim.IsClassic, zoneSystem.m_zoneSize);
        }

        /// <summary>True if the AI throttle is there and was not taken off this tame.</summary>
        private static bool Throttled(Entry entry) =>
            DalnonoAi.ThrottleFound && (entry.Held & DalnonoAi.Held.Throttle) == 0;

        /// <summary>
        /// How close the nearest player is to this point. Infinity if there is nobody.
        /// </summary>
        internal static float NearestPlayer(Vector3 point)
        {
            float nearest = float.PositiveInfinity;
            var players = Player.GetAllPlayers();
            if (players == null) return nearest;

            foreach (var player in players)
            {
                if (player != null) nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, point));
            }
            return nearest;
        }

        /// <summary>Puts the tame home, and its record too if this game owns it.</summary>
        private static void PutHome(Entry entry, float now, string why)
        {
            var tame = entry.Tame;
            // Read before the move so the logged distance is how far the tame actually jumped.
            var was = tame.transform.position;                // read before anything moves
            var to = Landing(entry, now);

            // Both the transform and the Rigidbody are set, and velocity is zeroed, so physics
            // does not pull it back or carry old momentum.
            tame.transform.position = to;
            var body = tame.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = Vector3.zero;
            }

            var ai = tame.GetBaseAI();
            if (ai != null) ai.StopMoving();                // do not walk away from the place the next tick

            var zdo = entry.View.IsValid() ? entry.View.GetZDO() : null;
            // Only the owner writes the record. Otherwise the local move is left to be corrected
            // by the owner's data.
            if (zdo != null && zdo.IsOwner())
            {
                zdo.SetPosition(to);
                zdo.Set(ZDOVars.s_velHash, Vector3.zero);
            }

            // Given back before being recorded, so brakes are never left off a tame that is
            // already home.
            GiveBack(entry);

            // PutLately holds the id so Note ignores this tame for the next second.
            PutLately.Add(new Put(entry.Id, now));
            Tell(entry, string.Format("{0} {1:0} m from its home, and was put home", why, Vector3.Distance(was, to)));
        }

        /// <summary>Where to put a tame walking home: its own place, spread apart from those put home lately (LandedLately).</summary>
        private static Vector3 Landing(Entry entry, float now)
        {
            Taken.Clear();
            foreach (var put in LandedLately)
            {
                // Only landings from the last 10 s that are not in the future count as taken, so a
                // group put home together is spread apart rather than stacked.
                if ((now - put.At) <= LandedRecently && now >= put.At) Taken.Add(put.Where);
            }

            var where = HomeRules.Spread(HomeRules.Landing(entry.Home), Taken, entry.Apart);
            // Recorded right away, so the next tame landed in the same tick avoids this spot.
            LandedLately.Add(new Landed(where, now));
            return where;
        }

        internal static void Tick(float now)
        {
            tickAt = now;
            HomePart.Guard("watching tames walking home", tick);
        }

        private static void WatchArea(float now)
        {
            var net = ZNet.instance;
            if (net == null || ZoneSystem.instance == null)
            {
                areaKnown = false;
                return;
            }
            var zone = ZoneSystem.GetZone(net.GetReferencePosition());
            // The first known reference zone also counts as a move, so areaMovedAt is set as soon
            // as the world is there.
            if (!areaKnown || zone.x != areaZone.x || zone.y != areaZone.y)
            {
                areaZone = zone;
                areaKnown = true;
                areaMovedAt = now;
            }
        }

        private static void TickNow()
        {
            // Taken from tickAt, which Tick set, because Guard's Action has no arguments.
            float now = tickAt;
            // The area is watched even with nothing else tracked, so areaMovedAt stays current for
            // the next tame noted.
            WatchArea(now);
            // Returns early when all three lists are empty, so idle ticks cost only WatchArea.
            if (Entries.Count == 0 && PutLately.Count == 0 && LandedLately.Count == 0) return;

            // Entries dated in the future are dropped too, which guards against a clock that went
            // backwards.
            PutLately.RemoveAll(put => (tickAt - put.At) > PutRecently || tickAt < put.At);
            LandedLately.RemoveAll(landed => (tickAt - landed.At) > LandedRecently || tickAt < landed.At);

            var stickAt = Settings.HomeAtEdge.Value;
            // Walks backwards because entries are removed during the loop.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var entry = Entries[i];
                // The tame or its view is gone. Its record may still exist, so Lost decides
                // whether to move it.
                if (entry.Tame == null || entry.View == null || !entry.View.IsValid())
                {
                    Entries.RemoveAt(i);
                    Lost(entry, now, stickAt);
                    continue;
                }

                var at = entry.Tame.transform.position;
                float inside = InsideHere(at);
                entry.MostInside = Mathf.Max(entry.MostInside, inside);
                entry.FriendInside = FriendInsideHere(at);

                switch (HomeRules.Look(HomeRules.WalkedLately(now, entry.LastWalk), HomeRules.WalkingNow(now, entry.LastWalk),
                    entry.View.IsOwner(), Settings.HomeDalnono.Value, HomePart.On, stickAt, HomeRules.KnownHome(entry.Home),
                    HomeRules.FriendTakesOver(inside, entry.FriendInside),
                    HomeRules.CameFromInside(entry.MostInside, entry.MetAsAreaMoved),
                    inside))
                {
                    case Watch.Done:
                        // Removed before being given back, so a failure in GiveBack cannot leave a
                        // finished entry in the list.
                        Entries.RemoveAt(i);
                        GiveBack(entry);
                        break;

                    case Watch.PutHome:
                        Entries.RemoveAt(i);
                        PutHome(entry, now, "was left at the edge of the area your game runs (you moved on)");
                        break;

                    // Still watched, but what was taken off is given back.
                    case Watch.WalkingGiven:
                        GiveBack(entry);
                        break;
                }
            }
        }

        /// <summary>The record or the tame is gone: puts the record home if this game owns it and the rules say so.</summary>
        private static void Lost(Entry entry, float now, AtTheEdge rule)
        {
            // Read before GiveBack, because clearing Held changes what Throttled returns.
            bool throttled = Throttled(entry);
            GiveBack(entry);

            var man = ZDOMan.instance;
            var record = entry.Record;
            // Only a record that is still the one the manager holds under this id, and is owned
            // here, may be moved.
            bool ours = record != null && man != null && man.GetZDO(entry.Id) == record && record.m_uid == entry.Id && record.IsOwner();

            // When it is not ours, position and inside are placeholders, and PutsHome is told it
            // is not ours.
            var here = ours ? record.GetPosition() : Vector3.zero;
            float inside = ours ? InsideHere(here) : float.PositiveInfinity;

            if (!HomeRules.PutsHome(rule, ours, HomeRules.WalkingWhenGone(now, entry.LastWalk, throttled),
                HomeRules.KnownHome(entry.Home),
                ours && HomeRules.GoneFriendKeeps(inside, entry.FriendInside, FriendInsideHere(here)),
                true, inside))
            {
                return;
            }

            MoveRecord(entry, now);
            Tell(entry, "was dropped by your game (out of the area it runs) while walking home, and was put home");
        }

        /// <summary>
        /// Puts home the records of tames still walking home as the game leaves the world, then forgets them all.
        /// </summary>
        internal static void Leaving()
        {
            // Returning early skips Guard. The clearing below runs even when Guard caught a
            // failure.
            if (Entries.Count == 0) return;
            HomePart.Guard("putting tames walking home at home as you leave the world", leaving);
            Entries.Clear();
            PutLately.Clear();
            LandedLately.Clear();
        }

        private static void LeavingNow()
        {
            float now = Time.time;
            var stickAt = Settings.HomeAtEdge.Value;

            var man = ZDOMan.instance;
            foreach (var entry in Entries)
            {
                var record = entry.Record;
                bool ours = record != null && man != null && man.GetZDO(entry.Id) == record && record.m_uid == entry.Id && record.IsOwner();
                bool walking = HomeRules.WalkingWhenGone(now, entry.LastWalk, Throttled(entry));

                if (HomeRules.PutsHomeLeaving(stickAt, ours, walking, HomeRules.KnownHome(entry.Home),
                    ours && HomeRules.GoneFriendKeeps(0f, entry.FriendInside, FriendInsideHere(record.GetPosition()))))
                {
                    MoveRecord(entry, now);
                    Tell(entry, "was still walking home as you left the world, and was put home");
                }
            }
        }

        /// <summary>Puts the tame's record home, without touching the tame itself.</summary>
        private static void MoveRecord(Entry entry, float now)
        {
            // Only the record moves. A destroyed tame has no object left, and Landing still
            // spreads it from recent landings.
            entry.Record.SetPosition(Landing(entry, now));
            entry.Record.Set(ZDOVars.s_velHash, Vector3.zero);
        }

        /// <summary>Gives back whatever was taken off and forgets every tame watched.</summary>
        internal static void Forget()
        {
            foreach (var lent in Entries)
            {
                // Each tame is guarded on its own, so one failure does not stop the rest from
                // being given back.
                try { GiveBack(lent); } catch (System.Exception) { }    // the tame may be gone already: nothing to restore
            }
            Entries.Clear();
            PutLately.Clear();
            LandedLately.Clear();
        }

        private static void Tell(Entry entry, string what)
        {
            if (!Settings.HomeLog.Value) return;
            Module.Log.LogInfo("House Trained: a " + entry.Prefab + " " + what + " (walking home far away).");
        }
    }

    /// <summary>
    /// Finds Dalnono's AI throttle and tame sleep components, if that mod is loaded, and turns them off on a tame and back on.
    /// </summary>
    internal static class DalnonoAi
    {
        // Looked up by name, not by reference.
        private const string GuidStart = "com.Dalnono.ValheimPerformanceOverhaul";
        /// <summary>
        /// Looked up by type name, so this mod runs with or without that one and needs no reference
        /// to it.
        /// </summary>
        private const string ThrottleName = "ValheimEngineOptimizer.Modules.AIOptimizer";
        private const string SleepName = "ValheimEngineOptimizer.Modules.TamedIdleOptimizer";

        /// <summary>What is currently taken away.</summary>
        [System.Flags]
        internal enum Held
        {
            None = 0,
            Throttle = 1,
            Sleep = 2,
        }

        private static bool looked;
        private static System.Type throttle;
        private static System.Type sleep;

        /// <summary>The throttle is there.</summary>
        internal static bool ThrottleFound
        {
            get { Look(); return throttle != null; }
        }

        /// <summary>Either of the two is there.</summary>
        internal static bool Found
        {
            get { Look(); return throttle != null || sleep != null; }
        }

        private static void Look()
        {
            // Looked up once per session. A mod that loads later is not seen.
            if (looked) return;
            looked = true;

            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata == null || info.Instance == null) continue;
                if (!info.Metadata.GUID.StartsWith(GuidStart, System.StringComparison.Ordinal)) continue;

                var assembly = info.Instance.GetType().Assembly;
                throttle = ComponentType(assembly, ThrottleName);
                sleep = ComponentType(assembly, SleepName);
                // The lookup stops at the first plugin whose GUID matches, even if the throttle
                // was not found there.
                if (throttle == null)
                {
                    Module.Warn("House Trained: Dalnono's Valheim Performance Overhaul is loaded, but its AI throttle isn't where version 8.3 had it, so" +
                        " a tame walking home more than 60 m from every player may stand between its once-a-second updates, as that mod has it.");
                }
                return;
            }

            // Not found by its GUID: any loaded assembly that has the throttle.
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var there = ComponentType(assembly, ThrottleName);
                if (there != null)
                {
                    throttle = there;
                    sleep = ComponentType(assembly, SleepName);
                    return;
                }
            }
        }

        /// <summary>The type by that name in the assembly, if it is a Behaviour.</summary>
        private static System.Type ComponentType(System.Reflection.Assembly assembly, string name)
        {
            try
            {
                var type = assembly.GetType(name);      // null if this assembly has nothing by that name
                // Only a Behaviour can be turned off through enabled, so any other match counts as
                // not found.
                return type != null && typeof(UnityEngine.Behaviour).IsAssignableFrom(type) ? type : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// What is held off of <paramref name="tame"/> now: <paramref name="already"/>, plus whichever of the two was just turned off.
        /// </summary>
        internal static Held Hold(Character tame, Held already)
        {
            Look();
            if (tame == null) return already;

            var held = already;
            if (Off(tame, throttle)) held |= Held.Throttle;
            if (Off(tame, sleep)) held |= Held.Sleep;
            return held;
        }

        /// <summary>Turns back on whichever of <paramref name="held"/> is off on the tame.</summary>
        internal static void GiveBack(Character tame, Held held)
        {
            if (tame == null || held == Held.None) return;

            if ((held & Held.Throttle) != 0) On(tame, throttle);
            if ((held & Held.Sleep) != 0) On(tame, sleep);
        }

        /// <summary>Turns it off if it is there and on, and says whether it did.</summary>
        private static bool Off(Character tame, System.Type type)
        {
            if (type == null) return false;

            var component = tame.GetComponent(type) as UnityEngine.Behaviour;
            // Only a component that this call turns off is reported, so Held never claims one that
            // was already off and should stay off on give back.
            if (component != null && component.enabled)
            {
                component.enabled = false;
                return true;
            }
            return false;
        }

        /// <summary>Turns it on if it is there and off.</summary>
        private static void On(Character tame, System.Type type)
        {
            if (type == null) return;

            var component = tame.GetComponent(type) as UnityEngine.Behaviour;
            // Turned on only if still off. Something else may have turned it on already.
            if (component != null && !component.enabled) component.enabled = true;
        }
    }
}
