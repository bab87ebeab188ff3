using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>
    /// Counting and taking items in chests by key. A key is an item's shared name, with "@" and a quality
    /// for one quality of an item that has several ("$item_sword@3"); a bare name counts every quality.
    /// Leaving one keeps one of each kind that stacks in every chest (and of a lone piece of gear too when
    /// asked), so quick stack still knows where it belongs.
    /// </summary>
    internal static class ChestStock
    {
        /// <summary>The key of one item: its shared name, with its quality where the item has several.</summary>
        internal static string KeyOf(ItemDrop.ItemData item)
            => item.m_shared.m_maxQuality > 1 ? item.m_shared.m_name + "@" + item.m_quality : item.m_shared.m_name;

        /// <summary>The name and quality of a key; the quality is -1 where the key names every quality.</summary>
        internal static void Parse(string key, out string name, out int quality)
        {
            name = key ?? string.Empty;
            quality = -1;
            int at = name.LastIndexOf('@');
            if (at > 0 && int.TryParse(name.Substring(at + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int level))
            {
                quality = level;
                name = name.Substring(0, at);
            }
        }

        /// <summary>Whether the item answers the key.</summary>
        internal static bool Matches(ItemDrop.ItemData item, string name, int quality)
            => item?.m_shared != null && item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);

        internal static int Count(Container chest, string key) => Count(chest, key, false, false);

        internal static int Count(Container chest, string key, bool leaveOne) => Count(chest, key, leaveOne, false);

        /// <summary>How many of the key the chest gives up: all of them, or all but one where one is left.</summary>
        internal static int Count(Container chest, string key, bool leaveOne, bool leaveOneOfGear)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null) return 0;
            Parse(key, out string name, out int quality);
            int count = 0;
            bool stacks = false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!Matches(item, name, quality)) continue;
                count += item.m_stack;
                stacks |= item.m_shared.m_maxStackSize > 1;
            }
            // One of the kind stays in the chest: of what stacks always, of gear only when asked.
            if (count > 0 && leaveOne && (stacks || leaveOneOfGear)) count--;
            return count;
        }

        /// <summary>How many items of the same name, quality and world level the inventory holds.</summary>
        internal static int CountSame(Inventory inventory, ItemDrop.ItemData like)
        {
            int count = 0;
            if (inventory == null || like == null) return 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == like.m_shared.m_name && item.m_quality == like.m_quality && item.m_worldLevel == like.m_worldLevel)
                    count += item.m_stack;
            return count;
        }

        /// <summary>Takes up to <paramref name="amount"/> of items like <paramref name="like"/> back out of the inventory; returns how many.</summary>
        internal static int TakeBack(Inventory inventory, ItemDrop.ItemData like, int amount)
        {
            int took = 0;
            if (inventory == null || like == null) return 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (took >= amount) break;
                if (item.m_shared.m_name != like.m_shared.m_name || item.m_quality != like.m_quality || item.m_worldLevel != like.m_worldLevel) continue;
                int part = Mathf.Min(item.m_stack, amount - took);
                if (inventory.RemoveItem(item, part)) took += part;
            }
            return took;
        }

        /// <summary>
        /// The order stacks are taken from a chest in: the smaller stack first, so partial stacks go before
        /// whole ones, then the lower quality.
        /// </summary>
        internal static int TakeOrder(ItemDrop.ItemData a, ItemDrop.ItemData b, int aCount, int bCount)
        {
            int bySize = aCount.CompareTo(bCount);
            if (bySize != 0) return bySize;
            return (a?.m_quality ?? 0).CompareTo(b?.m_quality ?? 0);
        }

        /// <summary>
        /// Removes up to <paramref name="amount"/> of the key from a chest this game may change, leaving one
        /// where asked; nothing from a reserved chest unless <paramref name="useReserved"/>. Returns how many.
        /// </summary>
        internal static int Remove(Container chest, string key, int amount, bool leaveOne, bool useReserved, bool send = true)
        {
            return Take(chest, null, key, amount, leaveOne, useReserved, null, send);
        }

        /// <summary>
        /// Moves up to <paramref name="amount"/> of the key from a chest this game may change into the
        /// inventory (or nowhere, with none), leaving one where asked and leaving the stacks that
        /// <paramref name="which"/> passes over; returns how many moved.
        /// </summary>
        internal static int Take(Container chest, Inventory into, string key, int amount, bool leaveOne, bool useReserved,
            Func<ItemDrop.ItemData, bool> which = null, bool send = true)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            if (amount <= 0 || view == null || !view.IsValid() || !view.IsOwner()) return 0;
            if (!useReserved && ChestReserve.IsReserved(chest)) return 0;
            Inventory from = chest.GetInventory();
            int can = Math.Min(amount, Count(chest, key, leaveOne, false));
            if (can <= 0) return 0;
            Parse(key, out string name, out int quality);
            List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in from.GetAllItems())
                if (Matches(item, name, quality) && (which == null || !which(item))) stacks.Add(item);
            stacks.Sort((a, b) => TakeOrder(a, b, a.m_stack, b.m_stack));
            int took = 0;
            foreach (ItemDrop.ItemData stack in stacks)
            {
                if (took >= can) break;
                int part = Math.Min(stack.m_stack, can - took);
                if (into != null)
                {
                    ItemDrop.ItemData copy = stack.Clone();
                    copy.m_stack = part;
                    copy.m_equipped = false;
                    int before = CountSame(into, stack);
                    into.AddItem(copy);
                    part = Mathf.Clamp(CountSame(into, stack) - before, 0, part);
                    if (part == 0) break;
                }
                from.RemoveItem(stack, part);
                took += part;
            }
            if (took > 0 && send) ZDOMan.instance?.ForceSendZDO(view.GetZDO().m_uid);
            return took;
        }

        /// <summary>What the chests within the rules' range of <paramref name="centre"/> hold.</summary>
        internal static ChestSurvey Survey(Vector3 centre, ChestRules rules)
        {
            ChestSurvey survey = new ChestSurvey();
            foreach (Container chest in ChestFinder.Find(centre, rules, true))
            {
                bool reserved = !rules.UseReserved && ChestReserve.IsReserved(chest);
                Inventory inventory = chest.GetInventory();
                if (inventory == null) continue;
                HashSet<string> keys = new HashSet<string>();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    string key = KeyOf(item);
                    keys.Add(item.m_shared.m_name);
                    keys.Add(key);
                    if (!survey.Samples.ContainsKey(key)) survey.Samples[key] = item;
                    if (!survey.Samples.ContainsKey(item.m_shared.m_name)) survey.Samples[item.m_shared.m_name] = item;
                }
                foreach (string key in keys)
                {
                    if (reserved) ChestSurvey.Add(survey.Reserved, key, Count(chest, key));
                    else
                    {
                        ChestSurvey.Add(survey.Whole, key, Count(chest, key));
                        ChestSurvey.Add(survey.Stock, key, Count(chest, key, rules.LeaveOne, rules.LeaveOneOfGear));
                    }
                }
                survey.Chests.Add(chest);
            }
            return survey;
        }
    }

    /// <summary>What chests held when they were counted, by key: all of it, what may be taken, and what reserved chests keep.</summary>
    internal sealed class ChestSurvey
    {
        internal readonly Dictionary<string, int> Whole = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Stock = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Reserved = new Dictionary<string, int>();
        /// <summary>One item of each key, to read its looks and values from.</summary>
        internal readonly Dictionary<string, ItemDrop.ItemData> Samples = new Dictionary<string, ItemDrop.ItemData>();
        internal readonly List<Container> Chests = new List<Container>();

        /// <summary>What may be taken of the key, leaving one where the rules say.</summary>
        internal int StockOf(string key) => Of(Stock, key);

        /// <summary>All of the key in the chests counted, last ones included.</summary>
        internal int WholeOf(string key) => Of(Whole, key);

        /// <summary>What reserved chests the rules leave alone hold of the key.</summary>
        internal int ReservedOf(string key) => Of(Reserved, key);

        internal static void Add(Dictionary<string, int> counts, string key, int amount)
        {
            if (amount <= 0) return;
            counts[key] = Of(counts, key) + amount;
        }

        private static int Of(Dictionary<string, int> counts, string key) => key != null && counts.TryGetValue(key, out int n) ? n : 0;
    }
}
