using System.Collections.Generic;

namespace ComfortBuild;

/// <summary>One thing that gives comfort: a unit from a Chair/Bed/... group, or a furniture piece by its name.</summary>
internal readonly struct Thing
{
    /// <summary>The piece's own name, for a thing with no group (the same name never counts twice).</summary>
    internal readonly string Name;

    /// <summary>The comfort group (Piece.ComfortGroup as a number), 0 for a thing with no group.</summary>
    internal readonly int Group;

    /// <summary>How much it gives, on its own.</summary>
    internal readonly int Comfort;

    /// <summary>A thing by its name, its group (0 for none) and its comfort.</summary>
    internal Thing(string name, int group, int comfort)
    {
        // A null name turns into empty, so the name comparisons in GameOrder and Walk never meet a
        // null.
        Name = name ?? string.Empty;
        Group = group;
        Comfort = comfort;
    }
}

/// <summary>
/// The comfort rules, numbers only and no game types: a place gives you 1 when you're outside and 2 + the value of
/// what's around when you're inside; of the things that share a group, or a name, only the first in the game's order
/// counts.
/// </summary>
internal static class ComfortMath
{
    /// <summary>The group of a piece with no comfort group (the same name never counts twice)</summary>
    internal const int NoGroup = 0;

    /// <summary>The starting comfort inside a roofed place</summary>
    internal const int ShelteredBase = 2;

    /// <summary>The comfort outside</summary>
    internal const int UnshelteredComfort = 1;

    /// <summary>The game's own order for the comfort of nearby things: by group, then by comfort (highest first), then by name (highest first).</summary>
    internal static int GameOrder(Thing x, Thing y)
    {
        if (x.Group != y.Group)
        {
            // Sorting by group first puts each group's things next to each other, which is what
            // lets Walk compare a thing with the one just before it.
            return x.Group.CompareTo(y.Group);
        }
        if (x.Comfort != y.Comfort)
        {
            // Highest comfort first means the thing that counts in a group is its best one. For
            // example, a group with 3 and 2 gives 3.
            return y.Comfort.CompareTo(x.Comfort);
        }
        return y.Name.CompareTo(x.Name);
    }

    /// <summary>The comfort of a set of nearby things: the sum of what the game counts of them.</summary>
    internal static int Sum(IEnumerable<Thing> things)
    {
        return Walk(things, null);
    }

    /// <summary>
    /// The same, and counting[i] gets the position in things of the thing counted i'th.
    /// </summary>
    internal static int Sum(IList<Thing> things, List<int> counting)
    {
        return Walk(things, counting);
    }

    /// <summary>
    /// The comfort level a spot gives: 1 when it has no roof; 2 + the count of what's around when it has one.
    /// </summary>
    internal static int Level(IEnumerable<Thing> near, bool sheltered)
    {
        if (!sheltered)
        {
            return UnshelteredComfort;
        }
        return ShelteredBase + Sum(near);
    }

    /// <summary>
    /// What adding one thing to this spot gives: what it raises the sum of what's around by; 0 when it raises nothing.
    /// </summary>
    internal static int Gain(IList<Thing> near, Thing candidate)
    {
        List<Thing> with = new List<Thing>(near.Count + 1);
        with.AddRange(near);
        with.Add(candidate);
        int gain = Sum(with) - Sum(near);
        // A gain that isn't positive comes back as 0; NoGroup happens to be 0 here. A candidate
        // can only raise the sum or leave it as it was: it either counts on top of what was there,
        // or it displaces a lower thing of its group.
        return gain > 0 ? gain : NoGroup;
    }

    /// <summary>The comfort of the things of one group in this set.</summary>
    internal static int SumOfGroup(IEnumerable<Thing> things, int group)
    {
        List<Thing> groupped = new List<Thing>();
        foreach (Thing thing in things)
        {
            if (thing.Group == group)
            {
                groupped.Add(thing);
            }
        }
        return Sum(groupped);
    }

    /// <summary>
    /// The position of the thing in near that a piece with this group and this name goes over the top of (its own
    /// group, else the same thing with no group), or -1 when nothing here conflicts.
    /// </summary>
    internal static int InTheWay(IList<Thing> near, Thing candidate)
    {
        List<int> counting = new List<int>();
        // counting lists only the things that actually count, so the conflict returned is the
        // counted one and never a duplicate that was skipped.
        Sum(near, counting);
        foreach (int position in counting)
        {
            Thing counted = near[position];
            // A grouped candidate clashes with the counted thing of its group; an ungrouped one
            // clashes only with an ungrouped thing of the same name.
            bool sameSpot = candidate.Group != NoGroup ? counted.Group == candidate.Group : counted.Group == NoGroup && counted.Name == candidate.Name;
            if (sameSpot)
            {
                return position;
            }
        }
        return -1;
    }

    /// <summary>
    /// The shared count: sort by the game's order, step over a thing that shares its group (when it has one) or its name with the one before it.
    /// </summary>
    private static int Walk(IEnumerable<Thing> things, List<int>? counting)
    {
        List<KeyValuePair<Thing, int>> ordered = new List<KeyValuePair<Thing, int>>();
        int position = 0;
        foreach (Thing thing in things)
        {
            ordered.Add(new KeyValuePair<Thing, int>(thing, position++));
        }
        // Each thing keeps its original position alongside it, so counting can report indices into
        // the list as the caller gave it.
        ordered.Sort((a, b) => GameOrder(a.Key, b.Key));
        int sum = 0;
        for (int i = 0; i < ordered.Count; i++)
        {
            Thing thing = ordered[i].Key;
            if (i > 0)
            {
                Thing before = ordered[i - 1].Key;
                // Two things clash when they share a nonzero group or have the same name, even
                // across groups. For example, with chairs of 3 and 2 in one group, only 3 counts.
                bool sameSpot = (thing.Group != NoGroup && thing.Group == before.Group) || thing.Name == before.Name;
                if (sameSpot)
                {
                    continue;
                }
            }
            sum += thing.Comfort;
            counting?.Add(ordered[i].Value);
        }
        return sum;
    }
}
