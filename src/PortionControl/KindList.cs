using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;
using UnityEngine;

namespace PortionControl
{
    /// <summary>
    /// Every distinct thing in the game that stacks, read from the loaded game's own records, and read again when those records
    /// change, since a mod can add things and the game can load its data after this mod started.
    /// </summary>
    internal static class KindList
    {
        /// <summary>
        /// The database the list was last read from, with its item count and whether a world was
        /// loaded then; any change of the three reads the list again.
        /// </summary>
        private static ObjectDB readFor;
        private static int readCount = -1;
        private static bool readInWorld;

        /// <summary>Bumps each time the list is read anew, so something showing it knows to rebuild.</summary>
        internal static int Version { get; private set; }

        /// <summary>Is there such a thing by this name.</summary>
        internal static bool Knows(string sharedName) => sharedName != null && known.Contains(sharedName);

        /// <summary>
        /// Reads the list if it is not read already, or if the game has changed since it was read. Cheap to call; true once there is a
        /// list to show.
        /// </summary>
        internal static bool Ready()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return false;
            }

            // A world coming in can add items and names without changing the count, so entering
            // one forces a new read.
            bool inWorld = ZNetScene.instance != null;
            if (db != readFor || db.m_items.Count != readCount || (inWorld && !readInWorld))
            {
                Read(db);
                readFor = db;
                readCount = db.m_items.Count;
                readInWorld = inWorld;
            }

            return Items.Count > 0;
        }

        private static void Read(ObjectDB db)
        {
            // Bumped before the lists are cleared, so anything holding the old version rebuilds
            // even if the new list comes out empty.
            Version++;
            Items.Clear();
            Categories.Clear();
            StackSizes.Clear();
            known.Clear();
            var seen = new HashSet<string>();

            // One thing, one row: of two prefabs that share a shared name, the canonical one stands for it.
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
                // Only things that stack past one, with a name, and only the first prefab met for
                // each shared name; a stack size of 1 or less never makes a row.
                if (shared == null || shared.m_maxStackSize <= 1 || string.IsNullOrEmpty(shared.m_name) || !seen.Add(shared.m_name))
                {
                    continue;
                }

                GameObject live = GameFacts.Canonical(shared.m_name) ?? prefab;
                ItemHome home = GameFacts.HomeOf(shared.m_name) ?? ItemHome.Unknown;
                string name = GameFacts.Localize(shared.m_name);
                // A name still starting with "$" was not translated, so the prefab's name shows
                // instead.
                if (string.IsNullOrEmpty(name) || name.StartsWith("$", StringComparison.Ordinal))
                {
                    name = live.name;
                }

                Items.Add(new KindItem
                {
                    SharedName = shared.m_name,
                    Prefab = live.name,
                    Name = name,
                    Family = home.Family,
                    Member = home.Section,
                    StackSize = shared.m_maxStackSize,
                    Search = (name + " " + live.name + " " + shared.m_name).ToLowerInvariant(),
                });
            }

            // Sorted before grouping, so families and member groups come out in menu order and
            // each group's things stay together.
            Items.Sort(Compare);
            foreach (KindItem item in Items)
            {
                known.Add(item.SharedName);
            }

            foreach (IGrouping<string, KindItem> family in Items.GroupBy(item => item.Family))
            {
                Categories.Add(new KindCategory { Key = family.Key, Label = family.Key, Count = family.Count() });
                // Things with no member group count toward their family but get no second-level
                // row.
                foreach (IGrouping<string, KindItem> member in family.Where(item => !string.IsNullOrEmpty(item.Member)).GroupBy(item => item.Member))
                {
                    Categories.Add(new KindCategory
                    {
                        Key = AmountRules.CategoryKey(family.Key, member.Key),
                        Label = member.Key,
                        IsMember = true,
                        Count = member.Count(),
                    });
                }
            }

            // Pairs of stack size and how many things stack that far, smallest size first.
            foreach (IGrouping<int, KindItem> group in Items.GroupBy(item => item.StackSize).OrderBy(group => group.Key))
            {
                StackSizes.Add(new KeyValuePair<int, int>(group.Key, group.Count()));
            }
        }

        private static int Compare(KindItem a, KindItem b)
        {
            // Families the taxonomy does not list rank after all listed ones, then fall back to
            // the name comparisons below.
            int family = Rank(Taxonomy.Families, a.Family).CompareTo(Rank(Taxonomy.Families, b.Family));
            if (family != 0)
            {
                return family;
            }

            string[] members = Taxonomy.Members.TryGetValue(a.Family, out string[] order) ? order : Array.Empty<string>();
            int member = Rank(members, a.Member).CompareTo(Rank(members, b.Member));
            if (member != 0)
            {
                return member;
            }

            int section = string.Compare(a.Member, b.Member, StringComparison.CurrentCultureIgnoreCase);
            return section != 0 ? section : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        }

        private static int Rank(string[] order, string name)
        {
            int i = Array.IndexOf(order, name);
            // Unlisted names share the rank one past the last listed, e.g. 3 for a list of three,
            // so they sort after every listed one.
            return i < 0 ? order.Length : i;
        }

        /// <summary>The family and member group an item sits under, or nulls when none is known for it.</summary>
        internal static (string family, string member) HomeOf(ItemDrop.ItemData item)
        {
            // Null item or unknown home both give a pair of nulls.
            ItemHome home = item != null ? GameFacts.HomeOf(item.m_shared.m_name) : null;
            return home == null ? (null, null) : (home.Family, home.Section);
        }

        internal static readonly List<KindItem> Items = new List<KindItem>();
        internal static readonly List<KindCategory> Categories = new List<KindCategory>();
        internal static readonly List<KeyValuePair<int, int>> StackSizes = new List<KeyValuePair<int, int>>();
        /// <summary>
        /// Lookups ignore case, unlike the sort and grouping, which use the names as read.
        /// </summary>
        private static readonly HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
