using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DrareVex.Catalogue
{
    /// <summary>
    /// The catalogue's places: the biomes in the order the world opens them, the item families (each a group
    /// of the game's item types) with their members, and the categories pieces are filed under by what they are
    /// made to do.
    /// </summary>
    internal static class Taxonomy
    {
        /// <summary>Every biome's label, in the order the world opens them.</summary>
        internal static readonly string[] Biomes = BiomeLabels();

        /// <summary>The item families, in the order they are listed; what fits none is "Other".</summary>
        internal static readonly string[] Families = { "Weapons", "Armor", "Ammo", "Tools", "Food", "Materials", "Trophies", "Other" };

        /// <summary>The categories under "Building Structures"; none of the pieces' own are.</summary>
        internal static readonly string[] BuildingSubs = new string[0];

        /// <summary>The building materials, each with the folder it is listed in.</summary>
        internal static readonly (string Family, string Material, string Folder)[] StructuralMaterials = new (string, string, string)[0];

        /// <summary>Where a biome stands in the world's order; "Other" after every biome, anything unknown last.</summary>
        internal static int BiomeRank(string label)
        {
            int at = Array.IndexOf(Biomes, label);
            if (at >= 0) return at;
            return label == "Other" ? Biomes.Length : Biomes.Length + 1;
        }

        /// <summary>The family an item type belongs to.</summary>
        internal static string FamilyOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return "Weapons";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Armor";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return "Tools";
                case ItemDrop.ItemData.ItemType.Consumable:
                    return "Food";
                case ItemDrop.ItemData.ItemType.Material:
                    return "Materials";
                case ItemDrop.ItemData.ItemType.Trophy:
                    return "Trophies";
                default:
                    return "Other";
            }
        }

        /// <summary>The members of each family, in order: the labels of the item types in it.</summary>
        internal static readonly Dictionary<string, string[]> Members = MakeMembers();

        /// <summary>The quick picks of the item families: one per member, taking what is filed there.</summary>
        internal static readonly List<QuickPick> QuickPicks = MakeQuickPicks();

        /// <summary>The game's comfort groups with their labels, in the game's order.</summary>
        internal static readonly List<Tuple<Piece.ComfortGroup, string>> ComfortGroups = MakeComfortGroups();

        /// <summary>The comfort groups' labels in their order, as the order setting is written out of the box.</summary>
        internal static string DefaultComfortGroupLine => string.Join(", ", ComfortGroups.ConvertAll(each => each.Item2));

        /// <summary>A comfort group's label, by the group's name in the game.</summary>
        internal static string ComfortLabel(string group) => Words(group ?? string.Empty);

        private static Dictionary<string, string[]> MakeMembers()
        {
            Dictionary<string, List<string>> members = new Dictionary<string, List<string>>();
            foreach (string family in Families) members[family] = new List<string>();
            foreach (ItemDrop.ItemData.ItemType type in (ItemDrop.ItemData.ItemType[])Enum.GetValues(typeof(ItemDrop.ItemData.ItemType)))
                if (type != ItemDrop.ItemData.ItemType.None) members[FamilyOf(type)].Add(TypeLabel(type));
            Dictionary<string, string[]> made = new Dictionary<string, string[]>();
            foreach (KeyValuePair<string, List<string>> each in members) made[each.Key] = each.Value.ToArray();
            return made;
        }

        private static List<Tuple<Piece.ComfortGroup, string>> MakeComfortGroups()
        {
            List<Tuple<Piece.ComfortGroup, string>> groups = new List<Tuple<Piece.ComfortGroup, string>>();
            foreach (Piece.ComfortGroup group in (Piece.ComfortGroup[])Enum.GetValues(typeof(Piece.ComfortGroup)))
                if (group != Piece.ComfortGroup.None) groups.Add(Tuple.Create(group, ComfortLabel(group.ToString())));
            return groups;
        }

        /// <summary>An item type as the catalogue names it: its name in words.</summary>
        internal static string TypeLabel(ItemDrop.ItemData.ItemType type) => Words(type.ToString().Replace("_", " "));

        /// <summary>The quick pick of a family with that label, or null.</summary>
        internal static QuickPick QuickPickOf(string family, string group)
            => QuickPicks.Find(quick => quick.Family == family && quick.Label == group);

        /// <summary>The category a piece is filed under, by what its parts make it.</summary>
        internal static string CategoryOf(GameObject prefab)
        {
            if (prefab.GetComponent<Container>() != null) return "Storage";
            if (prefab.GetComponent<ItemStand>() != null || prefab.GetComponent<ArmorStand>() != null) return "Stands";
            if (prefab.GetComponent<Smelter>() != null || prefab.GetComponent<Fermenter>() != null || prefab.GetComponent<CookingStation>() != null
                || prefab.GetComponent<ShieldGenerator>() != null || prefab.GetComponent<Turret>() != null) return "Stations";
            return "Building";
        }

        private static List<QuickPick> MakeQuickPicks()
        {
            List<QuickPick> picks = new List<QuickPick>();
            foreach (string family in Families)
                foreach (string member in Members[family])
                    picks.Add(new QuickPick(family, member, member, "Everything filed under " + family + " › " + member + ".",
                        (facts, name) => facts != null && facts.Type == member));
            return picks;
        }

        private static string[] BiomeLabels()
        {
            // The game's biome values don't follow the world's order (the swamp's comes before the black forest's),
            // so the order is given here; the ocean, beside every stage, comes last.
            Heightmap.Biome[] order =
            {
                Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
                Heightmap.Biome.Ocean,
            };
            List<string> labels = new List<string>();
            foreach (Heightmap.Biome biome in order) labels.Add(Words(biome.ToString()));
            return labels.ToArray();
        }

        /// <summary>"BlackForest" as "Black Forest".</summary>
        internal static string Words(string name)
        {
            StringBuilder words = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) words.Append(' ');
                words.Append(name[i]);
            }
            return words.ToString();
        }
    }

    /// <summary>Which biome each item comes from, as far as the game's world says; "Other" for the rest.</summary>
    internal static class Biomes
    {
        private static readonly Dictionary<string, Heightmap.Biome> OfItems = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);

        /// <summary>Whether the table has been built.</summary>
        internal static bool Built { get; private set; }

        /// <summary>
        /// Builds the table afresh from the game's world: what a creature drops comes from the first biome (in the
        /// world's order) it spawns in, and what is made from the latest biome of what it is made from. An item the
        /// world says nothing of reads as "Other" (Heightmap.Biome.None).
        /// </summary>
        internal static void Build(Action<string> log)
        {
            OfItems.Clear();
            foreach (SpawnSystem system in SpawnSystem.m_instances)
                foreach (SpawnSystem.SpawnData spawn in system.m_spawners)
                {
                    CharacterDrop drops = spawn != null && spawn.m_enabled && spawn.m_prefab != null ? spawn.m_prefab.GetComponent<CharacterDrop>() : null;
                    if (drops == null) continue;
                    Heightmap.Biome first = Heightmap.Biome.None;
                    foreach (Heightmap.Biome biome in (Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome)))
                        if (biome != Heightmap.Biome.None && (spawn.m_biome & biome) != 0 && (first == Heightmap.Biome.None || Order(biome) < Order(first))) first = biome;
                    foreach (CharacterDrop.Drop drop in drops.m_drops)
                    {
                        string name = drop?.m_prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
                        if (first != Heightmap.Biome.None && name != null && (!OfItems.TryGetValue(name, out Heightmap.Biome had) || Order(first) < Order(had))) OfItems[name] = first;
                    }
                }
            // A made item can be made from other made items, so the recipes are read until nothing more is learned.
            for (bool learned = ObjectDB.instance != null; learned;)
            {
                learned = false;
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    string name = recipe?.m_item?.m_itemData.m_shared.m_name;
                    Heightmap.Biome made = OfMade(recipe?.m_resources);
                    if (name == null || made == Heightmap.Biome.None || OfItems.ContainsKey(name)) continue;
                    OfItems[name] = made;
                    learned = true;
                }
            }
            Built = true;
            log?.Invoke("The catalogue knows the biome of " + OfItems.Count + " items.");
        }

        /// <summary>The biome an item comes from, by shared name; None where it isn't known.</summary>
        internal static Heightmap.Biome OfItem(string sharedName)
            => sharedName != null && OfItems.TryGetValue(sharedName, out Heightmap.Biome biome) ? biome : Heightmap.Biome.None;

        /// <summary>The latest biome of what a thing is made from, of those known; None where none is.</summary>
        internal static Heightmap.Biome OfMade(IEnumerable<Piece.Requirement> resources)
        {
            Heightmap.Biome latest = Heightmap.Biome.None;
            foreach (Piece.Requirement need in resources ?? Array.Empty<Piece.Requirement>())
            {
                Heightmap.Biome biome = OfItem(need?.m_resItem?.m_itemData.m_shared.m_name);
                if (biome != Heightmap.Biome.None && (latest == Heightmap.Biome.None || Order(biome) > Order(latest))) latest = biome;
            }
            return latest;
        }

        /// <summary>A biome's label; "Other" for none.</summary>
        internal static string Label(Heightmap.Biome biome) => biome == Heightmap.Biome.None ? "Other" : Taxonomy.Words(biome.ToString());

        /// <summary>Where a biome stands in the world's order.</summary>
        internal static int Order(Heightmap.Biome biome) => Taxonomy.BiomeRank(Label(biome));

        /// <summary>The label of the biome an item comes from, by shared name.</summary>
        internal static string LabelOf(string sharedName) => Label(OfItem(sharedName));
    }
}
