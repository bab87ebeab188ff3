// Stand-in for EquipmentAndQuickSlots, another mod: it gives the local player's inventory two rows of its own under
// the game's four, one of gear slots (helmet, chest, legs, cape, belt) and one of quick slots, and tells other mods
// through its public interface how many rows the game's inventory shows and where each of its slots is. Only what
// the pack reaches.
using System.Collections.Generic;
using System.Text;
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin(Guid, "Equipment and Quick Slots", "2.1.0")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.equipmentandquickslots";

        /// <summary>The rows the game's own inventory shows; the mod's rows come under them.</summary>
        public const int VisibleRows = 4;

        /// <summary>The mod's slots: id, cell, whether it is a quick slot or a gear slot.</summary>
        public static readonly List<(string Id, int X, int Y, bool Quick)> Slots = new List<(string, int, int, bool)>
        {
            ("Helmet", 0, 4, false), ("Chest", 1, 4, false), ("Legs", 2, 4, false), ("Shoulder", 3, 4, false), ("Utility", 4, 4, false),
            ("Quick1", 0, 5, true), ("Quick2", 1, 5, true), ("Quick3", 2, 5, true),
        };

        /// <summary>The local player's inventory gets the mod's two rows.</summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.GetInventory().m_height < VisibleRows + 2) player.GetInventory().m_height = VisibleRows + 2;
        }
    }

    /// <summary>The mod's public interface, answering in JSON.</summary>
    public static class API
    {
        public static int GetVisibleRows() => EquipmentAndQuickSlots.VisibleRows;

        public static string GetSlotIdsJson()
        {
            List<string> ids = EquipmentAndQuickSlots.Slots.ConvertAll(slot => "\"" + slot.Id + "\"");
            return "[" + string.Join(",", ids) + "]";
        }

        public static string GetSlotInfoJson(string id)
        {
            foreach (var slot in EquipmentAndQuickSlots.Slots)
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
