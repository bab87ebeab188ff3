/*
 * ShareTake gathers, for one chest, how much of each key one turn wants, merging repeated keys
 * into one entry. ShareResult holds what was asked for and given per key, how much was dropped,
 * and whether room ran out. The Result field ties a take to its outcome.
 */
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>What one turn wants from one chest, by key, and the turn's result.</summary>
    internal sealed class ShareTake
    {
        internal readonly Container Chest;

        internal readonly List<KeyValuePair<string, int>> Wants = new List<KeyValuePair<string, int>>();

        internal ShareResult Result;

        internal ShareTake(Container chest)
        {
            Chest = chest;
        }

        /// <summary>
        /// Zero or negative amounts are ignored. Add("wood", 3) followed by Add("wood", 2) leaves a
        /// single entry of 5, in first-seen position.
        /// </summary>
        internal void Add(string key, int amount)
        {
            if (amount <= 0)
            {
                return;
            }
            for (int i = 0; i < Wants.Count; i++)
            {
                if (Wants[i].Key == key)
                {
                    // A KeyValuePair can't be changed in place, so it is replaced with the new
                    // sum.
                    Wants[i] = new KeyValuePair<string, int>(key, Wants[i].Value + amount);
                    return;
                }
            }
            Wants.Add(new KeyValuePair<string, int>(key, amount));
        }
    }

    /// <summary>What a turn on a chest asked for and moved.</summary>
    internal sealed class ShareResult
    {
        internal Container Chest;

        internal ShareStatus Status;

        /// <summary>Amounts asked for, by key.</summary>
        internal readonly Dictionary<string, int> Asked = new Dictionary<string, int>();

        /// <summary>Amounts given, by key.</summary>
        internal readonly Dictionary<string, int> Given = new Dictionary<string, int>();

        internal int Dropped;

        internal bool NoRoom;

        /// <summary>
        /// A key that was never given counts as 0.
        /// </summary>
        internal int GivenOf(string key)
        {
            return Given.TryGetValue(key, out int amount) ? amount : 0;
        }

        /// <summary>
        /// Summed over every key each time it is read.
        /// </summary>
        internal int GivenInAll
        {
            get
            {
                int total = 0;
                foreach (int each in Given.Values)
                {
                    total += each;
                }
                return total;
            }
        }
    }
}
