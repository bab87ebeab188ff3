/*
 * Records, for one fetch, how many of each item key were wanted and moved, which chests were used
 * or shared, and counts of why other chests were passed over.
 */
using System.Collections.Generic;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace DrareVex.Chests
{
    internal sealed class FetchResult
    {
        internal readonly Dictionary<string, int> Wanted = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Moved = new Dictionary<string, int>();
        internal readonly HashSet<Container> UsedChests = new HashSet<Container>();
        internal readonly HashSet<Container> SharedChests = new HashSet<Container>();
        internal int Dropped;
        internal int ChestsInUse, ChestsNoAnswer, ChestsOutOfReach, ChestsReserved, ChestsLeftAlone, ChestsUsed, ChestsShared;
        internal bool InventoryFull;

        internal int MovedOf(string item)
        {
            int value;
            return Moved.TryGetValue(item, out value) ? value : 0;
        }

        internal int ShortOf(string item)
        {
            int wanted;
            // A key missing from either dictionary counts as zero, so the result goes negative
            // when more moved than wanted: wanted 5 and moved 7 gives -2.
            return (Wanted.TryGetValue(item, out wanted) ? wanted : 0) - MovedOf(item);
        }
    }
}
