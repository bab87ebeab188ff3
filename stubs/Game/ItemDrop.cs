// Stand-in for the game's item component: a dropped or held item and its data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        /// <summary>The world level the item was made at.</summary>
        public int m_worldLevel;

        /// <summary>A copy of the item, sharing what all items of its kind share.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        /// <summary>The pieces a building tool offers; null for any other item.</summary>
        public PieceTable m_buildPieces;
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Drops that many of the item into the world at the point.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}
