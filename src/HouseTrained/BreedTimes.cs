using System;
using System.Collections.Generic;
using System.Globalization;

namespace HouseTrained
{
    // Where breeding's clocks begin and end.
    internal static class BreedTimes
    {
        // The latest of the saved times, or NaN when [ours] was never set.
        internal static double LastLookedAfter(double ours, double world, double lastMeal, double pregnant)
        {
            // Also catches NaN and negative values, since any comparison with NaN is false.
            if (!(ours > 0d)) return double.NaN;
            return Math.Max(Math.Max(ours, world), Math.Max(lastMeal, pregnant));
        }

        // A breeding clock since [since] to [end], with at most [most] seconds
        // counted and none at all when [least] had not yet passed. NaN where
        // there is nothing to count.
        internal static double From(double since, double end, double most, double least)
        {
            // The negated test also yields NaN when end or least is NaN. Example: since 100, end
            // 1000, least 60, most 300 gives 700.
            if (double.IsNaN(since) || !(end - since >= least)) return double.NaN;
            // A negative most counts as zero, so the clock then starts at end.
            return Math.Max(since, end - Math.Max(0d, most));
        }

        // What to do with a note: Drop (not valid), Ours, Wait (not owned by
        // another player who is on), or Elsewhere (owned by another player who is on).
        internal static NoteFate Fate(bool valid, bool ours, bool ownedByAnotherPlayerOn)
        {
            if (!valid) return NoteFate.Drop;
            if (ours) return NoteFate.Ours;
            if (!ownedByAnotherPlayerOn) return NoteFate.Wait;
            return NoteFate.Elsewhere;
        }

        // Whether a note should be held back another frame: only while some
        // are waiting and only for a while.
        internal static bool Holds(int waiting, float heldFor, float most)
            => waiting > 0 && heldFor < most;

        // 72 min, 23 h and 14 h 15 min - the three shapes.
        internal static string Duration(double seconds)
        {
            // Rounds to whole minutes first: 4259 s is 71 min and prints "1 h 11 min"; negative
            // input prints "0 min".
            int total = (int)Math.Round(Math.Max(0d, seconds) / 60d);
            int hours = total / 60;
            int minutes = total % 60;
            if (hours <= 0) return string.Format("{0} min", minutes);
            if (minutes <= 0) return string.Format("{0} h", hours);
            return string.Format("{0} h {1} min", hours, minutes);
        }

        // "Boar x3, 2 hatched, 1 grew up, ate Raw meat x3".
        internal static string Summary(BreedResult result, Func<string, string> shown)
        {
            List<string> parts = new List<string>();
            // Ordinal sort keeps the order fixed whatever the dictionary's insertion order.
            foreach (KeyValuePair<string, int> e in Sorted(result.Born))
                parts.Add(shown(e.Key) + " x" + e.Value.ToString(CultureInfo.InvariantCulture));
            if (result.Hatched > 0)
                parts.Add(result.Hatched.ToString(CultureInfo.InvariantCulture) + " hatched");
            if (result.GrewUp > 0)
                parts.Add(result.GrewUp.ToString(CultureInfo.InvariantCulture) + " grew up");
            List<string> ate = new List<string>();
            foreach (KeyValuePair<string, int> e in Sorted(result.Meals))
                ate.Add(shown(e.Key) + " x" + e.Value.ToString(CultureInfo.InvariantCulture));
            // Meals are joined into one "ate ..." part, so the whole line stays one comma list.
            if (ate.Count > 0) parts.Add("ate " + string.Join(", ", ate.ToArray()));
            return string.Join(", ", parts.ToArray());
        }

        private static List<KeyValuePair<string, int>> Sorted(Dictionary<string, int> counts)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(counts);
            list.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            return list;
        }
    }
}
