using System;
using System.Collections.Generic;

namespace TopperUpper.Logic
{
    /// <summary>What one grant carried into a station: the things taken, and what they come to in products.</summary>
    internal sealed class Given
    {
        internal Grant Grant;
        internal int Amount;
        internal int Products;
    }

    /// <summary>Carries planned grants into a station: each grant's things taken one by one, then added at once.</summary>
    internal static class Carry
    {
        /// <summary>Takes each grant's things one at a time until it has all it was granted or nothing more can be taken, then adds what was taken; what was carried is returned per grant.</summary>
        internal static List<Given> Out(IList<Grant> grants, Func<string, bool> takeOne, Action<Grant, int> add)
        {
            var given = new List<Given>();
            foreach (var grant in grants)
            {
                var taken = 0;
                try
                {
                    while (taken < grant.Amount && takeOne(grant.Input)) taken++;
                    if (taken > 0) add(grant, taken);
                }
                // What was taken is noted even when the add throws, as CookCarry does.
                finally { if (taken > 0) given.Add(new Given { Grant = grant, Amount = taken, Products = grant.ProductsOf(taken) }); }
            }
            return given;
        }
    }

    /// <summary>What one feed wrote straight into a station, by kind, so each kind's added effect plays once.</summary>
    internal sealed class WriteBook
    {
        private readonly List<AddKind> kinds = new List<AddKind>();

        internal void Wrote(AddKind kind, int amount)
        {
            if (amount <= 0) return;
            if (!kinds.Contains(kind)) kinds.Add(kind);
        }

        /// <summary>Each kind written, once, in the order first written.</summary>
        internal IEnumerable<AddKind> EffectsOwed() => kinds.ToArray();
    }

    /// <summary>
    /// What was taken from the chests and queued into stations since a count, each entry numbered in turn, so a
    /// count can take off what went after it.
    /// </summary>
    internal sealed class Ledger
    {
        private sealed class Entry
        {
            internal long Number;
            internal string Input;
            internal int Taken;
            internal string Product;
            internal int Products;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private long next;

        internal void Note(string input, int taken, string product, int products)
        {
            if ((input == null || taken <= 0) && (product == null || products <= 0)) return;
            entries.Add(new Entry { Number = next++, Input = input, Taken = Math.Max(0, taken), Product = product, Products = Math.Max(0, products) });
        }

        /// <summary>The number the next entry gets: a count made now sees every entry from it on as after it.</summary>
        internal long Mark() => next;

        /// <summary>Drops the entries before the mark, which no count still made after them needs.</summary>
        internal void ForgetUpTo(long mark) => entries.RemoveAll(entry => entry.Number < mark);

        internal void Clear() => entries.Clear();

        /// <summary>How many of a thing were taken from the chests from the mark on.</summary>
        internal int TakenSince(long mark, string name)
        {
            var total = 0;
            foreach (var entry in entries) if (entry.Number >= mark && entry.Input == name) total += entry.Taken;
            return total;
        }

        /// <summary>How many of a product were queued into stations from the mark on.</summary>
        internal int QueuedSince(long mark, string product)
        {
            var total = 0;
            foreach (var entry in entries) if (entry.Number >= mark && entry.Product == product) total += entry.Products;
            return total;
        }
    }

    /// <summary>How long a count of the chests may be used.</summary>
    internal static class CountAge
    {
        /// <summary>A count stands for `every` seconds from when it was made; one made after now (a clock gone back) doesn't.</summary>
        internal static bool InUse(float at, float now, float every) => now >= at && now - at < every;

        /// <summary>The lowest ledger mark among the counts still in use; long.MaxValue when none is.</summary>
        internal static long OldestInUse(List<(long Mark, float At)> counts, float now, float every)
        {
            var oldest = long.MaxValue;
            if (counts == null) return oldest;
            foreach (var count in counts) if (InUse(count.At, now, every) && count.Mark < oldest) oldest = count.Mark;
            return oldest;
        }
    }
}
