using System;
using System.Collections.Generic;

namespace MapViewRules
{
    /// <summary>
    /// The categories of pins the settings name, and the groups pickables are sorted into.
    /// </summary>
    internal static class Kinds
    {
        internal sealed class Category
        {
            internal readonly string Name, Part, Plural;
            internal Category(string name, string part, string plural) { Name = name; Part = part; Plural = plural; }
        }
        /// <summary>
        /// The categories in the order they are shown.
        /// </summary>
        internal static readonly Category[] Categories =
        {
            new Category("Ore", "Ore", "ore deposits"),
            new Category("Dungeon", "Dungeons", "dungeons"),
            new Category("Camp", "Camps", "camps and villages"),
            new Category("BossAltar", "Boss altars", "boss altars"),
            new Category("Beehive", "Beehives", "beehives"),
            new Category("Pickable", "Pickables", "pickables"),
            new Category("Runestone", "Runestones", "runestones"),
            new Category("LoreStone", "Lore stones", "lore stones"),
            new Category("Chest", "Chests", "chests"),
            new Category("Spawner", "Spawners", "spawners"),
            new Category("Leviathan", "Leviathans", "leviathans"),
            new Category("Trader", "Traders", "traders"),
            new Category("Wisp", "Wisps", "wisp spawners"),
            new Category("Landmark", "Landmarks", "landmarks"),
            new Category("Prop", "Props", "props"),
            new Category("Miniboss", "Minibosses", "minibosses"),
            new Category("Home", "Home", "your home"),
        };
        /// <summary>
        /// Matches the Name of the pickables entry in Categories.
        /// </summary>
        internal const string Pickable = "Pickable";

        /// <summary>
        /// The groups pickables are sorted into.
        /// </summary>
        internal static readonly Category[] Groups =
        {
            new Category("HighValue", "Pickables - High value", "high-value pickables"),
            new Category("Berries", "Pickables - Berries", "berries"),
            new Category("Mushrooms", "Pickables - Mushrooms", "mushrooms"),
            new Category("Crops", "Pickables - Crops", "crops and herbs"),
            new Category("Junk", "Pickables - Junk", "branches, stones and flint"),
            new Category("Other", "Pickables - Other", "other pickables"),
        };
        /// <summary>
        /// Matched without regard to case; a name not found here gets no group.
        /// </summary>
        private static readonly Dictionary<string, string> GroupOfKind =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Berries
                { "Raspberry", "Berries" }, { "Blueberry", "Berries" }, { "Cloudberry", "Berries" }, { "Lingonberry", "Berries" }, { "Vineberry", "Berries" },
                // Mushrooms and their puffs
                { "Jotun Puffs", "Mushrooms" }, { "Magecap", "Mushrooms" }, { "Yellow Mushroom", "Mushrooms" }, { "Smoke Puff", "Mushrooms" }, { "Mushroom", "Mushrooms" },
                { "Dandelion", "Crops" }, { "Thistle", "Crops" }, { "Fiddlehead", "Other" }, { "Carrot", "Crops" }, { "Turnip", "Crops" },
                { "Onion", "Crops" }, { "Barley", "Crops" }, { "Flax", "Crops" },
                // Junk
                { "Flint", "Junk" }, { "Branch", "Junk" },
                { "Surtling Core", "HighValue" }, { "Molten Core", "Other" }, { "Black Core", "Other" }, { "Cave Crystal", "Other" }, { "Royal Jelly", "Other" },
                { "Obsidian", "Other" }, { "Tin Nugget", "Other" }, { "Bog Iron", "Other" }, { "Tar", "Other" }, { "Meteorite", "Other" }, { "Dragon Egg", "HighValue" }, { "Volture Egg", "HighValue" },
            };

        /// <summary>
        /// A key - "category:kind" - split at its first colon; a key with none is all category.
        /// </summary>
        internal static void Split(string key, out string category, out string kind)
        {
            int colon = key.IndexOf(':');
            if (colon < 0) { category = key; kind = null; return; }
            category = key.Substring(0, colon);
            // A trailing colon, as in "Ore:", gives a null kind, the same as having no colon at
            // all.
            kind = colon + 1 < key.Length ? key.Substring(colon + 1) : null;
        }

        /// <summary>
        /// The group a kind belongs to: the group itself where the kind names one, else the group the
        /// table gives it; null for an empty kind or one the table doesn't hold.
        /// </summary>
        internal static string GroupOf(string kind)
        {
            // An empty string is treated the same as a null kind.
            if (string.IsNullOrEmpty(kind)) return null;
            foreach (Category grouping in Groups)
                if (string.Equals(grouping.Name, kind, StringComparison.OrdinalIgnoreCase)) return grouping.Name;
            string group;
            return GroupOfKind.TryGetValue(kind, out group) ? group : null;
        }
    }
}
