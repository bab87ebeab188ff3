using System;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Equip
{
    /// <summary>Whether a piece of gear counts as one, planning included, so the plan and the doing share a meaning.</summary>
    internal static class Matching
    {
        /// <summary>Can this item type be worn or wielded; ammo, tools and torches as the rules say.</summary>
        internal static bool IsGear(ItemDrop.ItemData.ItemType type, EquipRules rules)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return rules.AmmoIsGear;
                case ItemDrop.ItemData.ItemType.Tool:
                    return rules.ToolsAreGear;
                case ItemDrop.ItemData.ItemType.Torch:
                    return rules.TorchesAreGear;
                default:
                    return false;
            }
        }

        /// <summary>Whether a quality answers the saved one under a rule.</summary>
        internal static bool QualityOk(int have, int saved, GearQuality rule)
        {
            switch (rule)
            {
                case GearQuality.Exact: return have == saved;
                case GearQuality.Any: return true;
                default: return have >= saved;
            }
        }

        /// <summary>
        /// Whether an item answers a cell: its kind is settled by the caller, and these are the finer splits a
        /// loadout remembers when given. Planning asks exactly what doing asks, so results agree.
        /// </summary>
        internal static bool Answers(ItemDrop.ItemData item, LoadoutItem want, EquipRules rules)
        {
            // Quality is checked only for items that come in more than one quality.
            var quality = item.m_shared.m_maxQuality > 1;
            // Who crafted an item is the same kind of split as how good it is: taking another's
            // work when asked for an exact item would not put back what was asked for.
            var exactItem = rules.ExactItem && Single(item);
            if (quality)
            {
                // An exact request always asks for the same quality; a stack is held to its exact
                // quality too.
                var need = exactItem ? GearQuality.Exact : StackableOrGear(item, rules);
                if (!QualityOk(item.m_quality, want.Quality, need)) return false;
            }
            if ((rules.MatchStyle || exactItem)
                && item.m_shared.m_variants > 1 && item.m_variant != want.Variant) return false;
            // A crafter id of zero means the loadout remembered no crafter, so any crafter passes.
            if (exactItem && want.CrafterId != 0L
                && (item.m_crafterID != want.CrafterId || (item.m_crafterName ?? string.Empty) != want.CrafterName)) return false;
            // Data is compared as strings, so any difference in the stored text counts as a
            // different item.
            if (exactItem && want.Data != null && Capture.DataOf(item) != want.Data) return false;
            return true;
        }

        /// <summary>Stacks are all of one kind, so quality meaningfully applies only to single-size items.</summary>
        private static GearQuality StackableOrGear(ItemDrop.ItemData item, EquipRules rules)
        {
            // Any item stacking above one is matched on exact quality whatever the rule.
            return Single(item) ? rules.Quality : GearQuality.Exact;
        }

        internal static bool Single(ItemDrop.ItemData item)
        {
            return item.m_shared.m_maxStackSize <= 1;
        }

        internal static bool Broken(ItemDrop.ItemData item)
        {
            return item.m_shared.m_useDurability && item.m_durability <= 0f;
        }

        /// <summary>
        /// The one ordering a question and the plan agree to: usable before broken, then quality, then wear by
        /// the rules' preference.
        /// </summary>
        internal static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b, EquipRules rules)
        {
            var broken = Broken(a);
            var otherBroken = Broken(b);
            // Broken items always sort after usable ones, before quality and wear are looked at.
            if (broken != otherBroken) return broken ? 1 : -1;
            // Higher quality sorts first unless quality must match exactly, when it is not a
            // preference.
            if (rules.Quality != GearQuality.Exact && a.m_quality != b.m_quality) return b.m_quality.CompareTo(a.m_quality);
            var hurt = Worn(a);
            var otherHurt = Worn(b);
            // Preferring newest sorts the least worn first; any other preference sorts the most
            // worn first.
            if (hurt != otherHurt) return rules.Prefer == PreferCopy.LeastWorn ? hurt.CompareTo(otherHurt) : otherHurt.CompareTo(hurt);
            return 0;
        }

        /// <summary>Fraction of durability missing; zero for items without durability.</summary>
        internal static float Worn(ItemDrop.ItemData item)
        {
            if (!item.m_shared.m_useDurability) return 0f;
            var max = item.GetMaxDurability();
            // A zero or negative maximum counts as unworn instead of dividing by it.
            return max > 0f ? 1f - Mathf.Clamp01(item.m_durability / max) : 0f;
        }

        /// <summary>
        /// Whether a piece of gear can be worn in the spot a slot names. Hands take what can be held there;
        /// every other spot takes only the type the game puts there.
        /// </summary>
        internal static bool WornFits(WornAs worn, ItemDrop.ItemData.ItemType type)
        {
            switch (worn)
            {
                case WornAs.None: return true;
                case WornAs.RightHand:
                    return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch;
                case WornAs.LeftHand:
                    return type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Bow
                        || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Torch;
                // Hand-only types such as weapons give None here and so never fit a body spot.
                default: return BodyPlace(type) == worn;
            }
        }

        /// <summary>Where the game puts an item it is worn for, when it has one.</summary>
        internal static WornAs BodyPlace(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return WornAs.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return WornAs.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return WornAs.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return WornAs.Cape;
                case ItemDrop.ItemData.ItemType.Utility: return WornAs.Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return WornAs.Trinket;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return WornAs.Ammo;
                default: return WornAs.None;
            }
        }
    }
}
