using System;
using System.Collections.Generic;
using System.Text;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// A saved loadout: its id and name, who saved it, its own favorites switch, and its items (food slots among
    /// them), in the order they were saved.
    /// </summary>
    internal sealed class Loadout
    {
        /// <summary>The longest id a loadout may have.</summary>
        private const int IdLength = 16;

        internal string Id = string.Empty;
        internal string Name = string.Empty;
        /// <summary>The player id of the character who saved it; 0 for a loadout read from a code.</summary>
        internal long SavedBy;
        internal string SavedByName = string.Empty;
        /// <summary>Null: the setting "Equip modes put away my favorites" decides.</summary>
        internal bool? FavouritesGo;
        internal readonly List<LoadoutItem> Items = new List<LoadoutItem>();

        /// <summary>How many of its items are food slots.</summary>
        internal int FoodSlots
        {
            get
            {
                int slots = 0;
                foreach (LoadoutItem item in Items) if (item.Food != null) slots++;
                return slots;
            }
        }

        /// <summary>A copy that shares nothing with this one.</summary>
        internal Loadout Clone()
        {
            Loadout copy = new Loadout
            {
                Id = Id,
                Name = Name,
                SavedBy = SavedBy,
                SavedByName = SavedByName,
                FavouritesGo = FavouritesGo,
            };
            foreach (LoadoutItem item in Items) copy.Items.Add(item.Clone());
            return copy;
        }

        /// <summary>A new id: sixteen lowercase hex digits.</summary>
        internal static string NewId(Random random)
        {
            byte[] bytes = new byte[IdLength / 2];
            random.NextBytes(bytes);
            StringBuilder id = new StringBuilder(IdLength);
            foreach (byte b in bytes) id.Append(b.ToString("x2"));
            return id.ToString();
        }

        /// <summary>Whether the text can be a loadout's id: letters, digits, '-' and '_', at most 32 of them.</summary>
        internal static bool IsId(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 2 * IdLength) return false;
            foreach (char c in text)
                if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_')) return false;
            return true;
        }
    }

    /// <summary>
    /// One item of a loadout, or one food slot (when <see cref="Food"/> is set): what it is, how many, where it
    /// sits and how it is worn.
    /// </summary>
    internal sealed class LoadoutItem
    {
        internal string Prefab = string.Empty;
        internal int Quality = 1;
        internal int Variant;
        internal int Count = 1;
        internal CellKind Cell;
        internal int Column;
        internal int RowsUp;
        internal string SlotId = string.Empty;
        internal WornAs Worn;
        internal long CrafterId;
        internal string CrafterName = string.Empty;
        /// <summary>The hash of its own custom data (Capture.DataOf); null when not known, as from a code.</summary>
        internal string Data;
        /// <summary>Whether a stand shows it; null: shown exactly when it is worn.</summary>
        internal bool? Shown;
        /// <summary>The food slot's rule, or null for an ordinary item.</summary>
        internal FoodRule Food;

        /// <summary>Whether a loadout stand shows it.</summary>
        internal bool Displayed => Shown ?? Worn != WornAs.None;

        internal LoadoutItem Clone()
        {
            LoadoutItem copy = (LoadoutItem)MemberwiseClone();
            copy.Food = Food?.Clone();
            return copy;
        }
    }

    /// <summary>How a loadout item is worn. The number is kept in share codes, so the order stays.</summary>
    internal enum WornAs { None = 0, RightHand, LeftHand, Helmet, Chest, Legs, Cape, Utility, Trinket, Ammo }

    /// <summary>What kind of place a loadout item is saved in. The names are kept in files.</summary>
    internal enum CellKind { None, Hotbar, FromBottom, Slot }

    /// <summary>A named slot of EquipmentAndQuickSlots and the cell it sits in.</summary>
    internal sealed class SlotCell
    {
        internal int X;
        internal int Y;
        internal bool Quick;
        internal bool Equipment;
    }

    /// <summary>What is put into a loadout's cell: an item by its prefab, and the template it is worn of.</summary>
    internal sealed class Putting
    {
        internal ItemDrop.ItemData Template;
        internal string Prefab;
        internal int Quality = 1;
        internal int Variant;
        internal int Count = 1;
    }

    /// <summary>A food and what it gives.</summary>
    internal sealed class FoodInfo
    {
        internal string Prefab;
        internal ItemDrop.ItemData Template;
        internal float Health;
        internal float Stamina;
        internal float Eitr;
    }
}
