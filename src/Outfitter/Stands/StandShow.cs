using System.Collections.Generic;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Stands
{
    // What a marked stand may draw: each piece of its loadout it lacks, in its
    // place, so it looks its loadout from the moment it's saved (three stands can
    // all show one Lox cape). In your game only. Off, nothing is shown for any
    // stand.
    internal static class StandShow
    {
        // Whether a mark's loadout belongs on the screen of the one holding these ids.
        internal static bool ShowsOn(StandMark mark, long me)
        {
            // The Show check guards calls made before Bind has run.
            if (mark == null || !mark.Marked || StandSettings.Show == null) return false;
            switch (StandSettings.Show.Value)
            {
                // An id of 0 means no player yet, so mark.By == 0 never counts as mine.
                case ShowLacks.OnMyStands:          return me != 0 && mark.By == me;
                case ShowLacks.OnEveryMarkedStand:  return true;
                default:                            return false;
            }
        }

        // A marked stand's loadout, minus what the stand plan finds on the stand
        // itself and what the stand has in each place: the gear it lacks, by place.
        internal static Dictionary<int, LoadoutItem> Missing(IStand stand)
        {
            var none = new Dictionary<int, LoadoutItem>();
            // Returns an empty map, never null, so callers can iterate without a null check.
            if (!Stands.Active || Stands.ShowLost || stand == null || !stand.Valid)
                return none;
            var mark = StandMark.Read(stand);
            long me = Stands.Me();
            if (!ShowsOn(mark, me)) return none;
            // No loadout for this mark and player (deleted, for instance): nothing is drawn.
            Loadout wears = StandLoadouts.Of(mark, me, out _);
            if (wears == null) return none;
            // A stand's pieces in their places, and those its own plan finds on it.
            var pieces = StandPlan.Pieces(wears, stand);
            // A piece the plan already finds on the stand is not drawn again.
            var onIt = new HashSet<StandPiece>(StandPlan.OnStand(stand, pieces, StandJob.Rules()).Values);
            var shown = new Dictionary<int, LoadoutItem>();
            foreach (StandPiece p in pieces)
                if (!onIt.Contains(p) && !stand.Has(p.Place)) shown[p.Place] = p.Item;
            return shown;
        }

        // Missing, cached per stand for the pass: what the stand has (its revision),
        // the store's version (loadouts here edit), the settings' (a setting here
        // edits), the player and whether showing is on. changed is whether what's
        // drawn for the stand may have just changed: force the re-draw then.
        internal static Dictionary<int, LoadoutItem> Cached(IStand stand,
            long revision, out bool changed)
        {
            changed = false;
            // Returns the shared empty None map, which callers must not modify.
            if (stand == null) return None;
            // With showing off the entry caches None, so turning showing back on changes the key
            // and forces a rebuild.
            bool on = Stands.Active && !Stands.ShowLost;
            int store = Store.Version;
            int settings = Settings.Version;
            long me = Stands.Me();
            // The entry is reused only if the stand revision, store version, settings version,
            // player and on-state all match; any change in one of them rebuilds it.
            if (Made.TryGetValue(stand.Key, out Entry at) && at.Revision == revision
                && at.Store == store && at.Settings == settings && at.Me == me
                && at.On == on) return at.Shown;
            // Crude size cap: past 256 stands the whole cache is dropped rather than evicting
            // single entries, so every stand rebuilds once after that.
            if (Made.Count > 256) Made.Clear();
            Made[stand.Key] = new Entry { Revision = revision, Store = store,
                Settings = settings, Me = me, On = on,
                Shown = on ? Missing(stand) : None };
            // Set on every rebuild, even when the result equals the old one, so callers may redraw
            // a stand whose pieces did not actually change.
            changed = true;
            return Made[stand.Key].Shown;
        }

        // Drop what was resolved.
        internal static void Forget() { Made.Clear(); }

        private static readonly Dictionary<int, LoadoutItem> None = new Dictionary<int, LoadoutItem>();
        private static readonly Dictionary<object, Entry> Made = new Dictionary<object, Entry>();
        private sealed class Entry
        {
            internal long Revision;
            internal int Store;
            internal int Settings;
            internal long Me;
            internal bool On;
            internal Dictionary<int, LoadoutItem> Shown;
        }
    }
}
