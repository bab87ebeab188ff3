using System;
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    /// <summary>The food picked for a slot, or why none was.</summary>
    internal sealed class FoodChoice
    {
        internal ItemDrop.ItemData Template;
        internal string Why;
        internal string Prefab = string.Empty;
    }

    /// <summary>One kind of food found on the player or in reach, and how many of it.</summary>
    internal sealed class FoodKind
    {
        internal string Name = string.Empty;
        internal string Prefab = string.Empty;
        internal ItemDrop.ItemData Template;
        internal int Carried;
        internal int InChests;
        /// <summary>Some slot names this food exactly, so it cannot be swapped for another food.</summary>
        internal bool Named;

        internal int Total
        {
            get { return Carried + InChests; }
        }
    }

    /// <summary>
    /// What eats for a slot, and how many need naming, decided as though every ask were made together.
    /// </summary>
    internal static class FoodPick
    {
        /// <summary>What an assignment returns when no slot arrangement is possible.</summary>
        internal const long Infeasible = long.MinValue / 4;

        /// <summary>The cost of a pairing a slot may not take.</summary>
        private const long Blocked = 1L << 40;

        internal static bool IsFood(ItemDrop.ItemData template)
        {
            var shared = template == null ? null : template.m_shared;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f;
        }

        /// <summary>What a rule measures. Restoration in the game is the three added together.</summary>
        internal static float Stat(ItemDrop.ItemData template, FoodStat stat)
        {
            var shared = template.m_shared;
            switch (stat)
            {
                case FoodStat.Health: return shared.m_food;
                case FoodStat.Stamina: return shared.m_foodStamina;
                case FoodStat.Eitr: return shared.m_foodEitr;
                default: return shared.m_food + shared.m_foodStamina + shared.m_foodEitr;
            }
        }

        /// <summary>Knows nothing about how much is there or at home, and so says nothing about whether a plan succeeds.</summary>
        internal static bool Meets(FoodRule rule, string prefab, ItemDrop.ItemData template)
        {
            if (rule == null || !IsFood(template)) return false;
            if (rule.Mode == FoodMode.FromList) return prefab != null && rule.Foods.Contains(prefab);
            return rule.Health.Holds(template.m_shared.m_food)
                && rule.Stamina.Holds(template.m_shared.m_foodStamina)
                && rule.Eitr.Holds(template.m_shared.m_foodEitr);
        }

        /// <summary>How much the player wants of a food: its stat, negated when the rule prefers the least.</summary>
        internal static double Worth(FoodRule rule, ItemDrop.ItemData template)
        {
            double stat = Stat(template, rule.Of);
            return rule.Prefer == FoodPrefer.Least ? -stat : stat;
        }

        /// <summary>How many a slot wants out: its whole stack, and a stack cannot hold more than one food allows.</summary>
        internal static int Target(LoadoutItem slot, ItemDrop.ItemData template)
        {
            // The inner Max keeps a zero or negative stack size from forcing the target to zero,
            // and the outer Max keeps a slot count of zero or less at one; a slot counting 50 of a
            // food that stacks to 20 wants 20.
            return Math.Max(1, Math.Min(slot.Count, Math.Max(1, template.m_shared.m_maxStackSize)));
        }

        /// <summary>
        /// How many of a kind a slot wants to find before it counts as stocked. A slot that eats first is
        /// content with the configured least amount; any other wants its whole target.
        /// </summary>
        internal static int Enough(LoadoutItem slot, ItemDrop.ItemData template, int statAtLeast)
        {
            var target = Target(slot, template);
            // A slot that eats first wants only the configured least, floored at one and capped by
            // the target: with a target of 20 and a least of 5, five are enough.
            return slot.Food != null && slot.Food.First == FoodFirst.Stat ? Math.Min(target, Math.Max(1, statAtLeast)) : target;
        }

        /// <summary>Why nothing in range can eat for a slot, because it names food that is not a food, or none at all.</summary>
        internal static string WhyNone(FoodRule rule, IEnumerable<FoodKind> kinds, Func<string, ItemDrop.ItemData> templateOf)
        {
            if (rule.Mode == FoodMode.FromList)
            {
                if (rule.Foods.Count == 0) return "no food is ticked for it";
                var found = false;
                // A null lookup, or a prefab the game has no template for, counts as not a food
                // here rather than throwing.
                foreach (var prefab in rule.Foods) found |= IsFood(templateOf == null ? null : templateOf(prefab));
                if (!found) return "none of its foods is in your game";
            }
            // This uses every kind in reach, exactly named ones included, so a slot beaten only by
            // foods that are taken or named is told they are already in the loadout.
            foreach (var kind in kinds)
                if (kind.Total > 0 && Meets(rule, kind.Prefab, kind.Template))
                    return "every food nearby that meets it is already in this loadout";
            return "no food nearby meets it";
        }

        /// <summary>
        /// Names a food for each food slot. Every slot is assigned together, in the order the loadout lists them,
        /// and foods a slot names exactly are left out of the choice. At most 16 slots are planned.
        /// </summary>
        internal static Dictionary<LoadoutItem, FoodChoice> Choose(PlanInput input)
        {
            var chosen = new Dictionary<LoadoutItem, FoodChoice>();
            var asks = new List<LoadoutItem>();
            foreach (var cell in input.Loadout.Items)
                if (cell.Food != null) asks.Add(cell);
            if (asks.Count == 0) return chosen;

            if (input.FoodsChosen != null)
            {
                // Another pass worked the foods out already. A slot with no entry there is one nothing meets.
                foreach (var ask in asks)
                {
                    FoodChoice choice;
                    // A null entry is treated the same as a missing one.
                    chosen[ask] = input.FoodsChosen.TryGetValue(ask, out choice) && choice != null
                        ? choice
                        : new FoodChoice { Why = "no food nearby meets it" };
                }
                return chosen;
            }

            var everywhere = Kinds(input);
            // Despite its name, this list holds the kinds no slot names exactly, the only ones the
            // planner may hand out.
            var named = everywhere.FindAll(delegate(FoodKind kind) { return !kind.Named; });
            var forPlanning = asks.Count > 16 ? asks.GetRange(0, 16) : asks;
            // Slots past the sixteenth are never planned, so their choices below stay empty and
            // they get the cap as their reason.
            var picked = Assign(forPlanning, named, input.Rules?.FoodStatAtLeast ?? 1);
            if (input.Rules != null && input.Rules.FoodInOrder) InOrder(forPlanning, picked, input.Rules.FoodStatAtLeast);
            for (var index = 0; index < asks.Count; index++)
            {
                var kind = index < picked.Length ? picked[index] : null;
                chosen[asks[index]] = kind == null
                    ? new FoodChoice { Why = index < 16 ? WhyNone(asks[index].Food, everywhere, input.Template) : "a loadout fills at most " + 16 + " food slots" }
                    : new FoodChoice { Prefab = kind.Prefab, Template = kind.Template };
            }
            return chosen;
        }

        /// <summary>What is on hand, and at home, that eats, one kind at a time.</summary>
        internal static List<FoodKind> Kinds(PlanInput input)
        {
            // Named in a loadout without the rule that would mean it: that food is not interchangeable.
            var named = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cell in input.Loadout.Items)
            {
                // Only cells without a food rule name an item outright; a cell with a rule never
                // adds to this set.
                var template = cell.Food == null ? input.Template(cell.Prefab) : null;
                if (template != null) named.Add(template.m_shared.m_name);
            }

            // The game is asked for each shared item's prefab once. Where two prefabs share a name the ordinally
            // first wins, and kinds are sorted by name so the order is fixed.
            var prefabs = new Dictionary<ItemDrop.ItemData.SharedData, string>();
            var byName = new Dictionary<string, FoodKind>(StringComparer.Ordinal);
            Action<ItemDrop.ItemData> see = delegate(ItemDrop.ItemData item)
            {
                if (item == null || item.m_stack <= 0 || !IsFood(item)) return;
                string prefab;
                // The prefab is looked up once per shared data, so a null answer is cached too and
                // that item is skipped each time it is seen.
                if (!prefabs.TryGetValue(item.m_shared, out prefab)) prefabs[item.m_shared] = prefab = input.PrefabOf(item);
                var template = prefab == null ? null : input.Template(prefab);
                // An item whose template is missing, not a food, or carries a different display
                // name is not counted as that kind.
                if (!IsFood(template) || template.m_shared.m_name != item.m_shared.m_name) return;
                var name = template.m_shared.m_name;
                FoodKind kind;
                // Of two prefabs with one display name the ordinally smaller keeps the kind,
                // whatever order the stacks are seen in.
                if (!byName.TryGetValue(name, out kind) || string.CompareOrdinal(prefab, kind.Prefab) < 0)
                    byName[name] = new FoodKind { Name = name, Prefab = prefab, Template = template, Named = named.Contains(name) };
            };
            foreach (var item in input.Inventory.GetAllItems()) see(item);
            foreach (var view in input.Chests)
                if (view != null && view.Contents != null)
                    foreach (var item in view.Contents.GetAllItems()) see(item);
            var kinds = new List<FoodKind>(byName.Values);
            kinds.Sort(delegate(FoodKind a, FoodKind b) { return string.CompareOrdinal(a.Name, b.Name); });

            // A blank cell stands for a plain request of each kind, so counts use the same kind
            // and quality test the delivery uses.
            var probe = new LoadoutItem();
            foreach (var kind in kinds)
            {
                var want = EquipPlanner.SlotWant(probe, kind.Prefab, kind.Template);
                foreach (var item in input.Inventory.GetAllItems())
                    if (item.m_stack > 0 && EquipPlanner.SameKind(input, item, want) && Matching.Answers(item, probe, input.Rules))
                        kind.Carried += item.m_stack;
                foreach (var view in input.Chests)
                    if (view != null && view.Contents != null && EquipPlanner.Allowed(input.Rules, view, kind.Template))
                    {
                        var inChest = EquipPlanner.CountKey(view.Contents, want, EquipPlanner.IsLent(view) ? 0 : input.Rules.WorldLevel);
                        // The per-key allowance only blocks keeping one back when its dictionary
                        // exists and gives this key a positive number.
                        var excess = input.Rules.LastOnes && !view.Shared
                            && (input.Rules.LastAllowed == null || (input.Rules.LastAllowed.TryGetValue(want.Key, out var last) && last > 0));
                        // One is left in each chest when the rules ask it, so a chest that holds
                        // exactly one adds nothing.
                        if (input.Rules.LeaveOne && !excess && inChest > 0) inChest--;
                        kind.InChests += inChest;
                    }
            }
            return kinds;
        }

        /// <summary>
        /// Hands each food slot one kind it meets, no kind to two slots. The most slots served wins first, then
        /// the most slots whose kind is stocked enough, then among equals the most wanted level per slot, and
        /// last the kinds the player already carries. Ties go to the name that sorts first.
        /// </summary>
        internal static FoodKind[] Assign(IList<LoadoutItem> slots, IList<FoodKind> kinds, int statAtLeast = 1)
        {
            var count = slots.Count;
            var grains = kinds.Count;
            var picked = new FoodKind[count];
            if (count == 0 || grains == 0) return picked;

            // Weights use base count plus one so one more slot served always outweighs any number
            // of stocked flags: with three slots, serving one scores 4 or 5, and 4 slots of 4 beat
            // 3 slots of 5.
            long served = count + 1;
            var weight = new long[count, grains];
            var taking = new long[count, grains];
            for (var index = 0; index < count; index++)
                for (var grain = 0; grain < grains; grain++)
                {
                    var kind = kinds[grain];
                    // A kind the rule rejects or that has none in stock is marked -1, which Best
                    // and Levels treat as forbidden.
                    if (!Meets(slots[index].Food, kind.Prefab, kind.Template) || kind.Total <= 0) { weight[index, grain] = taking[index, grain] = -1; continue; }
                    long stocked = kind.Total >= Enough(slots[index], kind.Template, statAtLeast) ? 1 : 0;
                    weight[index, grain] = served + stocked;
                    // Taking squares the base so that slots served, then stocked, then carried
                    // rank in that order: with base 4, a served and stocked carried kind costs
                    // 16+4+1.
                    taking[index, grain] = served * served + served * stocked + (kind.Carried > 0 ? 1 : 0);
                }
            var stack = new List<int>[count];
            var fixedPlace = new bool[grains];
            // This is the best total with every slot free to take any kind it meets; the passes
            // below only narrow slots to levels that keep it.
            var best = Best(weight, stack, 0, count, fixedPlace);
            for (var slot = 0; slot < count; slot++)
            {
                stack[slot] = new List<int>();
                // Levels come most wanted first, so the first that keeps the best total is the one
                // fixed for this slot and seen by every later slot.
                foreach (var level in Levels(slots[slot].Food, kinds, weight, slot))
                {
                    // The most wanted level that still allows a best assignment is the one kept.
                    stack[slot] = level;
                    if (Best(weight, stack, 0, count, fixedPlace) == best) break;
                    stack[slot] = new List<int>();
                }
            }
            for (var slot = 0; slot < count; slot++)
            {
                // A slot left with no level had nothing it may take, and stays empty.
                if (stack[slot].Count == 0) continue;
                var priced = Best(taking, stack, slot, count, fixedPlace);
                // Among the equals, the name comes first, so the same stock always gives the same plan.
                var order = new List<int>(stack[slot]);
                order.Sort(delegate(int a, int b) { return string.CompareOrdinal(kinds[a].Name, kinds[b].Name); });
                foreach (var grain in order)
                {
                    // A kind already fixed for an earlier slot cannot be given to a second slot.
                    if (fixedPlace[grain]) continue;
                    fixedPlace[grain] = true;
                    // A kind taken here must still leave the rest their best.
                    if (taking[slot, grain] + Best(taking, stack, slot + 1, count, fixedPlace) == priced) { picked[slot] = kinds[grain]; break; }
                    fixedPlace[grain] = false;
                }
            }
            return picked;
        }

        /// <summary>
        /// Within each stat, hands the picked foods out again, the lowest to the slot filled first, when no slot
        /// ends up worse off for it. Slots that name a single food keep theirs.
        /// </summary>
        internal static void InOrder(IList<LoadoutItem> slots, FoodKind[] picked, int statAtLeast = 1)
        {
            // Each trades by its stat, and they are kept apart, because comparing health with stamina says nothing.
            var lanes = new Dictionary<FoodStat, List<int>>();
            for (var index = 0; index < slots.Count && index < picked.Length; index++)
            {
                var rule = slots[index].Food;
                // A slot whose list holds one food has nothing to trade, so it keeps its pick and
                // stays out of every lane.
                if (rule == null || picked[index] == null || (rule.Mode == FoodMode.FromList && rule.Foods.Count == 1)) continue;
                List<int> lane;
                if (!lanes.TryGetValue(rule.Of, out lane)) lanes[rule.Of] = lane = new List<int>();
                lane.Add(index);
            }
            foreach (var lane in lanes)
            {
                var stat = lane.Key;
                var entries = lane.Value;
                if (entries.Count < 2) continue;

                var order = new List<int>(entries);
                // Slots go in delivery order, ties broken by their place in the loadout so the
                // order is fixed.
                order.Sort(delegate(int a, int b) { var compared = CompareCells(slots[a], slots[b]); return compared != 0 ? compared : a.CompareTo(b); });
                var costly = new List<FoodKind>();
                foreach (var index in entries) costly.Add(picked[index]);
                // Foods go lowest stat first, ties by name, so the slot filled first gets the
                // lowest.
                costly.Sort(delegate(FoodKind a, FoodKind b)
                {
                    var compared = Stat(a.Template, stat).CompareTo(Stat(b.Template, stat));
                    return compared != 0 ? compared : string.CompareOrdinal(a.Name, b.Name);
                });

                // The reorder is kept only if every slot still meets its rule, gets at least as many as before, and
                // is left no shorter of its fill.
                var better = true;
                for (var step = 0; step < order.Count && better; step++)
                {
                    var slot = slots[order[step]];
                    var current = picked[order[step]];
                    better = Meets(slot.Food, costly[step].Prefab, costly[step].Template)
                        && Got(slot, costly[step]) >= Got(slot, current)
                        && Lacks(slot, costly[step], statAtLeast) <= Lacks(slot, current, statAtLeast);
                }
                if (!better) continue;
                // The trade is all or nothing within a lane; if any one slot would lose, every
                // slot in it keeps its pick.
                for (var step = 0; step < order.Count; step++) picked[order[step]] = costly[step];
            }
        }

        /// <summary>Of a food: how much of a slot's fill it would give.</summary>
        internal static int Got(LoadoutItem slot, FoodKind kind)
        {
            // Carried or in chests, it counts the same.
            return Math.Min(Target(slot, kind.Template), Math.Max(0, kind.Total));
        }

        /// <summary>Of a food: how far a slot would be left short of its fill with it, zero once a slot that eats first has enough.</summary>
        internal static int Lacks(LoadoutItem slot, FoodKind kind, int statAtLeast)
        {
            var target = Target(slot, kind.Template);
            var got = Got(slot, kind);
            // A slot that eats first and has its configured least counts as short by nothing, even
            // below its whole stack.
            return got < target && slot.Food != null && slot.Food.First == FoodFirst.Stat && got >= Enough(slot, kind.Template, statAtLeast) ? 0 : target - got;
        }

        /// <summary>Where a slot is, in the order the delivery eats and hauls by: the hotbar left to right, then rows above it, then the rest.</summary>
        internal static int[] CellOrder(LoadoutItem slot)
        {
            switch (slot.Cell)
            {
                case CellKind.Hotbar: return new[] { 0, 0, slot.Column };
                // Rows higher above the bottom sort first because the row is negated.
                case CellKind.FromBottom: return new[] { 1, -slot.RowsUp, slot.Column };
                // Slots with no trailing number sort after numbered ones, as 99.
                case CellKind.Slot: return new[] { 2, 0, QuickNumber(slot.SlotId) };
                default: return new[] { 3, 0, 0 };
            }
        }

        private static int CompareCells(LoadoutItem a, LoadoutItem b)
        {
            // Every CellOrder array has three parts, so both can be walked by one index.
            var as_ = CellOrder(a);
            var bs = CellOrder(b);
            for (var index = 0; index < as_.Length; index++)
            {
                var compared = as_[index].CompareTo(bs[index]);
                if (compared != 0) return compared;
            }
            return 0;
        }

        private static int QuickNumber(string slotId)
        {
            var at = (slotId == null ? 0 : slotId.Length);
            while (at > 0 && char.IsDigit(slotId[at - 1])) at--;
            int slot;
            return slotId != null && at < slotId.Length && int.TryParse(slotId.Substring(at), out slot) ? slot : 99;
        }

        /// <summary>
        /// The kinds a slot may take, grouped by how much its rule wants them, most wanted group first.
        /// </summary>
        private static List<List<int>> Levels(FoodRule rule, IList<FoodKind> kinds, long[,] weight, int slot)
        {
            var levels = new List<List<int>>();
            var worths = new List<double>();
            for (var grain = 0; grain < kinds.Count; grain++)
            {
                if (weight[slot, grain] < 0) continue;
                var worth = Worth(rule, kinds[grain].Template);
                // Kinds with the same worth share a level, compared by exact double equality.
                var level = worths.IndexOf(worth);
                if (level < 0) { worths.Add(worth); levels.Add(new List<int>()); level = levels.Count - 1; }
                levels[level].Add(grain);
            }
            var order = new List<int>();
            for (var level = 0; level < levels.Count; level++) order.Add(level);
            order.Sort(delegate(int a, int b) { return worths[b].CompareTo(worths[a]); });
            return order.ConvertAll(delegate(int index) { return levels[index]; });
        }

        /// <summary>
        /// The highest total weight of the slots from <c>from</c> on, each taking a different untaken kind from its
        /// group when one is given. A slot may go without only when its group is missing or empty.
        /// </summary>
        internal static long Best(long[,] weight, List<int>[] group, int from, int n, bool[] taken)
        {
            var slots = n - from;
            if (slots <= 0) return 0;
            var free = new List<int>();
            for (var grain = 0; grain < taken.Length; grain++) if (!taken[grain]) free.Add(grain);
            // One extra column per slot lets each go without, so a square-enough matrix always
            // exists even with fewer kinds than slots.
            var cols = free.Count + slots;
            var cost = new long[slots + 1, cols + 1];
            for (var row = 1; row <= slots; row++)
            {
                var slotGroup = group == null ? null : group[from + row - 1];
                for (var col = 1; col <= cols; col++)
                {
                    if (col > free.Count)
                    {
                        // Each slot has its own empty column, open only when it has no group to choose from.
                        var missing = col - free.Count == row && (slotGroup == null || slotGroup.Count == 0);
                        cost[row, col] = missing ? 0 : Blocked;
                        continue;
                    }
                    var grain = free[col - 1];
                    var w = weight[from + row - 1, grain];
                    // Weights are negated because the assignment minimises cost and this wants the
                    // greatest weight.
                    cost[row, col] = w < 0 || (slotGroup != null && !slotGroup.Contains(grain)) ? Blocked : -w;
                }
            }
            var assign = Hungarian(cost, slots, cols);
            var total = 0L;
            for (var row = 1; row <= slots; row++)
            {
                var col = assign[row];
                // Any slot left on a blocked pairing makes the whole arrangement impossible,
                // reported as Infeasible.
                if (col < 1 || cost[row, col] >= Blocked) return Infeasible;
                // Empty columns add nothing to the total.
                if (col <= free.Count) total -= cost[row, col];
            }
            return total;
        }

        /// <summary>A least-cost assignment of rows to distinct columns; the result maps each row to its column.</summary>
        private static int[] Hungarian(long[,] cost, int rows, int cols)
        {
            var u = new long[rows + 1];
            var v = new long[cols + 1];
            var p = new int[cols + 1];
            var way = new int[cols + 1];
            for (var row = 1; row <= rows; row++)
            {
                p[0] = row;
                var col = 0;
                var minv = new long[cols + 1];
                var used = new bool[cols + 1];
                // Quarter of the maximum leaves room for sums of costs without overflowing a long.
                for (var j = 0; j <= cols; j++) minv[j] = long.MaxValue / 4;
                do
                {
                    used[col] = true;
                    var i = p[col];
                    var delta = 0;
                    var best = long.MaxValue / 4;
                    for (var j = 1; j <= cols; j++)
                    {
                        if (used[j]) continue;
                        var cur = cost[i, j] - u[i] - v[j];
                        if (cur < minv[j]) { minv[j] = cur; way[j] = col; }
                        if (minv[j] < best) { best = minv[j]; delta = j; }
                    }
                    for (var j = 0; j <= cols; j++)
                    {
                        if (used[j]) { u[p[j]] += best; v[j] -= best; }
                        else minv[j] -= best;
                    }
                    col = delta;
                } while (p[col] != 0);
                do
                {
                    var prev = way[col];
                    p[col] = p[prev];
                    col = prev;
                } while (col != 0);
            }
            var assign = new int[rows + 1];
            // Column zero is the dummy start, so only columns from one on carry a row.
            for (var j = 1; j <= cols; j++) if (p[j] != 0) assign[p[j]] = j;
            return assign;
        }
    }
}
