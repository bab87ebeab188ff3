using System.Collections.Generic;

namespace HouseTrained
{
    //
    // Who is holding a grudge, and against whom.
    //
    // A grudge runs both ways and lasts until a given time. At most a fixed number are kept,
    // the oldest dropped first, and one that has run out is removed when it is next looked at.
    //
    internal sealed class Grudges
    {
        /// <summary>
        /// Cap on kept grudges; the 65th new pair evicts the entry at index 0.
        /// </summary>
        internal const int Most = 64;

        private readonly struct Grudge
        {
            internal readonly object A;
            internal readonly object B;
            internal readonly float Until;

            internal Grudge(object a, object b, float until)
            {
                A = a; B = b; Until = until;
            }
        }

        private readonly List<Grudge> list = new List<Grudge>();

        internal int Count { get { return list.Count; } }

        internal void Hold(object hurt, object by, float until)
        {
            // A grudge needs two distinct, non-null parties; anything else is ignored.
            if (hurt == null || by == null || hurt == by) return;
            for (var i = 0; i < list.Count; i++)
            {
                if (!Pairs(list[i], hurt, by)) continue;
                // Refreshing keeps the stored order and only ever extends the end time, never
                // shortens it.
                list[i] = new Grudge(list[i].A, list[i].B, until > list[i].Until ? until : list[i].Until);
                return;
            }
            // Index 0 is the earliest added pair, since refreshed pairs keep their place.
            if (list.Count >= Most) list.RemoveAt(0);
            list.Add(new Grudge(hurt, by, until));
        }

        internal bool Between(object a, object b, float now)
        {
            if (list.Count == 0 || a == null || b == null) return false;
            // Walks backwards so that RemoveAt does not shift entries not yet visited; expired
            // entries seen before a match are dropped as a side effect.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var grudge = list[i];
                // A grudge whose end equals now already counts as expired.
                if (grudge.Until <= now) list.RemoveAt(i);
                else if (Pairs(grudge, a, b)) return true;
            }
            return false;
        }

        internal void Prune(float now)
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Until <= now) list.RemoveAt(i);
            }
        }

        internal void Clear() { list.Clear(); }

        private static bool Pairs(Grudge grudge, object a, object b)
        {
            // Compared by reference, in either order, because a grudge is mutual.
            return grudge.A == a && grudge.B == b || grudge.A == b && grudge.B == a;
        }
    }
}
