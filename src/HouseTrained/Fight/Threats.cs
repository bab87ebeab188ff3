using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace HouseTrained.Fight
{
    // which creatures the monsters are after, so a player can see how many are after him and of how many kinds
    internal static class Threats
    {
        /// <summary>
        /// A threat not renewed within this many world seconds is pruned from every list.
        /// </summary>
        internal const double KeepAttacked = 60d;
        internal const float SendEvery = 2f;
        internal const float SendAtMost = 0.25f;

        /// <summary>
        /// The local player's own list, the only one written onto a record; it belongs to mineFor
        /// and is cleared when that changes.
        /// </summary>
        private static readonly List<Threat> Mine = new List<Threat>();
        /// <summary>
        /// Lists kept on this machine for other players, from creatures whose targeting runs here;
        /// a player's entry is dropped once pruning empties it.
        /// </summary>
        private static readonly Dictionary<ZDOID, List<Threat>> SeenHere = new Dictionary<ZDOID, List<Threat>>();
        /// <summary>
        /// One cached decode per player record, so the bytes are read again only when the record
        /// hands back a different array.
        /// </summary>
        private static readonly Dictionary<ZDOID, Read> Records = new Dictionary<ZDOID, Read>();
        /// <summary>
        /// Keys are gathered first and removed after the loop, because a dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> Emptied = new List<ZDOID>();

        // the bytes last read from a player's record and the list they gave
        private sealed class Read
        {
            internal byte[] Bytes;
            internal readonly List<Threat> List = new List<Threat>();
        }

        private static bool dirty;
        private static bool published;
        private static float nextSend;
        private static float nextRefresh;
        private static Player mineFor;   // a fresh player object is a fresh list

        // the world's clock; NaN while there is no network instance
        internal static double WorldNow()
        {
            // Every stored time is on this clock, so callers skip noting and pruning while it is
            // NaN instead of storing a time that never compares.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN;
        }

        // a blow the local player takes from a hostile creature
        internal static void HitOnLocal(Character attacker)
        {
            Player me = Player.m_localPlayer;
            if (me == null || attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return;
            // Only a creature that counts as an enemy of the player is noted; a blow from a
            // neutral one is ignored.
            if (!BaseAI.IsEnemy(me, attacker)) return;
            MineFor(me);
            double now = WorldNow();
            // The true flag marks a blow rather than a mere target; a call that changes nothing
            // leaves the list unsent.
            if (!double.IsNaN(now) && FightRecords.Note(Mine, attacker.GetZDOID(), true, now, 8)) dirty = true;
        }

        // each change of who a creature is after, whoever its machine is running at
        internal static void Targets(Character creature, Player player)
        {
            if (creature == null || player == null || creature.IsTamed()) return;
            double now = WorldNow();
            if (double.IsNaN(now)) return;
            // The local player's list is the one he publishes himself, so it never goes into
            // SeenHere.
            if (player == Player.m_localPlayer)
            {
                MineFor(player);
                if (FightRecords.Note(Mine, creature.GetZDOID(), false, now, 8)) dirty = true;
                return;
            }
            ZDOID id = player.GetZDOID();
            List<Threat> list;
            if (!SeenHere.TryGetValue(id, out list)) { list = new List<Threat>(); SeenHere[id] = list; }
            // Not marked dirty: this list stays on this machine and is only merged when it is
            // read.
            FightRecords.Note(list, creature.GetZDOID(), false, now, 8);
        }

        // the threats against this player, from his record and from what was seen here
        internal static void For(Player player, List<Threat> into)
        {
            into.Clear();
            if (player == null) return;
            // A list counted for an earlier player object is never handed out for the new one.
            if (player == Player.m_localPlayer) { if (mineFor == player) into.AddRange(Mine); return; }   // nobody else mirrors his record
            Read read;
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
            ZDOID id = player.GetZDOID();
            if (record != null)
            {
                byte[] bytes = record.GetByteArray(FightRecords.ThreatsHash, null);
                if (!Records.TryGetValue(id, out read)) { read = new Read(); Records[id] = read; }
                // Compared by reference, not by content: a record handing back the same array
                // again costs no decode.
                if (read.Bytes != bytes) { read.Bytes = bytes; FightRecords.ReadThreats(bytes, read.List); }
                into.AddRange(read.List);
            }
            List<Threat> seen;
            if (SeenHere.TryGetValue(id, out seen)) into.AddRange(seen);
        }

        // every frame: old threats wear off, and his own list goes onto his record at most every SendAtMost
        // seconds, and again every SendEvery seconds while it holds any
        internal static void Tick(float now, bool on)
        {
            Player me = Player.m_localPlayer;
            if (me != mineFor) MineFor(me);
            double seconds = WorldNow();
            if (!double.IsNaN(seconds))
            {
                // The 5 is passed through to FightRecords.Prune and only its result is used here;
                // a true result means his list needs sending again.
                if (FightRecords.Prune(Mine, seconds, KeepAttacked, 5d)) dirty = true;
                Emptied.Clear();
                foreach (KeyValuePair<ZDOID, List<Threat>> seen in SeenHere)
                {
                    FightRecords.Prune(seen.Value, seconds, KeepAttacked, 5d);
                    if (seen.Value.Count == 0) Emptied.Add(seen.Key);
                }
                foreach (ZDOID id in Emptied) SeenHere.Remove(id);
            }

            // Pruning still runs while off or with no local player, so the remote lists keep
            // wearing off.
            if (!on || me == null) return;
            // Three reasons to write: a change after the SendAtMost gap, the SendEvery refresh
            // while the list holds any, or one last write of the now empty list after a published
            // one. With SendAtMost 0.25 and SendEvery 2, a steady list goes out every 2 seconds
            // and a changing one at most four times a second.
            bool change = dirty && now >= nextSend || Mine.Count > 0 && now >= nextRefresh || published && Mine.Count == 0;
            if (!change) return;
            ZNetView view = me.GetComponent<ZNetView>();
            // Only the owner of the record may set it; a frame without ownership leaves dirty set,
            // so the write is tried again later.
            ZDO record = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            if (record == null) return;
            record.Set(FightRecords.ThreatsHash, FightRecords.WriteThreats(Mine));
            // Cleared once the empty list has gone out, so it is written a single time rather than
            // every frame.
            published = Mine.Count > 0;
            dirty = false;
            nextSend = now + SendAtMost;
            nextRefresh = now + SendEvery;
        }

        // a fresh player object is a fresh list, and what the last one counted cannot be carried onto his
        private static void MineFor(Player player)
        {
            if (player == mineFor) return;
            mineFor = player;
            Mine.Clear();
            dirty = false;
            published = false;
        }

        internal static void Forget()
        {
            Mine.Clear();
            SeenHere.Clear();
            Records.Clear();
            dirty = false;
            published = false;
            mineFor = null;
        }
    }
}
