using System;
using System.Collections.Generic;
using TopperUpper.Logic;

namespace TopperUpper.Loose
{
    /// <summary>A place in the world, in metres.</summary>
    internal readonly struct Spot
    {
        internal readonly float X, Y, Z;

        internal Spot(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal float DistanceSquared(Spot other)
        {
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        internal float Distance(Spot other) => (float)Math.Sqrt(DistanceSquared(other));

        /// <summary>Whether the other place is no farther than the range, the range itself counting.</summary>
        internal bool Within(Spot other, float range) => DistanceSquared(other) <= range * range;
    }

    /// <summary>An item on the ground by its network id, which stays the same from one sweep to the next.</summary>
    internal readonly struct ItemKey : IEquatable<ItemKey>
    {
        internal readonly long UserId;
        internal readonly uint Id;

        internal ItemKey(long userId, uint id)
        {
            UserId = userId;
            Id = id;
        }

        public bool Equals(ItemKey other) => UserId == other.UserId && Id == other.Id;
        public override bool Equals(object obj) => obj is ItemKey key && Equals(key);
        public override int GetHashCode() => HashCode.Combine(UserId, Id);
    }

    /// <summary>An item found to put away: its index in the sweep, its shared name, where it lies and its key.</summary>
    internal sealed class Found
    {
        internal int Index;
        internal string Name;
        internal Spot At;
        internal ItemKey Key;
    }

    /// <summary>Items that found no room, each left until a time before it is tried again.</summary>
    internal sealed class Waits
    {
        private readonly Dictionary<ItemKey, double> until = new Dictionary<ItemKey, double>();

        internal bool Has(ItemKey key, double now) => until.TryGetValue(key, out double end) && now < end;

        internal void Add(ItemKey key, double end) => until[key] = end;

        /// <summary>Drops the waits that have run out.</summary>
        internal void Expire(double now)
        {
            List<ItemKey> done = null;
            foreach (KeyValuePair<ItemKey, double> each in until)
                if (now >= each.Value) (done ?? (done = new List<ItemKey>())).Add(each.Key);
            if (done != null) foreach (ItemKey key in done) until.Remove(key);
        }

        internal void Clear() => until.Clear();
    }

    /// <summary>One kind of item found in a sweep, put away together: its name, the middle of where it lies and how far it spreads.</summary>
    internal sealed class Job
    {
        internal string Name;
        internal Spot Centre;
        internal float Radius;
        /// <summary>Whatever the world keeps for the job between its puts (the chests it found).</summary>
        internal object Tag;
        internal readonly List<Found> Items = new List<Found>();
    }

    /// <summary>What one put did: what went into which chest, and the items that stayed on the ground.</summary>
    internal sealed class PutOutcome
    {
        internal readonly List<(object chest, string name, int amount)> Moved = new List<(object chest, string name, int amount)>();
        internal readonly List<Found> Unmoved = new List<Found>();
    }

    /// <summary>What one sweep did, for its log line.</summary>
    internal struct SweepReport
    {
        internal int Units;
        internal int Chests;
        internal int PutFrames;
        internal int Found;
        internal int Looked;
        internal int Waiting;
    }

    /// <summary>The settings a sweep judges every item by, read once when it begins.</summary>
    internal sealed class PickupRules
    {
        internal float Wait;
        internal float PlayerDistance;
        internal float Reach;
        internal bool TakeDropped;
        internal bool Fodder;
        internal bool Eggs;
        internal bool EggsIntoChests;
        internal bool EggsOnlyLaid;
        internal bool EggsLeaveWarming;
    }

    /// <summary>Why an item on the ground is left where it is, each reason asked in the order the reasons are named.</summary>
    internal static class Qualify
    {
        /// <summary>The reasons that need no look at how the item lies.</summary>
        internal static Left Early(in ItemFacts f, PickupRules rules)
        {
            if (!f.Ours) return Left.NotOurs;
            if (f.IsPiece) return Left.Piece;
            if (f.QuestItem) return Left.QuestItem;
            // An egg that goes into chests is judged by the eggs' own rules, not by how it came to lie there.
            if (!f.AutoPickup && !rules.TakeDropped && !(f.Egg && rules.EggsIntoChests)) return Left.DroppedOnPurpose;
            if (f.Waiting) return Left.Waiting;
            if (f.Age < rules.Wait) return Left.TooNew;
            if (f.FromYou > rules.Reach) return Left.FarFromYou;
            if (rules.PlayerDistance > 0f && f.NearestPlayer < rules.PlayerDistance) return Left.NearPlayer;
            if (f.OnNeverList) return Left.NeverList;
            if (f.Warming || f.LoneEgg && !rules.EggsIntoChests && rules.Eggs) return Left.Egg;
            if (f.FishInWater) return Left.FishInWater;
            return Left.None;
        }

        /// <summary>Every reason, the early ones first, then those of how the item lies.</summary>
        internal static Left Why(in ItemFacts f, PickupRules rules)
        {
            Left early = Early(in f, rules);
            if (early != Left.None) return early;
            if (f.Body && f.Speed > 0.5f) return Left.Moving;
            if (!f.Resting && !f.Afloat) return Left.NotResting;
            if (f.InTar) return Left.InTar;
            if (f.AtHandledOutput) return Left.AtStation;
            if (f.NearEater) return Left.Fodder;
            if (f.Egg && rules.EggsIntoChests && EggRules.NotLaid(rules.EggsOnlyLaid, f.LaidMark)) return Left.NotLaid;
            return Left.None;
        }
    }

    /// <summary>The "Never pick up" list: item types and prefab names, either matching.</summary>
    internal sealed class NeverList
    {
        private readonly NameList names;

        internal NeverList() : this(new NameList()) { }

        private NeverList(NameList names) { this.names = names; }

        internal static NeverList Parse(string text) => new NeverList(NameList.Parse(text));

        internal IEnumerable<string> Words => names.Names;
        internal List<string> Bad => names.Bad;
        internal bool IsEmpty => names.Count == 0;

        internal bool Has(string prefab, string typeName) => names.Contains(prefab) || names.Contains(typeName);
    }

    /// <summary>Food left for the tame animals that eat it.</summary>
    internal static class Fodder
    {
        /// <summary>How far from an animal its food is left: as far as it looks for food, and 5 m more.</summary>
        internal static float ReachOf(float consumeSearchRange) => Math.Max(0f, consumeSearchRange) + 5f;

        internal static bool Near(List<Eater> eaters, Spot at, string name)
        {
            if (eaters == null) return false;
            foreach (Eater eater in eaters)
                if (eater.Eats != null && eater.Eats.Contains(name) && at.Within(eater.At, eater.Reach)) return true;
            return false;
        }
    }

    /// <summary>The words for what went into a chest.</summary>
    internal static class SayText
    {
        /// <summary>"Stone x87, Wood x3", each named by the namer when given.</summary>
        internal static string Of(IList<KeyValuePair<string, int>> what, Func<string, string> namer)
        {
            var parts = new List<string>();
            if (what != null)
                foreach (KeyValuePair<string, int> each in what)
                    if (each.Value > 0) parts.Add((namer != null ? namer(each.Key) : each.Key) + " x" + each.Value);
            return string.Join(", ", parts);
        }
    }
}
