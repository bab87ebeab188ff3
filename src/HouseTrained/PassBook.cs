/*
 * Keeps a record of which pairs have the ignore callback switched on, so pairs no longer wanted
 * can be switched back off. Each Pass builds this round's wanted pairs, switches on new ones,
 * repeats old ones when forced or when a side's state changed, and switches off the rest.
 */
using System.Collections.Generic;

namespace HouseTrained
{
    /// <summary>A ledger of the pairs an Ignore happened between, so they can be let back
    /// in when they stop being wanted.</summary>
    internal sealed class PassBook<T> where T : class
    {
        internal readonly struct Member
        {
            internal readonly T Thing;
            internal readonly bool Player;
            internal readonly bool Active;
            /// <summary>
            /// Compared with the previous Pass's value for the same id; a difference makes the pair
            /// be applied again.
            /// </summary>
            internal readonly int State;

            internal Member(T thing, bool player, bool active, int state)
            {
                Thing = thing;
                Player = player;
                Active = active;
                State = state;
            }
        }

        readonly struct Pair
        {
            internal readonly T A;
            internal readonly T B;

            internal Pair(T a, T b)
            {
                A = a;
                B = b;
            }
        }

        readonly System.Action<T, T, bool> ignore;
        readonly System.Func<T, int> idOf;
        readonly System.Func<T, bool> usable;
        /// <summary>
        /// Keyed by Key of the two ids; holds the pairs currently switched on, with the objects
        /// needed to switch them off.
        /// </summary>
        readonly Dictionary<long, Pair> applied = new();
        readonly Dictionary<int, int> lastState = new();
        readonly Dictionary<int, int> states = new();
        /// <summary>
        /// wanted, states and changed are rebuilt at the start of each Pass and only read during
        /// it.
        /// </summary>
        readonly HashSet<long> wanted = new();
        readonly HashSet<int> changed = new();
        readonly List<long> drop = new();
        readonly List<T> creatures = new();
        readonly List<T> players = new();

        internal PassBook(System.Action<T, T, bool> ignore, System.Func<T, int> idOf, System.Func<T, bool> usable)
        {
            this.ignore = ignore;
            this.idOf = idOf;
            this.usable = usable;
        }

        internal int Count => applied.Count;

        internal bool Has(T first, T second)
        { return applied.ContainsKey(Key(idOf(first), idOf(second))); }

        internal void Pass(IEnumerable<Member> seen, bool eachOther, bool withPlayers, bool again)
        {
            creatures.Clear();
            players.Clear();
            changed.Clear();
            states.Clear();
            foreach (Member member in seen)
            {
                if (member.Thing == null || !member.Active)
                { continue; }

                int id = idOf(member.Thing);
                // A thing listed twice keeps its first entry's state and player flag.
                if (states.ContainsKey(id))
                { continue; }

                states[id] = member.State;
                // An id with no earlier state counts as changed.
                if (!lastState.TryGetValue(id, out int before) || before != member.State)
                { changed.Add(id); }

                (member.Player ? players : creatures).Add(member.Thing);
            }

            wanted.Clear();
            // j starts past i, so each creature pair is wanted once; players are paired only with
            // creatures, never with each other.
            for (int i = 0; i < creatures.Count; i++)
            {
                if (eachOther)
                {
                    for (int j = i + 1; j < creatures.Count; j++)
                    { Want(creatures[i], creatures[j], again); }
                }
                if (withPlayers)
                {
                    foreach (T player in players)
                    { Want(creatures[i], player, again); }
                }
            }

            drop.Clear();
            foreach (KeyValuePair<long, Pair> done in applied)
            {
                if (!wanted.Contains(done.Key))
                { drop.Add(done.Key); }
            }
            // Collected first because removing from applied while enumerating it would throw.
            foreach (long key in drop)
            {
                Pair done = applied[key];
                applied.Remove(key);
                // The entry is removed either way; the collision is only restored while both sides
                // are still usable.
                if (usable(done.A) && usable(done.B))
                { ignore(done.A, done.B, false); }
            }

            // Copied rather than kept, so a thing missing this round counts as changed when it
            // returns.
            lastState.Clear();
            foreach (KeyValuePair<int, int> now in states)
            { lastState[now.Key] = now.Value; }
        }

        void Want(T first, T second, bool again)
        {
            int ia = idOf(first), ib = idOf(second);
            long key = Key(ia, ib);
            if (!wanted.Add(key))
            { return; }

            if (!applied.ContainsKey(key))
            {
                applied[key] = new Pair(first, second);
                ignore(first, second, true);
                return;
            }

            // An applied pair is re-applied only when forced or when either side's state moved.
            if (again || changed.Contains(ia) || changed.Contains(ib))
            { ignore(first, second, true); }
        }

        internal void Clear()
        {
            foreach (Pair done in applied.Values)
            {
                if (usable(done.A) && usable(done.B))
                { ignore(done.A, done.B, false); }
            }
            applied.Clear();
            lastState.Clear();
        }

        /// <summary>
        /// Puts the smaller id high and the larger low, so argument order does not matter; the uint
        /// cast stops a negative id sign-filling the high half. Example: ids 7 and 3 give (3
        /// &lt;&lt; 32) | 7.
        /// </summary>
        internal static long Key(int first, int second)
        { return first < second ? ((long)first << 32) | (uint)second : ((long)second << 32) | (uint)first; }
    }
}
