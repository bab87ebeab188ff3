using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Outfitter.Loadouts
{
    // Building a loadout from outside: what a player carries (every occupied
    // cell) and wears, with its cells, place, quality, variant, stack and worn
    // pieces.
    //
    // Two callers build the same way: the window's "New from inventory"
    // (Everything here, and Cells by the cells marked in a grid) and the armor
    // stands' save key. Renames and take-offs are the caller's sort.
    internal static class Capture
    {
        // The whole inventory.
        internal static Loadout Everything(Player player, string name)
        {
            // A null cell set means no cell filter: every usable cell is taken.
            return Cells(player, name, null);
        }

        // The cells chosen: the gear lying in them. null chooses everything
        // (Everything).
        internal static Loadout Cells(Player player, string name, ICollection<Vector2i> cells)
        {
            GridShape shape = GameHooks.Shape(player);
            ItemDrop.ItemData hidden = GameHooks.HiddenRight(player);
            ItemDrop.ItemData leftHidden = GameHooks.HiddenLeft(player);
            var loadout = new Loadout
            {
                Id = Store.NewId(),
                Name = Text.Plain(name, 40),
                SavedBy = player.GetPlayerID(),
                SavedByName = Text.Plain(player.GetPlayerName(), 40)
            };
            Inventory inventory = player.GetInventory();
            // Iterates over a copy of the list, so changes to the inventory during the walk can't
            // break the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItemsInGridOrder()))
            {
                Vector2i pos = item.m_gridPos;
                if (cells != null && !cells.Contains(pos)) continue;
                // Items lying in cells the grid shape marks unusable are skipped.
                if (!shape.Usable(pos.x, pos.y)) continue;
                if (item.m_stack <= 0) continue; // nothing to keep
                string prefab = PrefabOf(item);
                // At most 128 items are kept; the rest are silently dropped. Items whose prefab
                // name can't be found are skipped too.
                if (prefab == null || loadout.Items.Count >= 128) continue;
                var li = new LoadoutItem
                {
                    Prefab = prefab,
                    Quality = item.m_quality,
                    Variant = item.m_variant,
                    Count = item.m_stack,
                    Worn = WornOf(player, item),
                    CrafterId = item.m_crafterID,
                    CrafterName = item.m_crafterName ?? string.Empty,
                    Data = DataOf(item)
                };
                Places.Of(pos.x, pos.y, shape, li);
                // With HiddenAsWorn on, a hidden item in the right or left hand is recorded as
                // worn in that hand. Only pieces that aren't already worn are considered.
                if (li.Worn == WornAs.None && Settings.HiddenAsWorn.Value)
                {
                    if (ReferenceEquals(item, hidden)) li.Worn = WornAs.RightHand;
                    else if (ReferenceEquals(item, leftHidden)) li.Worn = WornAs.LeftHand;
                }
                loadout.Items.Add(li);
            }
            return loadout;
        }

        // Worn as what it is on its wearer: either hand, then by type (helmet,
        // chest, legs, cape, utility, trinket, ammo).
        internal static WornAs WornOf(Player player, ItemDrop.ItemData item)
        {
            if (item == null || !player.IsItemEquiped(item)) return WornAs.None;
            // Hands are checked before item type, so a weapon or tool held in a hand records as
            // that hand.
            if (ReferenceEquals(item, player.RightItem)) return WornAs.RightHand; // weapon or tool
            if (ReferenceEquals(item, player.LeftItem)) return WornAs.LeftHand; // shield or torch
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return WornAs.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return WornAs.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return WornAs.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return WornAs.Cape;
                case ItemDrop.ItemData.ItemType.Utility: return WornAs.Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return WornAs.Trinket;
                case ItemDrop.ItemData.ItemType.Ammo:
                // Both ammo types record as Ammo.
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return WornAs.Ammo;
                default: return WornAs.None;
            }
        }

        // The item's own customisation, as one string or none (see
        // LoadoutItem.Data): the keys sorted, each with its value, hashed; the
        // eaqs* keys are no identity and don't count.
        internal static string DataOf(ItemDrop.ItemData item)
        {
            // No custom data, or only eaqs* keys, gives an empty string, so such items compare
            // equal by Data.
            if (item?.m_customData == null || item.m_customData.Count == 0) return string.Empty;
            var keys = new List<string>();
            foreach (string key in item.m_customData.Keys)
                if (key != null && !key.StartsWith("eaqs", StringComparison.OrdinalIgnoreCase)) keys.Add(key);
            if (keys.Count == 0) return string.Empty;
            // Sorted ordinally, so the hash doesn't depend on the dictionary's key order or on the
            // culture.
            keys.Sort(StringComparer.Ordinal);
            // 64-bit FNV-1a: this offset basis and the 1099511628211 prime.
            ulong hash = 14695981039346656037UL;
            void Mix(string text)
            {
                string part = text ?? string.Empty;
                for (int c = 0; c < part.Length; c++) { hash ^= part[c]; hash *= 1099511628211UL; }
                hash ^= 65535UL; hash *= 1099511628211UL; // each string closed: "ab"+"c" never matches "a"+"bc"
            }
            foreach (string key in keys) { Mix(key); Mix(item.m_customData[key]); }
            // Always 16 lowercase hex digits, for example "00000000000000ff" for a hash of 255.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        // The prefab name a piece is recorded by (PrefabName), or null for no item.
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            return PrefabName(item);
        }

        // The prefab name of the object the item drops: its drop prefab, or the
        // prefab the game's object database holds for its shared data.
        private static string GamePrefabName(ItemDrop.ItemData item)
        {
            // The drop prefab wins. Only without one is the object database asked, and it returns
            // null before that database exists.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            if (ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
            return prefab != null ? prefab.name : null;
        }

        /// <summary>
        /// Swappable delegate, so tests or callers can replace how a prefab name is found.
        /// </summary>
        internal static Func<ItemDrop.ItemData, string> PrefabName = GamePrefabName;
    }
}
