using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuickFix
{
    // Gear as the repairs see it: whether an item can be repaired, whether it is worn, what it is
    // made of, and mending it.
    internal static class Gear
    {
        internal const string GameStoneName = "$item_sharpeningstone";
        internal const string GameStonePrefab = "SharpeningStone";
        internal const string OwnPrefab = "QuickFix_SharpeningStone";
        internal const string OwnName = "$item_quickfix_sharpeningstone";
        internal const string OwnDescription = "$item_quickfix_sharpeningstone_description";
        internal const string OwnEnglish = "Whetstone";
        /// <summary>
        /// The game's stones themselves are excluded, so a stone never mends another stone.
        /// </summary>
        internal static bool CanBeRepaired(ItemDrop.ItemData item, out Recipe recipe)
        {
            recipe = null;
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability ||
                !item.m_shared.m_canBeReparied || StoneKinds.Of(item) != null)
                return false;
            recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            // Gear with no station in its recipe is left to the game, because the station rules
            // need one to match.
            return recipe != null && (recipe.m_craftingStation != null || recipe.m_repairStation != null);
        }

        // Damaged at all.
        internal static bool Worn(ItemDrop.ItemData item)
        {
            return item.m_durability < item.GetMaxDurability();
        }

        // Metallic: bars named in the "metal bars" setting among the recipe's resources, upgrades
        // not counted. False for a recipe whose resources are not known.
        internal static bool IsMetallic(Recipe recipe)
        {
            if (recipe == null || recipe.m_resources == null)
                return false;
            string text = Settings.MetalBars.Value ?? string.Empty;
            // The bar set is rebuilt only when the setting's string object changes, a reference
            // compare that avoids splitting on every call.
            if (!ReferenceEquals(text, barsText))
            {
                bars = Rules.Names(text);
                barsText = text;
            }
            // One shared list, cleared each time, so the method is not re-entrant.
            resources.Clear();
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null)
                    continue;
                resources.Add(new Resource(requirement.m_resItem.name, requirement.m_amount, requirement.m_amountPerLevel, requirement.m_upgraderResource));
            }
            return Rules.IsMetallic(resources, bars);
        }

        // The name of the item's dropped-item prefab; empty with none behind it.
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
        }

        // The kinds the item counts as, from the game's item type and skill.
        internal static GearKinds KindsOf(ItemDrop.ItemData item)
        {
            return Rules.KindsOf(item.m_shared.m_itemType, item.m_shared.m_skillType);
        }
        // One item's durability up by `gain`, capped at its maximum; the crafting skill raised for it
        // when the setting asks. True only when something changed.
        internal static bool Mend(Player player, ItemDrop.ItemData item, float gain)
        {
            float before = item.m_durability;
            float max = item.GetMaxDurability();
            // A negative gain counts as zero; e.g. 80 of 100 with gain 50 becomes 100, not 130.
            float after = Mathf.Min(max, before + Mathf.Max(0f, gain));
            if (after <= before)
                return false;
            item.m_durability = after;
            if (Settings.RaiseCrafting.Value && max > 0f)
                player.RaiseSkill(Skills.SkillType.Crafting, (after - before) / max);
            return true;
        }

        // Every repairable, worn item in the player's inventory that `covers` accepts, mended fully;
        // the count of items mended.
        internal static int MendAll(Player player, Func<ItemDrop.ItemData, Recipe, bool> covers)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null)
                return 0;
            int mended = 0;
            // A copy of the inventory's list, so the loop is not broken if mending changes the
            // inventory.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                Recipe recipe;
                if (!CanBeRepaired(item, out recipe) || !Worn(item) || !covers(item, recipe))
                    continue;
                // Mending by the full maximum, which Mend caps, always brings the item to full.
                if (Mend(player, item, item.GetMaxDurability()))
                    mended++;
            }
            return mended;
        }

        internal static string Items(int count)
        {
            return count == 1 ? "1 item" : count + " items";
        }

        static HashSet<string> bars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static string barsText;
        static readonly List<Resource> resources = new List<Resource>();
    }
}
