using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;

namespace StoreStash;

/// <summary>One stack as a sort sees it: where it is, how it sorts, and where the plan puts it.</summary>
internal sealed class SortEntry
{
    internal object Item;
    internal int X, Y;
    internal int Stack, MaxStack;
    /// <summary>What two stacks must share to be joined; null: never joined.</summary>
    internal string MergeKey;
    /// <summary>Stays in its cell.</summary>
    internal bool Pinned;
    /// <summary>Pinned, but topped up where it lies from its kind's other stacks.</summary>
    internal bool MergeInPlace;
    internal SortKey Key;
    /// <summary>Its place in reading order before the sort, top row first.</summary>
    internal int Index;

    // What the plan makes of it.
    internal int NewStack, NewX, NewY;
    internal bool Removed;
}

/// <summary>What a sort came to: whether anything changes, and why it was refused, if it was.</summary>
internal sealed class SortOutcome
{
    internal bool AnyChange;
    internal string Refused;
}

/// <summary>
/// Plans a sort of rows <c>top</c> to <c>bottom - 1</c>: part-stacks merged (pinned ones topped up where they lie),
/// the rest in order, into the cells the pinned stacks leave, from the top left (or ending at the bottom right).
/// Nothing outside the entries is changed.
/// </summary>
internal static class SortPlan
{
    // Every entry as it stands: nothing moved, merged or removed.
    private static void Reset(List<SortEntry> entries)
    {
        foreach (SortEntry entry in entries)
        {
            entry.NewStack = entry.Stack;
            entry.NewX = entry.X;
            entry.NewY = entry.Y;
            entry.Removed = false;
        }
    }

    internal static SortOutcome Plan(List<SortEntry> entries, int width, int top, int bottom, bool merge, bool fromBottom,
        Comparison<SortKey> order)
    {
        var outcome = new SortOutcome();
        Reset(entries);

        var pinned = entries.Where(entry => entry.Pinned).ToList();
        var cells = new HashSet<int>();
        foreach (SortEntry entry in pinned)
        {
            if (!cells.Add(entry.Y * width + entry.X))
            {
                outcome.Refused = "two stacks in one cell at " + entry.X + "," + entry.Y;
                return outcome;
            }
        }

        var moving = entries.Where(entry => !entry.Pinned).OrderBy(entry => entry.Index).ToList();
        if (merge) Merge(pinned, moving);

        var free = new List<(int X, int Y)>();
        for (int y = top; y < bottom; y++)
            for (int x = 0; x < width; x++)
                if (!cells.Contains(y * width + x)) free.Add((x, y));

        var placed = moving.Where(entry => !entry.Removed).ToList();
        if (placed.Count > free.Count)
        {
            outcome.Refused = placed.Count + " stacks for " + free.Count + " free cells";
            Reset(entries);
            return outcome;
        }

        placed.Sort((a, b) =>
        {
            int by = order != null ? order(a.Key, b.Key) : 0;
            // More in a stack first, then as they were, so the order is always the same.
            if (by == 0) by = b.NewStack.CompareTo(a.NewStack);
            return by != 0 ? by : a.Index.CompareTo(b.Index);
        });
        int first = fromBottom ? free.Count - placed.Count : 0;
        for (int i = 0; i < placed.Count; i++)
        {
            placed[i].NewX = free[first + i].X;
            placed[i].NewY = free[first + i].Y;
        }

        outcome.AnyChange = entries.Any(entry => entry.Removed || entry.NewStack != entry.Stack || entry.NewX != entry.X || entry.NewY != entry.Y);
        return outcome;
    }

    /// <summary>Joins part-stacks of one kind: pinned ones that merge in place are topped up first, then the moving
    /// ones fill as few stacks as they need, the first in reading order kept and the emptied ones removed.</summary>
    private static void Merge(List<SortEntry> pinned, List<SortEntry> moving)
    {
        foreach (var kind in moving.Where(entry => entry.MergeKey != null).GroupBy(entry => entry.MergeKey))
        {
            var stacks = kind.ToList();
            int total = stacks.Sum(entry => entry.Stack);
            int most = Math.Max(1, stacks[0].MaxStack);
            foreach (SortEntry keep in pinned.Where(entry => entry.MergeInPlace && entry.MergeKey == kind.Key).OrderBy(entry => entry.Index))
            {
                int room = Math.Max(0, Math.Max(1, keep.MaxStack) - keep.NewStack);
                int onto = Math.Min(room, total);
                keep.NewStack += onto;
                total -= onto;
            }
            foreach (SortEntry entry in stacks)
            {
                int into = Math.Min(most, total);
                total -= into;
                entry.NewStack = into;
                entry.Removed = into <= 0;
            }
        }
    }
}

/// <summary>The orders a sort can follow, and where an item stands in the pack's order.</summary>
internal static class SortOrder
{
    /// <summary>How two stacks compare under the order chosen.</summary>
    internal static Comparison<SortKey> For(SortOrderChoice choice)
    {
        switch (choice)
        {
            case SortOrderChoice.ByType:
                return (a, b) => Then(a.Type.CompareTo(b.Type), a, b);
            case SortOrderChoice.ByName:
                return (a, b) => Then(0, a, b);
            case SortOrderChoice.ByWeight:
                return (a, b) => Then(b.UnitWeight.CompareTo(a.UnitWeight), a, b);
            case SortOrderChoice.ByValue:
                return (a, b) => Then(b.Value.CompareTo(a.Value), a, b);
            default:
                return (a, b) =>
                {
                    int by = a.Family.CompareTo(b.Family);
                    if (by == 0) by = a.Member.CompareTo(b.Member);
                    if (by == 0) by = a.Biome.CompareTo(b.Biome);
                    if (by == 0) by = a.Sub.CompareTo(b.Sub);
                    if (by == 0) by = a.Explicit.CompareTo(b.Explicit);
                    return Then(by, a, b);
                };
        }
    }

    /// <summary>After the order's own rule: by name, the better quality and newer world level first, the less worn first.</summary>
    private static int Then(int by, SortKey a, SortKey b)
    {
        if (by == 0) by = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        if (by == 0) by = string.CompareOrdinal(a.Token, b.Token);
        if (by == 0) by = b.Quality.CompareTo(a.Quality);
        if (by == 0) by = b.WorldLevel.CompareTo(a.WorldLevel);
        if (by == 0) by = b.Durability.CompareTo(a.Durability);
        return by;
    }

    /// <summary>The families in the order typed, each family left out after those, in the catalogue's order.</summary>
    internal static Orders OrdersFrom(string families)
    {
        var named = Orders.Apply(families, Taxonomy.Families, null).Item1;
        foreach (string family in Taxonomy.Families)
            if (!named.Contains(family)) named.Add(family);
        return new Orders(named);
    }

    /// <summary>Writes where the item stands in the pack's order into its key: its family, member, biome and the game's own order.</summary>
    internal static void PlacePacks(SortKey key, ItemHome home, string biome, Orders orders)
    {
        home ??= ItemHome.Unknown;
        key.Family = orders.RankOf(home.Family);
        string[] members = Taxonomy.Members.TryGetValue(home.Family, out string[] known) ? known : new string[0];
        int member = Array.IndexOf(members, home.Section);
        key.Member = member >= 0 ? member : members.Length;
        key.Biome = Taxonomy.BiomeRank(biome);
        key.Sub = string.IsNullOrEmpty(home.Sub) ? 0 : 1;
        key.Explicit = home.ExplicitOrder;
    }
}
