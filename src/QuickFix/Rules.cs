using System;
using System.Collections.Generic;

namespace QuickFix
{
    // One recipe ingredient as the metallic test reads it.
    internal struct Resource
    {
        internal string Prefab;
        internal int Amount;
        internal int PerLevel;
        internal bool Upgrader;
        internal Resource(string prefab, int amount, int perLevel, bool upgrader)
        {
            Prefab = prefab;
            Amount = amount;
            PerLevel = perLevel;
            Upgrader = upgrader;
        }
    }

    // One stack as the game keeps it: how many there are and how worn the top one is.
    internal struct StoneStack
    {
        internal int Count;
        internal float Top;
        internal StoneStack(int count, float top) { Count = count; Top = top; }
    }

    // What one mending can be made of: which gear the stones take, and whether metallic gear
    // counts too.
    internal sealed class StoneChoice
    {
        internal GearKinds Kinds;
        internal bool MetallicToo;
        // Prefab names compared without case: any name in the first always counts, any name in
        // the second never counts at all.
        internal ISet<string> Always = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal ISet<string> Never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class Rules
    {
        // The bar names the metallic test asks of unless the setting names its own.
        internal const string DefaultBars = "Copper, Tin, Bronze, Iron, Silver, BlackMetal, FlametalNew, Gold, Flametal";
        /// <summary>
        /// Case is ignored and duplicates collapse, so "iron, Iron" holds one name.
        /// </summary>
        internal static System.Collections.Generic.HashSet<string> Names(string text)
        {
            System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
                return names;
            foreach (string raw in text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                if (name.Length > 0)
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Slack for float sums, so wear that runs out to within 0.001 still counts as paid.
        /// </summary>
        internal const float Tiny = 0.001f;

        // Metallic when a resource that is no upgrade ingredient, with some amount, is one of the bars.
        internal static bool IsMetallic(IEnumerable<Resource> resources, ISet<string> bars)
        {
            if (resources == null || bars == null)
                return false;
            foreach (Resource resource in resources)
            {
                if (resource.Upgrader || string.IsNullOrEmpty(resource.Prefab))
                    continue;
                // Either amount counts, so a bar needed only at higher quality levels still makes
                // the item metallic.
                if ((resource.Amount > 0 || resource.PerLevel > 0) && bars.Contains(resource.Prefab))
                    return true;
            }
            return false;
        }

        internal static bool Covers(WhatItRepairs what, bool metallic)
        {
            switch (what)
            {
                case WhatItRepairs.NonMetallicGear:
                    return !metallic;
                case WhatItRepairs.MetallicGear:
                    return metallic;
                case WhatItRepairs.All:
                    return true;
                default:
                    return false;
            }
        }

        // Armor, shields and tools by item type; held items by skill, axes counting as both tools
        // and weapons; everything else is other.
        internal static GearKinds KindsOf(ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return GearKinds.Armor;
                case ItemDrop.ItemData.ItemType.Shield:
                    return GearKinds.Shields;
                case ItemDrop.ItemData.ItemType.Tool:
                    return GearKinds.Tools;
            }
            bool held = type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                type == ItemDrop.ItemData.ItemType.Bow ||
                type == ItemDrop.ItemData.ItemType.Torch;
            if (!held)
                return GearKinds.Other;
            switch (skill)
            {
                case Skills.SkillType.Axes:
                    return GearKinds.Tools | GearKinds.Weapons;
                case Skills.SkillType.None:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.Farming:
                    return GearKinds.Tools;
                default:
                    return GearKinds.Weapons;
            }
        }

        internal static bool StoneTakes(string prefab, GearKinds kinds, bool metallic, StoneChoice choice)
        {
            if (choice == null)
                return false;
            if (!string.IsNullOrEmpty(prefab))
            {
                // Never is tested before Always, so a name in both is never taken.
                if (choice.Never.Contains(prefab))
                    return false;
                if (choice.Always.Contains(prefab))
                    return true;
            }
            // Kinds are flags: an axe, Tools|Weapons, passes a choice of either.
            if ((kinds & choice.Kinds) == 0)
                return false;
            return !metallic || choice.MetallicToo;
        }

        internal static bool StationRepairs(string repairStation, string craftingStation, string station, int itemWorldLevel, int worldLevel, int stationLevel, int minStationLevel, bool noCost)
        {
            if (noCost)
                return true;
            if (repairStation == null && craftingStation == null)
                return false;
            bool matches = (repairStation != null && repairStation == station) ||
                (craftingStation != null && craftingStation == station) ||
                itemWorldLevel < worldLevel;
            // Station levels above 4 count as 4.
            return matches && Math.Min(stationLevel, 4) >= minStationLevel;
        }

        // Durability gained by a share of the maximum, capped at the maximum.
        internal static float Gained(float durability, float max, int sharePercent)
        {
            if (max <= 0f || sharePercent <= 0)
                return 0f;
            // Negative durability counts as zero: 30 of 100 at 50% becomes 80, a gain of 50; at
            // 90, a gain of 10.
            float after = Math.Min(max, Math.Max(0f, durability) + max * sharePercent / 100f);
            return Math.Max(0f, after - durability);
        }

        internal static float Duration(StoneTime mode, float secondsPerItem, float flatSeconds, int items)
        {
            // Per item: 1.5 s for 4 items is 6 s; a negative count gives 0.
            float seconds = mode == StoneTime.Flat ? flatSeconds : secondsPerItem * Math.Max(0, items);
            return Math.Max(0f, seconds);
        }

        // All the wear the stacks still hold: each top stone's, and a full stone for each below it.
        internal static float Available(IList<StoneStack> stacks, float max)
        {
            float total = 0f;
            if (stacks == null)
                return total;
            foreach (StoneStack stack in stacks)
            {
                if (stack.Count > 0)
                    total += Math.Min(max, Math.Max(0f, stack.Top)) + (stack.Count - 1) * max;
            }
            return total;
        }

        // How many of `items` the stones can pay for.
        internal static int Affordable(StoneCost cost, int stones, float available, float max, int perUsePercent, int perItemPercent, int items)
        {
            if (items <= 0 || stones <= 0)
                return 0;
            switch (cost)
            {
                case StoneCost.OneStone:
                    return items;
                case StoneCost.PercentPerUse:
                    // Per use, it's all or none: every item if the stones hold one charge,
                    // otherwise zero.
                    return available + Tiny >= max * perUsePercent / 100f ? items : 0;
                case StoneCost.PercentPerItem:
                    float each = max * perItemPercent / 100f;
                    if (each <= 0f)
                        return items;
                    // E.g. 240 held at 25 per item pays for 9 items.
                    return Math.Min(items, (int)Math.Floor((available + Tiny) / each));
                default:
                    return 0;
            }
        }

        internal static float WearCost(StoneCost cost, float max, int perUsePercent, int perItemPercent, int items)
        {
            switch (cost)
            {
                case StoneCost.PercentPerUse:
                    return items <= 0 ? 0f : max * perUsePercent / 100f;
                case StoneCost.PercentPerItem:
                    return max * perItemPercent / 100f * Math.Max(0, items);
                default:
                    return 0f;
            }
        }

        // Spreads `cost` over the stacks in order, top stone first: how many stones each stack
        // uses up and how worn its top one is left. False when the stacks can't pay it all.
        internal static bool PlanWear(IList<StoneStack> stacks, float max, float cost, out int[] used, out float[] tops)
        {
            int count = stacks != null ? stacks.Count : 0;
            used = new int[count];
            tops = new float[count];
            for (int i = 0; i < count; i++)
                tops[i] = stacks[i].Top;
            // Nothing to pay leaves every stack as it was, even with max zero.
            if (cost <= Tiny)
                return true;
            // The total is checked first, so a failed plan spends nothing.
            if (max <= 0f || Available(stacks, max) + Tiny < cost)
                return false;
            float left = cost;
            for (int i = 0; i < count && left > Tiny; i++)
            {
                int stones = stacks[i].Count;
                float top = Math.Min(max, Math.Max(0f, stacks[i].Top));
                while (stones > 0 && left > Tiny)
                {
                    float taken = Math.Min(left, top);
                    top -= taken;
                    left -= taken;
                    if (top <= Tiny)
                    {
                        stones--;
                        used[i]++;
                        // The next stone in the stack starts full; an emptied stack's top is left
                        // at 0.
                        top = stones > 0 ? max : 0f;
                    }
                }
                tops[i] = top;
            }
            return left <= Tiny;
        }

        // Indexes ordered by the share of durability left, lowest first; ties keep their order.
        internal static List<int> MostWornFirst(IList<float> durability, IList<float> max)
        {
            List<int> order = new List<int>();
            for (int i = 0; i < durability.Count; i++)
                order.Add(i);
            order.Sort((a, b) =>
            {
                // Items with no maximum count as unworn and sort last.
                float left = max[a] > 0f ? durability[a] / max[a] : 1f;
                float right = max[b] > 0f ? durability[b] / max[b] : 1f;
                int compared = left.CompareTo(right);
                // The index breaks ties because List.Sort is not stable.
                return compared == 0 ? a.CompareTo(b) : compared;
            });
            return order;
        }

        // What's in `now` and wasn't in `before`.
        internal static List<int> Newly(ICollection<int> before, ICollection<int> now)
        {
            List<int> added = new List<int>();
            foreach (int index in now)
            {
                if (before == null || !before.Contains(index))
                    added.Add(index);
            }
            return added;
        }
    }
}
