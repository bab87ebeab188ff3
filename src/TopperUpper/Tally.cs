using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopperUpper
{
    /// <summary>
    /// One count of what the chests around a place hold and what the stations there have made, with the ledger's
    /// mark when it was made, so what was taken or queued since is taken off or added on.
    /// </summary>
    internal sealed class Tally
    {
        internal float At;
        internal Vector3 Centre;
        internal float Range;
        internal int SettingsVersion;
        internal long Mark;
        internal readonly Dictionary<string, int> Held = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Made = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>What the chests hold of a thing, less what was taken from them since the count.</summary>
        internal int HeldOf(string name) => Get(Held, name) - Counts.Ledger.TakenSince(Mark, name);

        /// <summary>What there is of a product: held, made in the stations, queued since the count, and just made by the game.</summary>
        internal int CountedOf(string product)
            => HeldOf(product) + Get(Made, product) + Counts.Ledger.QueuedSince(Mark, product) + Counts.TappedNow(product);

        internal static void Add(Dictionary<string, int> into, string name, int amount)
        {
            if (into == null || name == null || amount <= 0) return;
            into[name] = Get(into, name) + amount;
        }

        private static int Get(Dictionary<string, int> from, string name) => name != null && from.TryGetValue(name, out int value) ? value : 0;
    }
}
