namespace DrareVex.Chests
{
    /// <summary>What the stacking rules ask of items and of the player's inventory.</summary>
    internal static class StackItems
    {
        internal static bool IsTrophy(ItemDrop.ItemData item)
            => item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;

        /// <summary>How many rows of the player's inventory are the game's own; rows past these belong to mods that add slots.</summary>
        internal static int GameRows(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            return inventory != null ? inventory.GetHeight() : 0;
        }
    }
}
