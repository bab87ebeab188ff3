using System;
using System.Collections.Generic;

namespace ZFighter
{
    // A stable ordering for ties: position, then name, then rotation
    internal readonly struct PlaceKey : IComparable<PlaceKey>
    {
        internal readonly long X;
        internal readonly long Y;
        internal readonly long Z;
        internal readonly string Name;
        internal readonly long Turn;

        internal PlaceKey(long x, long y, long z, string name, long turn)
        {
            X = x; Y = y; Z = z; Name = name ?? string.Empty; Turn = turn;
        }

        public int CompareTo(PlaceKey other)
        {
            int c = X.CompareTo(other.X); if (c != 0) return c;
            c = Y.CompareTo(other.Y); if (c != 0) return c;
            c = Z.CompareTo(other.Z); if (c != 0) return c;
            c = string.CompareOrdinal(Name, other.Name); if (c != 0) return c;
            return Turn.CompareTo(other.Turn);
        }
    }

    internal sealed class LevelNode
    {
        internal bool Fixed;
        internal double Volume;
        internal int Kind;
        internal PlaceKey Key;
        internal readonly List<int> Neighbours = new List<int>();
    }

    internal static class Levels
    {
        /// <summary>
        /// The level cap. Assign counts every node that wanted a higher level.
        /// </summary>
        internal const int Highest = 10;

        // How much bigger one piece has to be to count as bigger; closer sizes are a tie
        internal const double SizeStep = 1.25;

        // Whether us should be drawn over them under the rule; a tie gives false
        internal static bool ShowsOver(LevelNode us, LevelNode them, OnTop rule)
        {
            switch (rule)
            {
                case OnTop.SmallerPiece: return us.Volume * SizeStep < them.Volume;
                case OnTop.BiggerPiece: return them.Volume * SizeStep < us.Volume;
                case OnTop.ByKind: return us.Kind > them.Kind;
                default: return false;
            }
        }

        /// <summary>
        /// The order in which free nodes are placed: the piece that should end up in front comes
        /// later. PlaceKey breaks ties so the result does not depend on list order.
        /// </summary>
        private static int CompareForOrder(LevelNode a, LevelNode b, OnTop rule)
        {
            int c = 0;
            switch (rule)
            {
                case OnTop.SmallerPiece: c = b.Volume.CompareTo(a.Volume); break;
                case OnTop.BiggerPiece: c = a.Volume.CompareTo(b.Volume); break;
                case OnTop.ByKind: c = a.Kind.CompareTo(b.Kind); break;
            }
            return c != 0 ? c : a.Key.CompareTo(b.Key);
        }

        // Fixed nodes stay at level zero; each free one, in rule order, takes the lowest level above every assigned
        // neighbour it shows over that no assigned neighbour holds. A capped count tells how many wanted to reach past the top.
        internal static int[] Assign(IList<LevelNode> nodes, OnTop rule, out int cappedCount)
        {
            cappedCount = 0;
            int n = nodes.Count;
            int[] level = new int[n];
            bool[] assigned = new bool[n];
            for (int i = 0; i < n; i++) if (nodes[i].Fixed) assigned[i] = true;

            List<int> order = new List<int>();
            for (int i = 0; i < n; i++) if (!nodes[i].Fixed) order.Add(i);
            order.Sort((a, b) => CompareForOrder(nodes[a], nodes[b], rule));

            HashSet<int> taken = new HashSet<int>();
            foreach (int id in order)
            {
                taken.Clear();
                int want = 0;
                foreach (int other in nodes[id].Neighbours)
                {
                    // Neighbour indexes that are the node itself, fall outside the list, or are
                    // not yet placed are skipped.
                    if (other == id || other < 0 || other >= n || !assigned[other]) continue;
                    taken.Add(level[other]);
                    if (ShowsOver(nodes[id], nodes[other], rule))
                        want = Math.Max(want, level[other] + 1);
                }
                int choice = want;
                while (taken.Contains(choice)) choice++;
                if (choice > Highest) { choice = Highest; cappedCount++; }
                level[id] = choice;
                assigned[id] = true;
            }
            return level;
        }
    }
}
