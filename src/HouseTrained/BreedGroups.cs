using System;
using System.Collections.Generic;

namespace HouseTrained
{
    internal static class BreedGroups
    {
        // Splits the spots into groups joined by chains of neighbours no
        // further apart than [link], each group in the spots' order.
        internal static List<List<int>> Group(IList<Spot> spots, double link)
        {
            int count = spots.Count;
            int[] parent = new int[count];
            // Union-find with path halving: each step points a node at its grandparent.
            int Find(int n)
            {
                while (parent[n] != n)
                {
                    parent[n] = parent[parent[n]];
                    n = parent[n];
                }
                return n;
            }
            for (int i = 0; i < count; i++) parent[i] = i;
            for (int i = 0; i < count; i++)
            {
                // All pairs are compared, so cost grows with the square of the spot count.
                for (int j = i + 1; j < count; j++)
                {
                    // Links are transitive: A and C share a group through B even when A to C
                    // exceeds link.
                    if (spots[i].To(spots[j]) <= link)
                    {
                        int a = Find(i);
                        int b = Find(j);
                        // The lower index always becomes the root, so a root is the smallest index
                        // in its group.
                        if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
                    }
                }
            }
            List<List<int>> groups = new List<List<int>>();
            Dictionary<int, List<int>> byRoot = new Dictionary<int, List<int>>();
            // Groups are made in order of their first member, and members are added in rising
            // index order.
            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                List<int> group;
                if (!byRoot.TryGetValue(root, out group))
                {
                    group = new List<int>();
                    byRoot[root] = group;
                    groups.Add(group);
                }
                group.Add(i);
            }
            return groups;
        }
    }

    internal readonly struct Spot
    {
        /// <summary>
        /// Distance uses all three axes, height included.
        /// </summary>
        internal readonly double X, Y, Z;
        internal Spot(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal double To(Spot other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    internal sealed class BreedKind
    {
        internal string Prefab;
        internal string Offspring;
        internal bool OffspringIsItem;
        internal double SpawnOffset;
        internal int MinOffspringLevel;
        internal bool EggsLeftOut;
        internal double Interval = 30;
        internal double Range = 10;
        internal int Most = 4;
        internal double PartnerRange = 3;
        internal double SkipChance = 0.33;
        internal double Pregnancy = 60;
        internal int LovePoints = 3;
        internal double FedDuration = 600;
        internal readonly HashSet<string> Eats = new HashSet<string>(StringComparer.Ordinal);
        internal double SearchRange = 10;
        internal double EatInterval = 10;
    }

    internal sealed class YoungKind
    {
        internal string Prefab;
        internal string Grown;
        internal bool GrownStartsTamed;
        internal double GrowTime = 3000;
        internal bool InheritTame = true;
    }

    internal sealed class EggKind
    {
        internal string Prefab;
        internal string Hatch;
        internal double GrowTime = 1800;
        internal bool Tamed = true;
        internal bool NeedsFire = true;
        internal bool NeedsRoof = true;
        internal double Cover = 0.7;
    }

    internal sealed class Being
    {
        internal int Id;
        internal string Prefab;
        internal Form Form;
        internal Spot Spot;
        internal double FacingX;
        internal double FacingZ = 1;
        internal bool Tamed;
        internal bool Acts;
        internal bool Frozen;
        internal int Level = 1;
        internal double Pregnant;
        internal int Love;
        internal double Born;
        internal double GrowStart;
        internal bool Cold;
        internal double PresentFrom = double.NegativeInfinity;
        internal long Updates;
        internal double EatFirst;
        internal double LastFed = double.NegativeInfinity;
        internal int Stack = 1;
        internal bool Gone;
        internal Being Became;
        internal Being Root;
        internal bool Grew;
        internal double Since;
        internal Spot From;
        internal bool HasFrom;
        internal int Source = -1;
        internal bool Eating;
        internal bool Blocked;
        internal double BlockedAt;
    }

    internal sealed class FoodStack
    {
        internal int Source = -1;
        internal int Id;
        internal string Name;
        internal Spot Spot;
        internal int Count;
        internal int Eaten;
    }

    // Spans of world time that were skipped, merged where they overlap.
    // Timers count only the time outside them; Advance() steps a moment that
    // ends inside one of them to that span's end.
    internal sealed class SkipClock
    {
        internal static readonly SkipClock None = new SkipClock(null);
        private readonly List<double> starts = new List<double>();
        private readonly List<double> ends = new List<double>();

        internal SkipClock(IEnumerable<KeyValuePair<double, double>> spans)
        {
            if (spans == null) return;
            List<KeyValuePair<double, double>> all = new List<KeyValuePair<double, double>>();
            // Spans with end at or before start are dropped, as is any NaN span.
            foreach (KeyValuePair<double, double> s in spans) if (s.Value > s.Key) all.Add(s);
            all.Sort(delegate(KeyValuePair<double, double> a, KeyValuePair<double, double> b) { return a.Key.CompareTo(b.Key); });
            foreach (KeyValuePair<double, double> s in all)
            {
                int last = starts.Count - 1;
                // Spans that touch or overlap are merged: (0,10) and (10,20) become (0,20).
                if (last >= 0 && s.Key <= ends[last]) ends[last] = Math.Max(ends[last], s.Value);
                else { starts.Add(s.Key); ends.Add(s.Value); }
            }
        }

        // How many skipped spans there are after merging.
        internal int Count { get { return starts.Count; } }

        // Forward time with the skipped hours left out [world] - what a timer
        // armed in play has already counted.
        internal double Action(double world)
        {
            double skipped = 0d;
            for (int i = 0; i < starts.Count; i++)
            {
                // Example: spans (10,20) and (30,40): world 50 gives 30, world 15 gives 10.
                if (ends[i] <= world) skipped += ends[i] - starts[i];
                else if (starts[i] < world) return starts[i] - skipped;
                else break;
            }
            return world - skipped;
        }

        // Where a forward span [action] lands once the skips are put back in.
        internal double World(double action)
        {
            double skipped = 0d;
            for (int i = 0; i < starts.Count; i++)
            {
                // Inverse of Action: with spans (10,20) and (30,40), action 30 gives 50.
                if (action <= starts[i] - skipped) break;
                skipped += ends[i] - starts[i];
            }
            return action + skipped;
        }

        // [delay] of play from [world], a moment that may fall inside a
        // skipped span - where nothing was played - and steps to its end.
        internal double Advance(double world, double delay)
        {
            double landed = World(Action(world) + delay);
            // Never steps backwards, even when world sat inside a skipped span.
            if (landed < world) landed = world;
            for (int i = 0; i < starts.Count; i++)
                if (starts[i] < landed && landed < ends[i]) return ends[i];
            return landed;
        }
    }

    internal sealed class BreedOptions
    {
        internal bool EggsStack;
        internal SkipClock Skips = SkipClock.None;
    }

    internal sealed class BreedResult
    {
        internal readonly List<Being> Beings = new List<Being>();
        internal readonly Dictionary<string, int> Born = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Meals = new Dictionary<string, int>(StringComparer.Ordinal);
        internal int Hatched, GrewUp, Births, HeldBack;
        internal long Events;
    }
}
