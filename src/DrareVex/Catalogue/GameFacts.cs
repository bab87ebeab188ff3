using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrareVex.Catalogue
{
    /// <summary>
    /// What the game's object database says of its items, read once per database: the prefab the game treats
    /// as each item, where the catalogue files it, and its facts; and the game's words for tokens.
    /// </summary>
    internal static class GameFacts
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ItemHome> Homes = new Dictionary<string, ItemHome>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ItemFacts> Facts = new Dictionary<string, ItemFacts>(StringComparer.Ordinal);
        private static ObjectDB readFrom;
        private static int readCount = -1;

        /// <summary>Reads the database again when it or its number of items changed.</summary>
        internal static void Prepare()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || (db == readFrom && db.m_items.Count == readCount)) return;
            readFrom = db;
            readCount = db.m_items.Count;
            Prefabs.Clear();
            Homes.Clear();
            Facts.Clear();
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                // The first prefab of a shared name is the one the game treats as the item.
                if (shared == null || string.IsNullOrEmpty(shared.m_name) || Prefabs.ContainsKey(shared.m_name)) continue;
                Prefabs[shared.m_name] = prefab;
                string family = Taxonomy.FamilyOf(shared.m_itemType);
                string member = Taxonomy.TypeLabel(shared.m_itemType);
                Homes[shared.m_name] = new ItemHome(family, member, string.Empty, string.Empty, string.Empty, member, string.Empty,
                    Array.IndexOf(Taxonomy.Families, family) * 100 + (int)shared.m_itemType);
                Facts[shared.m_name] = new ItemFacts
                {
                    Prefab = prefab.name,
                    Type = member,
                    Health = shared.m_food,
                    Stamina = shared.m_foodStamina,
                    Eitr = shared.m_foodEitr,
                    Duration = shared.m_foodBurnTime,
                    Value = shared.m_value,
                    Biome = Biomes.LabelOf(shared.m_name),
                };
            }
        }

        /// <summary>The game's words for a token ("$item_wood"), or the token itself before there are any.</summary>
        internal static string Localize(string token)
        {
            Localization words = Localization.instance;
            return words != null && !string.IsNullOrEmpty(token) ? words.Localize(token) : token ?? string.Empty;
        }

        /// <summary>The prefab the game treats as the item of that shared name, or null.</summary>
        internal static GameObject Canonical(string sharedName)
        {
            Prepare();
            return sharedName != null && Prefabs.TryGetValue(sharedName, out GameObject prefab) ? prefab : null;
        }

        /// <summary>Where the catalogue files the item, or null for an item the game doesn't have.</summary>
        internal static ItemHome HomeOf(string sharedName)
        {
            Prepare();
            return sharedName != null && Homes.TryGetValue(sharedName, out ItemHome home) ? home : null;
        }

        /// <summary>The item's facts, or null for an item the game doesn't have.</summary>
        internal static ItemFacts FactsOf(string sharedName)
        {
            Prepare();
            return sharedName != null && Facts.TryGetValue(sharedName, out ItemFacts facts) ? facts : null;
        }

        /// <summary>A crafting station as the menus name it: the game's words for its piece, else its prefab's name.</summary>
        internal static string StationLabel(GameObject station)
        {
            if (station == null) return "By Hand";
            Piece piece = station.GetComponent<Piece>();
            string shown = piece != null ? Localize(piece.m_name) : string.Empty;
            return shown.Length > 0 && !shown.StartsWith("[", StringComparison.Ordinal) ? shown : Utils.GetPrefabName(station);
        }
    }
}
