// Stand-in for EquipmentAndQuickSlots, another mod: it gives the local player's inventory two rows of its own under
// the game's four, one of gear slots (helmet, chest, legs, cape, belt) and one of quick slots, puts what the player
// wears into its gear slot, uses what sits in a quick slot when that slot's key goes down, and tells other mods
// through its public interface how many rows the game's inventory shows and where each of its slots is. Only what
// the pack reaches.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin(Guid, "Equipment and Quick Slots", "2.1.0")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.equipmentandquickslots";

        /// <summary>The rows the game's own inventory shows; the mod's rows come under them.</summary>
        public const int VisibleRows = 4;

        /// <summary>
        /// The local player's inventory gets the mod's two rows; each gear slot holds what is worn there (anything
        /// else in it goes to the first free cell of the game's rows), and a quick slot's key uses its item.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory.m_height < VisibleRows + 2) inventory.m_height = VisibleRows + 2;
            foreach (Slots.Slot slot in Slots.All)
            {
                ItemDrop.ItemData there = inventory.GetItemAt(slot.X, slot.Y);
                if (slot.Quick)
                {
                    if (there != null && slot.IsShortcutDown()) player.UseItem(inventory, there, false);
                    continue;
                }
                ItemDrop.ItemData worn = Worn(player, slot.Id);
                if (there != null && there != worn && FreeCell(inventory, out Vector2i free)) there.m_gridPos = free;
                if (worn != null && inventory.ContainsItem(worn) && inventory.GetItemAt(slot.X, slot.Y) == null) worn.m_gridPos = new Vector2i(slot.X, slot.Y);
            }
        }

        private static ItemDrop.ItemData Worn(Player player, string slot)
        {
            switch (slot)
            {
                case "Helmet": return player.m_helmetItem;
                case "Chest": return player.m_chestItem;
                case "Legs": return player.m_legItem;
                case "Shoulder": return player.m_shoulderItem;
                default: return player.m_utilityItem;
            }
        }

        /// <summary>The first empty cell of the game's own rows.</summary>
        private static bool FreeCell(Inventory inventory, out Vector2i cell)
        {
            for (int y = 0; y < VisibleRows; y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null) { cell = new Vector2i(x, y); return true; }
            cell = default;
            return false;
        }
    }

    /// <summary>The mod's slots.</summary>
    public static class Slots
    {
        /// <summary>One slot: its id, its cell, whether it is a quick slot (with a key) or a gear slot.</summary>
        public class Slot
        {
            public string Id;
            public int X, Y;
            public bool Quick;
            public KeyboardShortcut Shortcut;

            public KeyboardShortcut GetShortcut() => Shortcut;

            /// <summary>Its key went down this frame with its own modifiers held (other keys held don't matter).</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool IsShortcutDown() => Shortcut.MainKey != KeyCode.None && Input.GetKeyDown(Shortcut.MainKey) && Shortcut.Modifiers.All(Input.GetKey);

            /// <summary>Its key is held with its own modifiers.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool IsShortcutPressed() => Shortcut.MainKey != KeyCode.None && Input.GetKey(Shortcut.MainKey) && Shortcut.Modifiers.All(Input.GetKey);
        }

        public static readonly List<Slot> All = new List<Slot>
        {
            Gear("Helmet", 0), Gear("Chest", 1), Gear("Legs", 2), Gear("Shoulder", 3), Gear("Utility", 4),
            Quick("Quick1", 0, KeyCode.Z), Quick("Quick2", 1, KeyCode.V), Quick("Quick3", 2, KeyCode.B),
        };

        private static Slot Gear(string id, int x) => new Slot { Id = id, X = x, Y = EquipmentAndQuickSlots.VisibleRows };

        private static Slot Quick(string id, int x, KeyCode key)
            => new Slot { Id = id, X = x, Y = EquipmentAndQuickSlots.VisibleRows + 1, Quick = true, Shortcut = new KeyboardShortcut(key) };
    }

    /// <summary>The mod's public interface, answering in JSON.</summary>
    public static class API
    {
        public static int GetVisibleRows() => EquipmentAndQuickSlots.VisibleRows;

        public static string GetSlotIdsJson()
        {
            List<string> ids = Slots.All.ConvertAll(slot => "\"" + slot.Id + "\"");
            return "[" + string.Join(",", ids) + "]";
        }

        public static string GetSlotInfoJson(string id)
        {
            foreach (Slots.Slot slot in Slots.All)
            {
                if (slot.Id != id) continue;
                return new StringBuilder("{").Append("\"id\":\"").Append(slot.Id).Append("\",\"active\":true,\"gridX\":").Append(slot.X)
                    .Append(",\"gridY\":").Append(slot.Y).Append(",\"isQuickSlot\":").Append(slot.Quick ? "true" : "false")
                    .Append(",\"isEquipmentSlot\":").Append(slot.Quick ? "false" : "true").Append('}').ToString();
            }
            return null;
        }
    }
}
