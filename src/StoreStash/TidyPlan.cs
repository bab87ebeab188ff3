/*
 * Plans a tidy of a set of chests on copies and returns the orders that would carry it out. Plan
 * runs a Planner, which collects the movable kinds, ranks the chests that take each kind and, when
 * MakeRoom is on, promises each kind cells in one or more homes. It then repeats Pass and Swap
 * until nothing moves, the step limit is hit or the stack budget runs out. Every move goes through
 * Do, which sizes it with Preview, performs it with Apply on the working copies, records an Order
 * and updates the per-kind grids. A plan that left kinds more spread than at the start is either
 * kept or rolled back, and is then consolidated and counted.
 */
using System;
using System.Collections.Generic;

namespace StoreStash;

// Plans a tidy: decides which chests each kind of item goes to and writes the orders; the mod runs them.
//
// Two passes. The first may split a kind over several chests; when that split is kept, a second pass that gives each kind one whole home is tried, and the pass holding fewer kind-chest pairs wins.
internal static class TidyPlan
{
    // Plans a tidy of the given chests. Nothing outside the copies is changed.
    internal static Outcome Plan(IList<Chest> chests, Rules rules)
    {
        // A null rules object becomes the defaults: MakeRoom and Merge on, no cells left free, and
        // a budget of 500 stacks.
        rules ??= new Rules();

        // The true argument lets this planner keep a result that spreads kinds over more chests
        // than at the start, as long as SplitPays accepts it.
        var split = new Planner(chests, rules, true);
        split.Run();
        // In free-first mode with a positive LeaveFree, the split plan is returned without trying
        // the whole-home pass.
        if (split.KeptSplit && !(rules.FreeFirst && rules.LeaveFree > 0))
        {
            // Each Planner copies the given chests in its constructor, so this pass starts from
            // the same state as the first one.
            var whole = new Planner(chests, rules, false);
            whole.Run();
            // On a tie in kind-chest pairs, the whole-home plan is returned.
            return whole.Pairs <= split.Pairs ? whole.Outcome : split.Outcome;
        }

        return split.Outcome;
    }

    /// <summary>
    /// A grid of Width by Height cells holding stacks. Takes tells whether a kind name may be
    /// stored here; a null Takes makes FindKinds treat the chest as taking nothing.
    /// </summary>
    internal sealed class Chest
    {
        internal int Width;
        internal int Height;
        internal readonly List<Stack> Stacks = [];
        internal Func<string, bool> Takes;

        /// <summary>
        /// A negative product clamps to zero, so a chest with bad dimensions offers no room.
        /// </summary>
        internal int Cells => Math.Max(0, Width * Height);
        /// <summary>
        /// Counts stacks, not positions, on the basis that each stack fills one cell. For example,
        /// a 4 by 3 chest holding 5 stacks has 7 empty cells.
        /// </summary>
        internal int EmptyCells => Math.Max(0, (Width * Height) - Stacks.Count);

        /// <summary>
        /// Stacks are cloned one by one, so moves on the copy leave the caller's stack objects
        /// untouched. The Takes delegate is shared between the two.
        /// </summary>
        internal Chest Copy()
        {
            var copy = new Chest { Width = Width, Height = Height, Takes = Takes };
            foreach (var stack in Stacks)
                copy.Stacks.Add(stack.Copy());
            return copy;
        }
    }

    /// <summary>
    /// One cell's contents. Alike ignores MaxStack, X, Y and the flags.
    /// </summary>
    internal sealed class Stack
    {
        internal string Name;
        internal int Quality = 1;
        internal int WorldLevel;
        internal int MaxStack = 1;
        internal int Amount;
        internal int X;
        internal int Y;
        /// <summary>
        /// Chooses whether a new piece split off this stack is placed scanning from the top row or
        /// from the bottom row.
        /// </summary>
        internal bool TopFirst;
        /// <summary>
        /// Pinned stacks are never taken. They count in fixedCells but not in the cells grid.
        /// </summary>
        internal bool Pinned;

        internal Stack Copy() => (Stack)MemberwiseClone();

        internal bool Alike(Stack other) =>
            Name == other.Name && Quality == other.Quality && WorldLevel == other.WorldLevel;
    }

    /// <summary>
    /// Keeper picks the order in Prefer. MakeRoom switches between home-based gathering and Drift.
    /// Merge allows moves that only top up partial stacks. LeaveFree and FreeFirst reserve empty
    /// cells. Strays lets kinds that no chest takes be moved into any chest.
    /// </summary>
    internal sealed class Rules
    {
        internal Keeper Keeper;
        internal bool MakeRoom = true;
        internal bool Merge = true;
        internal int LeaveFree;
        internal bool FreeFirst;
        internal bool Strays;

        // Most stacks one tidy may move.
        internal int MostStacks = 500;
    }

    /// <summary>
    /// From and To are indexes into the chest list as given. Amount is the amount requested, which
    /// RollBack replays through Apply on the same state.
    /// </summary>
    internal sealed class Order
    {
        internal int From;
        internal int To;
        internal string Name;
        internal int Amount;
        internal bool TopUpOnly;
    }

    // The result of a plan: the orders, what they move, and how the chests end up.
    internal sealed class Outcome
    {
        /// <summary>
        /// Stacks and Items add up the Moved results, not the requested amounts.
        /// </summary>
        internal int Stacks;
        internal int Items;
        internal readonly List<Order> Orders = [];
        /// <summary>
        /// Indexes of every chest that was a source or target of a recorded order.
        /// </summary>
        internal readonly SortedSet<int> Touched = [];
        /// <summary>
        /// For each target chest, the items moved in per name.
        /// </summary>
        internal readonly SortedDictionary<int, SortedDictionary<string, int>> Into = [];
        /// <summary>
        /// Set once the MostStacks budget is used up; the planner stops moving after that.
        /// </summary>
        internal bool OutOfMoves;
        internal bool RolledBack;

        // Kinds still held in more chests than they are allowed.
        internal int StillSpread;

        // Kinds with a stack in a chest that is not one of their homes, or that does not take them.
        internal int OutOfPlace;

        // Kinds that are not spread but sit in a chest that does not take them.
        internal int Misplaced;
        /// <summary>
        /// Refers to the planner's working copies, and is replaced when RollBack rebuilds them.
        /// </summary>
        internal List<Chest> After;
    }

    // One move, for the map.
    internal struct Moved
    {
        /// <summary>
        /// Items moved, source stacks touched, and source stacks emptied.
        /// </summary>
        internal int Items;
        internal int Stacks;
        internal int Emptied;// Stacks the move left empty.
    }

    // The first free cell, row by row from the top or from the bottom.
    internal static bool FindEmptyCell(Chest chest, bool topFirst, out int x, out int y)
    {
        // Positions are keyed as y times 4096 plus x, which keeps the keys distinct while X stays
        // below 4096.
        var taken = new HashSet<int>();
        foreach (var stack in chest.Stacks)
            taken.Add((stack.Y * 4096) + stack.X);

        for (var step = 0; step < chest.Height; step++)
        {
            // For example, a 3 by 2 chest with stacks at (0,0) and (1,0) gives (2,0) when scanning
            // from the top and (0,1) when scanning from the bottom.
            y = topFirst ? step : chest.Height - 1 - step;
            for (x = 0; x < chest.Width; x++)
                if (!taken.Contains((y * 4096) + x))
                    return true;
        }

        // A full grid reports -1 for both coordinates and returns false.
        x = y = -1;
        return false;
    }

    // Works out what Apply would move without changing the chests; cut hears the running item count and new cells after each stack.
    internal static Moved Preview(Chest from, Chest to, string name, int amount, bool topUpOnly, out int newCells, Action<int, int> cut = null)
    {
        // The guard matches Apply's, so invalid calls preview as zero moved.
        var moved = default(Moved);
        newCells = 0;

        if (from == null || to == null || from == to || string.IsNullOrEmpty(name) || amount <= 0)
            return moved;

        // The room left in the target's partial stacks of this name, keyed by quality and world
        // level, which are the same fields Alike compares. Unstackable items never get room here.
        var part = new Dictionary<(int, int), int>();
        foreach (var stack in to.Stacks)
            if (stack.Name == name && stack.MaxStack > 1 && stack.Amount < stack.MaxStack)
            {
                var level = (stack.Quality, stack.WorldLevel);
                part.TryGetValue(level, out var free);
                part[level] = free + (stack.MaxStack - stack.Amount);
            }

        // A working count of empty cells and a working room map stand in for the target, so the
        // chests themselves are never changed.
        var cells = to.EmptyCells;
        var left = amount;
        foreach (var stack in InTakeOrder(from, name))
        {
            if (left <= 0) break;
            var level = (stack.Quality, stack.WorldLevel);
            // For example, with MaxStack 20, a partial of 15 in the target (room 5) and a source
            // stack of 12: full is 5, take is 12, 5 goes into the partial and 7 opens a new cell,
            // which leaves 13 units of room for that level.
            var full = stack.MaxStack > 1 && part.TryGetValue(level, out var inside) ? inside : 0;
            // Only topUpOnly shuts off new cells. Each empty cell adds a whole MaxStack of room.
            var room = full + (topUpOnly ? 0 : cells * Math.Max(1, stack.MaxStack));
            var take = Math.Min(Math.Min(left, stack.Amount), room);
            // A stack that does not fit is skipped rather than ending the loop, because a later
            // stack of another level may still have partial room.
            if (take <= 0) continue;
            var inFull = Math.Min(take, full);
            var inNew = take - inFull;
            if (stack.MaxStack > 1)
                part[level] = full - inFull;
            if (inNew > 0)
            {
                cells--;
                newCells++;
                if (stack.MaxStack > 1)
                    part[level] += Math.Max(0, stack.MaxStack - inNew);// The new cell keeps whatever room the new units left in it.
            }

            left -= take;
            moved.Items += take;
            moved.Stacks++;
            // A stack counts as emptied when the whole of it is taken, which matches Apply
            // counting a source stack that reaches zero.
            moved.Emptied += take >= stack.Amount ? 1 : 0;
            // The callback sees running totals, so callers can keep the largest prefix that fits a
            // cell or stack budget.
            cut?.Invoke(moved.Items, newCells);
        }

        return moved;
    }

    // Moves up to amount of the named items, taking stacks in take order; like stacks are topped up first, then new ones are started unless topUpOnly.
    internal static Moved Apply(Chest from, Chest to, string name, int amount, bool topUpOnly)
    {
        var moved = default(Moved);
        if (from == null || to == null || from == to || string.IsNullOrEmpty(name) || amount <= 0)
            return moved;

        // InTakeOrder returns a separate list, so Transfer can remove emptied stacks from
        // from.Stacks while this loop runs.
        var takeable = InTakeOrder(from, name);
        var left = amount;
        foreach (var stack in takeable)
        {
            if (left <= 0) break;
            // Transfer may take less than asked, or nothing when there is no room or no free
            // position. A stack that fails is skipped.
            var take = Transfer(from, to, stack, Math.Min(left, stack.Amount), topUpOnly);
            if (take <= 0) continue;
            left -= take;
            moved.Items += take;
            moved.Stacks++;
            // Transfer has already removed a source stack that reached zero; this only counts it.
            moved.Emptied += stack.Amount <= 0 ? 1 : 0;
        }

        return moved;
    }

    // Stacks are taken by quality, then amount, then world level, then row and column.
    internal static int TakeOrder(Stack a, Stack b)
    {
        if (a.Quality != b.Quality)
            return a.Quality.CompareTo(b.Quality);
        if (a.Amount != b.Amount)
            return a.Amount.CompareTo(b.Amount);
        if (a.WorldLevel != b.WorldLevel)
            return a.WorldLevel.CompareTo(b.WorldLevel);
        return a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y);
    }

    private static List<Stack> InTakeOrder(Chest chest, string name)
    {
        var takeable = new List<Stack>();
        foreach (var stack in chest.Stacks)
            if (stack.Name == name && !stack.Pinned)
                takeable.Add(stack);
        takeable.Sort(TakeOrder);
        return takeable;
    }

    private static int Transfer(Chest from, Chest to, Stack stack, int want, bool topUpOnly)
    {
        // Take is capped by what is wanted, by the stack, and by the room in alike partials plus,
        // unless topUpOnly, the empty cells times MaxStack.
        var take = Math.Min(want, stack.Amount);
        var cells = to.EmptyCells * Math.Max(1, stack.MaxStack);
        var room = FreeStackSpace(to, stack) + (topUpOnly ? 0 : cells);
        take = Math.Min(take, room);
        if (take <= 0)
            return 0;
        var left = take;
        if (stack.MaxStack > 1)
        {
            // Partials are topped up in list order before any new cell is used.
            foreach (var partial in to.Stacks)
            {
                if (left <= 0) break;
                if (partial.Alike(stack) && partial.Amount < partial.MaxStack)
                {
                    var add = Math.Min(left, partial.MaxStack - partial.Amount);
                    partial.Amount += add;
                    left -= add;
                }
            }
        }

        if (left > 0)
        {
            // The remainder becomes a new unpinned piece that copies the source's quality, level
            // and MaxStack.
            var piece = stack.Copy();
            piece.Amount = left;
            piece.Pinned = false;
            if (!FindEmptyCell(to, stack.TopFirst, out piece.X, out piece.Y))
            {
                // When no free position is found, the top-up just made is taken back and nothing
                // is reported as moved.
                UndoTopUp(to, stack, take - left);
                return 0;
            }

            to.Stacks.Add(piece);
        }

        // The source is reduced only after the target has accepted the whole take. A stack left at
        // zero is removed.
        stack.Amount -= take;
        if (stack.Amount <= 0)
            from.Stacks.Remove(stack);
        return take;
    }

    // Takes back what was topped up into like stacks, starting from the last one.
    private static void UndoTopUp(Chest to, Stack like, int amount)
    {
        // Walks the target's stacks from the end and takes from each alike stack until the amount
        // is used.
        for (var i = to.Stacks.Count - 1; i >= 0 && amount > 0; i--)
        {
            var stack = to.Stacks[i];
            if (!stack.Alike(like))
                continue;
            var take = Math.Min(amount, stack.Amount);
            stack.Amount -= take;
            amount -= take;
        }
    }

    // Room left in the chest's partial stacks alike to the given one.
    internal static int FreeStackSpace(Chest chest, Stack like)
    {
        // Unstackable items never share a cell, so they have no partial room.
        if (like.MaxStack <= 1)
            return 0;

        var free = 0;
        foreach (var stack in chest.Stacks)
            if (stack.Alike(like) && stack.Amount < stack.MaxStack)
                free += stack.MaxStack - stack.Amount;
        return free;
    }

    // One item name the planner moves.
    internal sealed class Kind
    {
        internal string Name;
        internal int Index;      // The kind's index in the grids.
        internal int Need;       // Cells the kind fills when its stacks are whole.
        internal readonly List<int> Rank = [];// Chests it may go to, best first.
        internal readonly HashSet<int> Takers = [];// Chests it may go to.
        internal readonly List<int> Homes = [];// Chests given to it, in order.
        internal readonly Dictionary<int, int> HomeCells = [];// Cells given to it in each home.
    }

    // Runs the moves on copies of the chests and records them as orders.
    private sealed class Planner
    {
        /// <summary>
        /// cells[k, c] is the number of unpinned stacks of kind k in chest c. units[k, c] is their
        /// amount, pinned stacks included. fixedCells counts the cells that no move can free.
        /// </summary>
        private readonly Rules rules;
        private readonly int[] fixedCells;
        private int[,] cells;
        private int[,] units;
        /// <summary>
        /// before is the number of chests each kind held at the start, and holding is the current
        /// number. worse is how many kinds now sit in more chests than before.
        /// </summary>
        private int[] before;
        private int[] holding;
        private int worse;
        /// <summary>
        /// The number of orders made while worse was zero, which is where RollBack rewinds to.
        /// </summary>
        private int lastGood;
        private readonly int limit;
        private int steps;
        private readonly bool splits;
        internal bool KeptSplit;

        /// <summary>
        /// start keeps untouched copies for RollBack to replay from; chests are the working copies
        /// that Apply changes.
        /// </summary>
        private readonly List<Chest> start = [];
        private List<Chest> chests = [];
        private readonly List<Kind> kinds = [];
        private readonly Dictionary<string, Kind> byName = new(StringComparer.Ordinal);
        private readonly HashSet<string> stay = new(StringComparer.Ordinal);// What keeps where it is.

        internal readonly Outcome Outcome = new();

        /// <summary>
        /// The total of kind-chest pairs, which Plan compares across the two passes.
        /// </summary>
        internal int Pairs
        {
            get
            {
                var pairs = 0;
                foreach (var kind in kinds)
                    pairs += holding[kind.Index];
                return pairs;
            }
        }

        internal Planner(IList<Chest> given, Rules rules)
            : this(given, rules, true)
        {
        }

        internal Planner(IList<Chest> given, Rules rules, bool splits)
        {
            this.rules = rules;
            this.splits = splits;
            foreach (var chest in given)
            {
                // A null chest becomes an empty, zero-size chest with no Takes, so it never
                // receives anything.
                var copy = chest != null ? chest.Copy() : new Chest();
                start.Add(copy);
                chests.Add(copy.Copy());
            }

            fixedCells = new int[chests.Count];
            var stacks = 0;
            foreach (var chest in chests)
                stacks += chest.Stacks.Count;
            // Caps the rounds of Pass and Swap. For example, 10 stacks allow 144 rounds.
            limit = (8 * stacks) + 64;
            Outcome.After = chests;
        }

        /// <summary>
        /// The order matters: the grids from FindKinds feed GiveHomes, and the loop relies on both.
        /// </summary>
        internal void Run()
        {
            FindKinds();
            if (rules.MakeRoom)
                GiveHomes();

            while (steps++ < limit && !Outcome.OutOfMoves)
            {
                // Swap is tried only after a pass that moved nothing, and only in MakeRoom mode.
                // One successful swap gives Pass another round.
                if (!Pass() && (!rules.MakeRoom || !Swap()))
                    break;
            }

            // An out-of-moves run keeps its partial result without a rollback.
            if (worse > 0 && !Outcome.OutOfMoves)
            {
                if (splits && SplitPays())
                    KeptSplit = true;
                else
                    RollBack();
            }

            Consolidate();
            Count();
        }

        private void FindKinds()
        {
            // An ordinal sorted set gives each unpinned name one kind, in a fixed order.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var chest in chests)
                foreach (var stack in chest.Stacks)
                    if (!stack.Pinned && !string.IsNullOrEmpty(stack.Name))
                        names.Add(stack.Name);

            foreach (var name in names)
            {
                var kind = new Kind { Name = name };
                for (var chest = 0; chest < chests.Count; chest++)
                    if (chests[chest].Takes != null && chests[chest].Takes(name))
                        kind.Rank.Add(chest);

                // Without Strays, a name that no chest takes joins stay and gets no Kind, so its
                // stacks are never moved. With Strays, every chest becomes a candidate.
                if (kind.Rank.Count == 0)
                {
                    if (!rules.Strays)
                    {
                        stay.Add(name);
                        continue;
                    }

                    for (var chest = 0; chest < chests.Count; chest++)
                        kind.Rank.Add(chest);
                }

                kind.Takers.UnionWith(kind.Rank);
                kinds.Add(kind);
            }

            cells = new int[kinds.Count, chests.Count];
            units = new int[kinds.Count, chests.Count];
            for (var i = 0; i < kinds.Count; i++)
            {
                kinds[i].Index = i;
                byName[kinds[i].Name] = kinds[i];
            }

            // Stacks of stay names and pinned stacks fill fixedCells. Pinned stacks of a kind
            // still add to units, which affects ranking, but not to cells.
            for (var chest = 0; chest < chests.Count; chest++)
            {
                foreach (var stack in chests[chest].Stacks)
                {
                    if (stay.Contains(stack.Name) || stack.Pinned)
                        fixedCells[chest]++;
                    if (stack.Name != null && byName.TryGetValue(stack.Name, out var kind))
                    {
                        units[kind.Index, chest] += stack.Amount;
                        if (!stack.Pinned)
                            cells[kind.Index, chest]++;
                    }
                }
            }

            before = new int[kinds.Count];
            holding = new int[kinds.Count];
            foreach (var kind in kinds)
            {
                kind.Need = NeedOf(kind.Name);
                Rank(kind);
                for (var chest = 0; chest < chests.Count; chest++)
                    before[kind.Index] += cells[kind.Index, chest] > 0 ? 1 : 0;
                holding[kind.Index] = before[kind.Index];
            }

            // Indexes were assigned before this sort, so grid rows stay valid. Kinds that need the
            // most cells are planned first, and ties go by name.
            kinds.Sort((a, b) => a.Need != b.Need ? b.Need.CompareTo(a.Need) : string.CompareOrdinal(a.Name, b.Name));
        }

        private void Rank(Kind kind)
        {
            kind.Rank.Sort((a, b) => Prefer(kind, a, b));
        }

        /// <summary>
        /// Biggest prefers larger chests, then more units held, then the lower index. Nearest
        /// prefers the lower index only. Any other Keeper value prefers more units held, then
        /// larger chests, then the lower index.
        /// </summary>
        private int Prefer(Kind kind, int a, int b)
        {
            var unitsA = units[kind.Index, a];
            var unitsB = units[kind.Index, b];
            var sizeA = chests[a].Cells;
            var sizeB = chests[b].Cells;
            switch (rules.Keeper)
            {
                case Keeper.Biggest:
                    if (sizeA != sizeB)
                        return sizeB.CompareTo(sizeA);
                    if (unitsA != unitsB)
                        return unitsB.CompareTo(unitsA);
                    return a.CompareTo(b);
                case Keeper.Nearest:
                    return a.CompareTo(b);
                default:
                    if (unitsA != unitsB)
                        return unitsB.CompareTo(unitsA);
                    if (sizeA != sizeB)
                        return sizeB.CompareTo(sizeA);
                    return a.CompareTo(b);
            }
        }

        /// <summary>
        /// Each unstackable item needs its own cell, and stackables are pooled per quality and
        /// world level, rounding up. For example, 45 units with MaxStack 20 plus 2 unstackable
        /// items need 3 + 2 = 5 cells. The MaxStack used is the last one seen for that level.
        /// </summary>
        private int NeedOf(string name)
        {
            var amounts = new Dictionary<(int, int), int>();
            var sizes = new Dictionary<(int, int), int>();
            var singles = 0;
            foreach (var chest in chests)
            {
                foreach (var stack in chest.Stacks)
                {
                    if (stack.Name != name || stack.Pinned)
                        continue;
                    if (stack.MaxStack <= 1)
                    {
                        singles++;
                        continue;
                    }

                    var level = (stack.Quality, stack.WorldLevel);
                    amounts.TryGetValue(level, out var amount);
                    amounts[level] = amount + stack.Amount;
                    sizes[level] = stack.MaxStack;
                }
            }

            var need = singles;
            foreach (var pair in amounts)
            {
                var size = Math.Max(1, sizes[pair.Key]);
                need += (pair.Value + size - 1) / size;
            }

            return need;
        }

        // Per kind and chest: the cells the chest needs to hold the whole kind.
        private int[,] CellsWhole()
        {
            var whole = new int[kinds.Count, chests.Count];
            foreach (var kind in kinds)
            {
                var counts = new Dictionary<(int, int), ItemCount>();
                var singlesIn = new int[chests.Count];
                var singles = 0;
                for (var chest = 0; chest < chests.Count; chest++)
                {
                    foreach (var stack in chests[chest].Stacks)
                    {
                        if (stack.Name != kind.Name)
                            continue;
                        if (stack.MaxStack <= 1)
                        {
                            if (!stack.Pinned)
                            {
                                singles++;
                                singlesIn[chest]++;
                            }

                            continue;
                        }

                        var level = (stack.Quality, stack.WorldLevel);
                        if (!counts.TryGetValue(level, out var count))
                            counts[level] = count = new ItemCount { Size = stack.MaxStack, In = new int[chests.Count], Room = new int[chests.Count] };
                        if (!stack.Pinned)
                        {
                            count.Total += stack.Amount;
                            count.In[chest] += stack.Amount;
                        }

                        // Room in pinned partial stacks is counted here, although their amounts
                        // are not.
                        if (stack.Amount < stack.MaxStack)
                            count.Room[chest] += stack.MaxStack - stack.Amount;
                    }
                }

                for (var chest = 0; chest < chests.Count; chest++)
                {
                    // Unstackable items held elsewhere each need one more cell.
                    var extra = singles - singlesIn[chest];
                    foreach (var count in counts.Values)
                    {
                        var outside = count.Total - count.In[chest] - count.Room[chest];
                        var size = Math.Max(1, count.Size);
                        extra += outside > 0 ? (outside + size - 1) / size : 0;
                    }

                    whole[kind.Index, chest] = cells[kind.Index, chest] + extra;
                }
            }

            return whole;
        }

        private void GiveHomes()
        {
            // used adds up the cells already promised in each chest, so later kinds see less room.
            var used = new int[chests.Count];
            // Room is the chest's cells minus the LeaveFree reserve when keepFree is set, minus
            // fixed cells, minus earlier promises, never below zero.
            Func<int, bool, int> room = (chest, keepFree) =>
                Math.Max(0, chests[chest].Cells - (keepFree ? Math.Max(0, rules.LeaveFree) : 0) - fixedCells[chest] - used[chest]);
            var whole = CellsWhole();
            foreach (var kind in kinds)
            {
                // The attempts run in order: one whole home that keeps the reserve; then, in
                // free-first mode, a split that keeps the reserve if the ranked chests together
                // have enough room; then one whole home ignoring the reserve; and finally a split
                // ignoring it.
                if (Whole(kind, used, room, whole, true))
                    continue;

                if (rules.FreeFirst && rules.LeaveFree > 0)
                {
                    var free = 0;
                    foreach (var chest in kind.Rank)
                        free += room(chest, true);
                    if (free >= kind.Need)
                    {
                        Split(kind, used, room, true);
                        continue;
                    }
                }

                if (!Whole(kind, used, room, whole, false))
                    Split(kind, used, room, false);
            }
        }

        private bool Whole(Kind kind, int[] used, Func<int, bool, int> room, int[,] whole, bool keepFree)
        {
            // A kind that already lies in exactly one chest that takes it keeps that chest when
            // its current cells still fit there.
            var together = Together(kind);
            if (together >= 0 && room(together, keepFree) >= cells[kind.Index, together])
            {
                Give(kind, together, cells[kind.Index, together], used);
                return true;
            }

            // Otherwise the first ranked chest whose room covers CellsWhole gets the kind.
            foreach (var chest in kind.Rank)
            {
                var need = whole[kind.Index, chest];
                if (room(chest, keepFree) >= need)
                {
                    Give(kind, chest, need, used);
                    return true;
                }
            }

            return false;
        }

        // The one chest that holds the whole kind and takes it, or -1.
        private int Together(Kind kind)
        {
            // Returns -1 when the kind lies in no chest, in two or more, or only in a chest that
            // does not take it.
            var found = -1;
            for (var chest = 0; chest < chests.Count; chest++)
            {
                if (cells[kind.Index, chest] <= 0)
                    continue;
                if (found >= 0)
                    return -1;
                found = chest;
            }

            return found < 0 || !kind.Takers.Contains(found) ? -1 : found;
        }

        private void Split(Kind kind, int[] used, Func<int, bool, int> room, bool keepFree)
        {
            var order = new List<int>(kind.Rank);
            // Chests with the most room come first, then those already holding more cells, then
            // rank order.
            order.Sort((a, b) =>
            {
                var roomA = room(a, keepFree);
                var roomB = room(b, keepFree);
                if (roomA != roomB)
                    return roomB.CompareTo(roomA);
                var heldA = cells[kind.Index, a];
                var heldB = cells[kind.Index, b];
                if (heldA != heldB)
                    return heldB.CompareTo(heldA);
                return kind.Rank.IndexOf(a).CompareTo(kind.Rank.IndexOf(b));
            });

            var picked = new List<int>();
            var total = 0;
            foreach (var chest in order)
            {
                // Picking stops once the picked room covers Need or a chest has no room. The list
                // is sorted by room, so the chests after it have none either. The picked room may
                // fall short of Need.
                if (total >= kind.Need)
                    break;
                var free = room(chest, keepFree);
                if (free <= 0)
                    break;
                picked.Add(chest);
                total += free;
            }

            var share = new int[chests.Count];
            var left = kind.Need;
            // The first sweep shares out only room that keeps the reserve. When keepFree is off, a
            // second sweep may use reserved cells. For example, with Need 10 and rooms of 6 and 3
            // while keeping the reserve, the first sweep leaves 1, and the second gives it to the
            // first chest, whose room without the reserve is 8.
            foreach (var keep in keepFree ? new[] { true } : new[] { true, false })
            {
                foreach (var chest in picked)
                {
                    var add = Math.Min(left, room(chest, keep) - share[chest]);
                    if (add > 0)
                    {
                        share[chest] += add;
                        left -= add;
                    }
                }
            }

            foreach (var chest in picked)
                if (share[chest] > 0)
                    Give(kind, chest, share[chest], used);
        }

        private void Give(Kind kind, int chest, int given, int[] used)
        {
            // Homes keep the order in which they are given, which sets the order that Gather fills
            // them in.
            used[chest] += given;
            kind.HomeCells[chest] = given;
            kind.Homes.Add(chest);
        }

        private bool Pass()
        {
            var moved = false;
            foreach (var kind in kinds)
            {
                if (Outcome.OutOfMoves)
                    break;
                if (rules.MakeRoom)
                {
                    moved |= Gather(kind);
                }
                else
                {
                    // Without homes, ranks are recomputed each round because moves change units.
                    Rank(kind);
                    moved |= Drift(kind);
                }
            }

            return moved;
        }

        private bool Gather(Kind kind)
        {
            var moved = false;
            for (var at = 0; at < kind.Homes.Count; at++)
            {
                var home = kind.Homes[at];
                foreach (var source in Sources(kind, at))
                {
                    if (Outcome.OutOfMoves)
                        return moved;
                    var sourceAt = kind.Homes.IndexOf(source);
                    // How many promised cells this home still lacks.
                    var missing = Math.Max(0, kind.HomeCells[home] - cells[kind.Index, home]);
                    // An earlier home gives up only its cells above its budget. If that fails, and
                    // Merge is on, it may still top up this home's partials.
                    if (sourceAt >= 0 && sourceAt < at)
                    {
                        var extra = cells[kind.Index, source] - kind.HomeCells[source];
                        // The extra value is passed as the stack limit, so no more source stacks
                        // move than the home holds above budget.
                        var done = extra > 0 && missing > 0 && MoveInto(kind, source, home, Math.Min(missing, extra), false, false, extra);
                        moved |= done || (rules.Merge && MoveInto(kind, source, home, 0, true, false, int.MaxValue));
                    }
                    else
                    {
                        // Non-home sources may always top up. Later homes may top up only with
                        // Merge.
                        moved |= MoveInto(kind, source, home, missing, sourceAt < 0 || rules.Merge, false, int.MaxValue);
                    }
                }
            }

            return moved;
        }

        private List<int> Sources(Kind kind, int homeAt)
        {
            // Sources come in order: chests that are not homes, then later homes from the last one
            // back, then earlier homes that hold the kind, which are included only with Merge or
            // when they are over budget.
            var sources = new List<int>();
            for (var chest = 0; chest < chests.Count; chest++)
                if (!kind.HomeCells.ContainsKey(chest) && cells[kind.Index, chest] > 0)
                    sources.Add(chest);

            for (var i = kind.Homes.Count - 1; i > homeAt; i--)
            {
                var home = kind.Homes[i];
                if (cells[kind.Index, home] > 0)
                    sources.Add(home);
            }

            for (var i = 0; i < homeAt; i++)
            {
                var home = kind.Homes[i];
                if (cells[kind.Index, home] > 0 && (rules.Merge || cells[kind.Index, home] > kind.HomeCells[home]))
                    sources.Add(home);
            }

            return sources;
        }

        private bool Drift(Kind kind)
        {
            // A kind already gathered in one chest that takes it is left alone.
            if (Together(kind) >= 0)
                return false;

            var moved = false;
            for (var at = 0; at < kind.Rank.Count; at++)
            {
                var home = kind.Rank[at];
                var sources = new List<int>();
                // Chests that do not take the kind give it up first, then lower-ranked takers from
                // the lowest.
                for (var chest = 0; chest < chests.Count; chest++)
                    if (!kind.Takers.Contains(chest) && cells[kind.Index, chest] > 0)
                        sources.Add(chest);
                for (var later = kind.Rank.Count - 1; later > at; later--)
                    if (cells[kind.Index, kind.Rank[later]] > 0)
                        sources.Add(kind.Rank[later]);

                foreach (var source in sources)
                {
                    if (Outcome.OutOfMoves)
                        return moved;
                    // New cells are capped at the target's empty cells minus LeaveFree.
                    var room = Math.Max(0, chests[home].EmptyCells - Math.Max(0, rules.LeaveFree));
                    var stray = !kind.Takers.Contains(source);
                    // The true argument means a target that holds none of the kind gets it only
                    // when all of the source's units fit.
                    moved |= MoveInto(kind, source, home, room, stray || rules.Merge, true, int.MaxValue);
                }
            }

            return moved;
        }

        private bool MoveInto(Kind kind, int from, int to, int newCells, bool topUp, bool wholeIfNew = false, int mostStacks = int.MaxValue)
        {
            if (from == to || cells[kind.Index, from] == 0)
                return false;

            var source = chests[from];
            var target = chests[to];
            // True when the target has a partial stack of this name with room, at a level the
            // source also holds unpinned.
            var partRoom = HasPartRoom(source, target, kind.Name);
            if (!partRoom && (newCells <= 0 || target.EmptyCells <= 0))
                return false;

            if (newCells > 0)
            {
                var best = 0;
                var taken = 0;
                // Previews the whole source and keeps the largest running item count whose new
                // cells fit newCells and whose stack count fits mostStacks. For example, with
                // newCells 2 and three full stacks of 20 going into an empty target, the counts
                // are 20, 40 and 60 using 1, 2 and 3 cells, so best is 40.
                Preview(source, target, kind.Name, int.MaxValue, false, out _, (items, grew) =>
                {
                    if (grew <= newCells && ++taken <= mostStacks)
                        best = items;
                });
                if (wholeIfNew && cells[kind.Index, to] == 0 && best < Units(source, kind.Name))
                    best = 0;
                if (best > 0)
                    return Do(kind, from, to, best, false);
            }

            if (topUp && partRoom)
            {
                var all = Units(source, kind.Name);
                // A top-up-only move is made only if it would empty at least one source stack.
                if (Preview(source, target, kind.Name, all, true, out _).Emptied > 0)
                    return Do(kind, from, to, all, true);
            }

            return false;
        }

        private static bool HasPartRoom(Chest source, Chest target, string name)
        {
            foreach (var partial in target.Stacks)
            {
                if (partial.Name != name || partial.MaxStack <= 1 || partial.Amount >= partial.MaxStack)
                    continue;
                foreach (var stack in source.Stacks)
                    if (!stack.Pinned && stack.Alike(partial))
                        return true;
            }

            return false;
        }

        private static int Units(Chest chest, string name)
        {
            var total = 0;
            foreach (var stack in chest.Stacks)
                if (stack.Name == name && !stack.Pinned)
                    total += stack.Amount;
            return total;
        }

        private bool Do(Kind kind, int from, int to, int amount, bool topUpOnly)
        {
            // The stacks this tidy may still move.
            var stacksLeft = Math.Max(0, rules.MostStacks) - Outcome.Stacks;
            if (stacksLeft <= 0)
            {
                Outcome.OutOfMoves = true;
                return false;
            }

            // A move that would go over the budget is cut to the items from the first stacksLeft
            // stacks and marked as the last move.
            if (Preview(chests[from], chests[to], kind.Name, amount, topUpOnly, out _).Stacks > stacksLeft)
            {
                var most = 0;
                var taken = 0;
                Preview(chests[from], chests[to], kind.Name, amount, topUpOnly, out _, (items, grew) =>
                {
                    if (++taken <= stacksLeft)
                        most = items;
                });
                amount = most;
                Outcome.OutOfMoves = true;
                if (amount <= 0)
                    return false;
            }

            var moved = Apply(chests[from], chests[to], kind.Name, amount, topUpOnly);
            if (moved.Items <= 0)
                return false;

            // The trimmed amount is what is recorded, so a replay in RollBack moves the same
            // items.
            Record(from, to, kind.Name, amount, topUpOnly, moved);
            Recount(kind, from);
            Recount(kind, to);
            // lastGood advances only while no kind is more spread than at the start.
            if (worse == 0)
                lastGood = Outcome.Orders.Count;
            return true;
        }

        private void Record(int from, int to, string name, int amount, bool topUpOnly, Moved moved)
        {
            // The order keeps the requested amount, while the totals use what actually moved.
            Outcome.Orders.Add(new Order { From = from, To = to, Name = name, Amount = amount, TopUpOnly = topUpOnly });
            Outcome.Stacks += moved.Stacks;
            Outcome.Items += moved.Items;
            Outcome.Touched.Add(from);
            Outcome.Touched.Add(to);
            if (!Outcome.Into.TryGetValue(to, out var into))
                Outcome.Into[to] = into = new SortedDictionary<string, int>(StringComparer.Ordinal);
            into.TryGetValue(name, out var items);
            into[name] = items + moved.Items;
        }

        /// <summary>
        /// Rebuilds one chest's entries for the kind after a move. holding and worse change only
        /// when the chest starts or stops holding it. For example, with before 2, holding going
        /// from 2 to 3 raises worse by one.
        /// </summary>
        private void Recount(Kind kind, int chest)
        {
            var index = kind.Index;
            var had = cells[index, chest] > 0;
            cells[index, chest] = 0;
            units[index, chest] = 0;
            foreach (var stack in chests[chest].Stacks)
            {
                if (stack.Name != kind.Name)
                    continue;
                units[index, chest] += stack.Amount;
                if (!stack.Pinned)
                    cells[index, chest]++;
            }

            var has = cells[index, chest] > 0;
            if (had == has)
                return;

            var wasWorse = holding[index] > before[index];
            holding[index] += has ? 1 : -1;
            var isWorse = holding[index] > before[index];
            worse += (isWorse ? 1 : 0) - (wasWorse ? 1 : 0);
        }

        // Drops the orders after the last point where no kind was more spread than at the start, and replays the rest.
        private void RollBack()
        {
            Outcome.RolledBack = true;
            // The orders are replayed on fresh copies of start, in the same sequence, so the
            // chests end exactly as they were after the last kept order.
            Outcome.Orders.RemoveRange(lastGood, Outcome.Orders.Count - lastGood);
            var kept = new List<Order>(Outcome.Orders);
            Outcome.Orders.Clear();
            Outcome.Stacks = 0;
            Outcome.Items = 0;
            Outcome.Touched.Clear();
            Outcome.Into.Clear();
            chests = [];
            foreach (var chest in start)
                chests.Add(chest.Copy());
            foreach (var order in kept)
            {
                var moved = Apply(chests[order.From], chests[order.To], order.Name, order.Amount, order.TopUpOnly);
                Record(order.From, order.To, order.Name, order.Amount, order.TopUpOnly, moved);
            }

            Outcome.After = chests;
            // The grids are rebuilt from the replayed chests. before keeps its values from the
            // start.
            RecountAll();
        }

        private void RecountAll()
        {
            worse = 0;
            foreach (var kind in kinds)
            {
                var index = kind.Index;
                holding[index] = 0;
                for (var chest = 0; chest < chests.Count; chest++)
                {
                    cells[index, chest] = 0;
                    units[index, chest] = 0;
                    foreach (var stack in chests[chest].Stacks)
                    {
                        if (stack.Name != kind.Name)
                            continue;
                        units[index, chest] += stack.Amount;
                        cells[index, chest] += !stack.Pinned ? 1 : 0;
                    }

                    holding[index] += cells[index, chest] > 0 ? 1 : 0;
                }

                worse += holding[index] > before[index] ? 1 : 0;
            }
        }

        /// <summary>
        /// Rejects the plan when a kind is both more spread than at the start and in more chests
        /// than it has homes. Otherwise, a plan that did not cut the total pairs is kept only in
        /// free-first mode.
        /// </summary>
        private bool SplitPays()
        {
            var now = 0;
            var then = 0;
            foreach (var kind in kinds)
            {
                var index = kind.Index;
                now += holding[index];
                then += before[index];
                if (holding[index] > before[index] && holding[index] > kind.Homes.Count)
                    return false;
            }

            if (now >= then)
                return rules.FreeFirst && rules.LeaveFree > 0;
            return true;
        }

        private void Consolidate()
        {
            if (!rules.MakeRoom)
                return;

            // At most 64 rounds. Each round moves at most one source per kind, and the loop stops
            // after a round that moves nothing.
            for (var round = 0; round < 64 && !Outcome.OutOfMoves; round++)
            {
                var moved = false;
                foreach (var kind in kinds)
                {
                    if (Outcome.OutOfMoves)
                        break;
                    var index = kind.Index;
                    // A kind is allowed as many chests as it has homes, at least one. After a
                    // rollback it is allowed one.
                    if (holding[index] <= (Outcome.RolledBack ? 1 : Math.Max(1, kind.Homes.Count)))
                        continue;

                    Rank(kind);
                    var from = new List<int>();
                    for (var chest = 0; chest < chests.Count; chest++)
                        if (cells[index, chest] > 0)
                            from.Add(chest);
                    // Chests holding the fewest cells of the kind empty out first; ties go to the
                    // higher index.
                    from.Sort((a, b) => cells[index, a] != cells[index, b] ? cells[index, a].CompareTo(cells[index, b]) : b.CompareTo(a));

                    // Homes are tried as targets first, then the other ranked chests.
                    var into = new List<int>(kind.Homes);
                    foreach (var chest in kind.Rank)
                        if (!into.Contains(chest))
                            into.Add(chest);
                    moved |= Gathered(kind, from, into);
                }

                if (!moved)
                    break;
            }
        }

        private bool Gathered(Kind kind, List<int> from, List<int> into)
        {
            var index = kind.Index;
            foreach (var source in from)
            {
                var all = Units(chests[source], kind.Name);
                foreach (var target in into)
                {
                    // Only a chest that already holds the kind and takes it can receive.
                    if (target == source || cells[index, target] == 0 || !kind.Takers.Contains(target))
                        continue;
                    var free = FreeFor(kind, target);
                    if (free <= 0 && !HasPartRoom(chests[source], chests[target], kind.Name))
                        continue;
                    var moved = Preview(chests[source], chests[target], kind.Name, all, false, out var grown);
                    // A source moves only as a whole, and any new cells must fit the free count. A
                    // move that only tops up passes even when free is zero or negative.
                    if (moved.Items != all || (grown > 0 && grown > free))
                        continue;
                    if (moved.Stacks > Math.Max(0, rules.MostStacks) - Outcome.Stacks)
                    {
                        Outcome.OutOfMoves = true;
                        return false;
                    }

                    if (Do(kind, source, target, all, false))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Empty cells minus the reserve in free-first mode, minus cells promised to other kinds
        /// here that they do not yet fill. Promises are ignored after a rollback. For example, with
        /// 10 empty, a reserve of 2, and another kind promised 5 here but holding 3, the result is
        /// 6. It can go negative.
        /// </summary>
        private int FreeFor(Kind kind, int chest)
        {
            var promised = 0;
            foreach (var other in kinds)
                if (!Outcome.RolledBack && other != kind && other.HomeCells.TryGetValue(chest, out var given))
                    promised += Math.Max(0, given - cells[other.Index, chest]);
            var keep = rules.FreeFirst ? Math.Max(0, rules.LeaveFree) : 0;
            return chests[chest].EmptyCells - keep - promised;
        }

        // Makes room in a full home by moving out a stack that does not belong there.
        private bool Swap()
        {
            foreach (var kind in kinds)
            {
                foreach (var home in kind.Homes)
                {
                    // A swap is tried only for a home that is full but still waiting on stacks
                    // held elsewhere.
                    if (!Waits(kind, home) || chests[home].EmptyCells > 0)
                        continue;

                    var outcasts = new List<Stack>();
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    // One stack per foreign kind that has no home here is chosen: the first in
                    // take order, which Apply will also take first.
                    foreach (var stack in chests[home].Stacks)
                        if (!stack.Pinned && stack.Name != null && !stay.Contains(stack.Name) && byName.ContainsKey(stack.Name) && !IsHome(stack.Name, home) && seen.Add(stack.Name))
                            outcasts.Add(InTakeOrder(chests[home], stack.Name)[0]);
                    outcasts.Sort(TakeOrder);

                    foreach (var stack in outcasts)
                    {
                        var other = byName[stack.Name];
                        // The whole stack must fit in the spare, and the first successful move
                        // ends the swap so Pass can use the freed cell.
                        foreach (var spare in Spares(other, home))
                            if (Preview(chests[home], chests[spare], stack.Name, stack.Amount, false, out _).Items >= stack.Amount && Do(other, home, spare, stack.Amount, false))
                                return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when the home is under its budget and the kind still lies in a chest that is not a
        /// home or is a later home.
        /// </summary>
        private bool Waits(Kind kind, int home)
        {
            if (kind.HomeCells[home] - cells[kind.Index, home] <= 0)
                return false;

            var at = kind.Homes.IndexOf(home);
            for (var chest = 0; chest < chests.Count; chest++)
            {
                var later = kind.HomeCells.ContainsKey(chest) && kind.Homes.IndexOf(chest) > at;
                if ((!kind.HomeCells.ContainsKey(chest) || later) && chest != home && cells[kind.Index, chest] > 0)
                    return true;
            }

            return false;
        }

        private bool IsHome(string name, int chest)
        {
            // Names without a Kind count as being at home anywhere.
            return !byName.TryGetValue(name, out var kind) || kind.HomeCells.ContainsKey(chest);
        }

        private List<int> Spares(Kind outcast, int except)
        {
            var spares = new List<int>();
            var free = new Dictionary<int, int>();
            // Candidates are the outcast's ranked chests, other than the full home, that have an
            // empty cell. free is their empty cells minus the cells still promised to kinds there.
            foreach (var chest in outcast.Rank)
            {
                if (chest == except || chests[chest].EmptyCells <= 0)
                    continue;
                var promised = 0;
                foreach (var kind in kinds)
                    if (kind.HomeCells.TryGetValue(chest, out var given))
                        promised += Math.Max(0, given - cells[kind.Index, chest]);
                free[chest] = chests[chest].EmptyCells - promised;
                spares.Add(chest);
            }

            // Chests with unpromised room come first, then the outcast's own homes, then the most
            // empty cells, then the lower index.
            spares.Sort((a, b) =>
            {
                var freeA = free[a] > 0;
                var freeB = free[b] > 0;
                if (freeA != freeB)
                    return freeA ? -1 : 1;
                var homeA = outcast.HomeCells.ContainsKey(a);
                var homeB = outcast.HomeCells.ContainsKey(b);
                if (homeA != homeB)
                    return homeA ? -1 : 1;
                var emptyA = chests[a].EmptyCells;
                var emptyB = chests[b].EmptyCells;
                return emptyA == emptyB ? a.CompareTo(b) : emptyB.CompareTo(emptyA);
            });
            return spares;
        }

        /// <summary>
        /// Only planned kinds are counted; stay names add nothing.
        /// </summary>
        private void Count()
        {
            foreach (var kind in kinds)
            {
                var spread = 0;
                var outOfPlace = false;
                var misplaced = false;
                for (var chest = 0; chest < chests.Count; chest++)
                {
                    var holds = false;
                    foreach (var stack in chests[chest].Stacks)
                    {
                        if (stack.Name == kind.Name && !stack.Pinned)
                        {
                            holds = true;
                            break;
                        }
                    }

                    if (!holds)
                        continue;
                    spread++;
                    // With MakeRoom, any chest that is not a home counts as out of place;
                    // otherwise any chest that does not take the kind does.
                    outOfPlace |= rules.MakeRoom ? !kind.HomeCells.ContainsKey(chest) : !kind.Takers.Contains(chest);
                    misplaced |= !kind.Takers.Contains(chest);
                }

                var allowed = rules.MakeRoom ? Math.Max(1, kind.Homes.Count) : 1;
                if (spread > allowed)
                    Outcome.StillSpread++;
                if (outOfPlace)
                    Outcome.OutOfPlace++;
                // A spread kind counts in StillSpread only, not also in Misplaced.
                if (misplaced && spread <= allowed)
                    Outcome.Misplaced++;
            }
        }

        /// <summary>
        /// Per quality and world level: the MaxStack, the unpinned units in total and per chest,
        /// and the room in partial stacks per chest, pinned partials included.
        /// </summary>
        private sealed class ItemCount
        {
            internal int Size;
            internal int Total;
            internal int[] In;
            internal int[] Room;
        }
    }
}
