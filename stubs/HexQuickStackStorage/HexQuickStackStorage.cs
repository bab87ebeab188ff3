// Stand-in for HexQuickStackStorage, another mod that Reserve Stock narrows: its plug-in, its quick stack into the
// chests around the player (each chest first asked whether it may be used) and its stacking into one chest, where
// the carried stacks below the hotbar that the chest already holds go in. Only what the pack reaches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace HexQuickStackStorage
{
    [BepInPlugin(Guid, "HexQuickStackStorage", "1.0.0")]
    public class HexPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.hex.quickstackstorage";

        /// <summary>Its quick stack: into every chest within <paramref name="range"/> that may be used; how many items went.</summary>
        public static int QuickStack(Player player, float range)
        {
            int moved = 0;
            foreach (Container chest in Object.FindObjectsOfType<Container>())
                if (Vector3.Distance(chest.transform.position, player.transform.position) <= range && CanUseContainer(chest, player))
                    moved += QuickStackOne(player, chest);
            return moved;
        }

        /// <summary>Whether its quick stack may use the chest: one nobody has open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanUseContainer(Container container, Player player) => container != null && !container.IsInUse();

        /// <summary>Stacks into one chest what the player carries below the hotbar that the chest already holds; how many went.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int QuickStackOne(Player player, Container container)
        {
            Inventory into = container.GetInventory(), from = player.GetInventory();
            int moved = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                if (item.m_gridPos.y == 0 || item.m_equipped || !into.ContainsItemByName(item.m_shared.m_name)) continue;
                int before = into.CountItems(item.m_shared.m_name);
                into.AddItem(item.Clone());
                int arrived = into.CountItems(item.m_shared.m_name) - before;
                if (arrived > 0) from.RemoveItem(item, arrived);
                moved += arrived;
            }
            return moved;
        }
    }
}
