using System;
using System.Collections.Generic;

namespace DrareVex.Chests
{
    /// <summary>
    /// Plans where stacks go: each item, in turn, into its chests a tier at a time, onto the stacks of its kind
    /// already there and into empty cells, counting the room each put uses up.
    /// </summary>
    internal static class StackPlanner
    {
        /// <summary>A stack: its kind (name, quality, world level), how many and how many stack.</summary>
        internal sealed class Item
        {
            internal string Name;
            internal int Quality;
            internal int WorldLevel;
            internal int Amount;
            internal int MaxStack;

            internal bool SameKind(Item other) => other.Name == Name && other.Quality == Quality && other.WorldLevel == WorldLevel;
        }

        /// <summary>A chest: how many cells it has, and the stacks in it.</summary>
        internal sealed class Chest
        {
            internal int Cells;
            internal readonly List<Item> Stacks = new List<Item>();
        }

        /// <summary>One put: so many of an item (by index) into a chest (by index), onto its stacks only or into cells too.</summary>
        internal sealed class Put
        {
            internal int Item;
            internal int Chest;
            internal int Amount;
            internal bool TopUpOnly;
        }

        /// <summary>
        /// The puts for every item into the chests its tiers name, in order. With <paramref name="topUpFirst"/>,
        /// every chest of a tier has its stacks topped up before any of them gets a new stack.
        /// </summary>
        internal static IList<Put> Plan(IList<Item> items, IList<Chest> chests, Func<int, IList<IList<int>>> tiers, bool topUpFirst)
        {
            // The room is counted on copies, so the caller's chests stay as they were.
            List<List<Item>> stacks = new List<List<Item>>();
            List<int> free = new List<int>();
            foreach (Chest chest in chests)
            {
                List<Item> copy = new List<Item>();
                foreach (Item stack in chest.Stacks)
                    copy.Add(new Item { Name = stack.Name, Quality = stack.Quality, WorldLevel = stack.WorldLevel, Amount = stack.Amount, MaxStack = stack.MaxStack });
                stacks.Add(copy);
                free.Add(Math.Max(0, chest.Cells - chest.Stacks.Count));
            }
            List<Put> puts = new List<Put>();
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                int left = item.Amount;
                foreach (IList<int> tier in tiers(i) ?? new List<IList<int>>())
                {
                    if (left <= 0) break;
                    // Topping up first fills the tier's stacks before any free cell is taken.
                    if (topUpFirst) foreach (int chest in tier) left -= Into(puts, i, chest, item, left, stacks[chest], free, true);
                    foreach (int chest in tier) left -= Into(puts, i, chest, item, left, stacks[chest], free, false);
                }
            }
            return puts;
        }

        /// <summary>Puts up to <paramref name="amount"/> into one chest's room and records the put; returns how many.</summary>
        private static int Into(List<Put> puts, int item, int chest, Item like, int amount, List<Item> stacks, List<int> free, bool topUpOnly)
        {
            if (amount <= 0) return 0;
            int most = Math.Max(1, like.MaxStack), put = 0;
            foreach (Item stack in stacks)
            {
                if (put >= amount || most <= 1 || !stack.SameKind(like)) continue;
                int onto = Math.Min(most - stack.Amount, amount - put);
                if (onto <= 0) continue;
                stack.Amount += onto;
                put += onto;
            }
            while (!topUpOnly && put < amount && free[chest] > 0)
            {
                int into = Math.Min(most, amount - put);
                stacks.Add(new Item { Name = like.Name, Quality = like.Quality, WorldLevel = like.WorldLevel, Amount = into, MaxStack = like.MaxStack });
                free[chest]--;
                put += into;
            }
            if (put > 0) puts.Add(new Put { Item = item, Chest = chest, Amount = put, TopUpOnly = topUpOnly });
            return put;
        }
    }
}
