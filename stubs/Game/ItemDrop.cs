// Stand-in for the game's item component: a dropped or held item and its data, and dropping items into the world.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        /// <summary>The cell the item sits in, in its inventory.</summary>
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy of the item's own values; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>What the stack weighs, or a stack of <paramref name="stack"/> of it.</summary>
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);

        /// <summary>Of one kind with the other: the same item, quality and world level, so the two stack together.</summary>
        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft
                || type == ItemType.Bow || type == ItemType.Torch || type == ItemType.Attach_Atgeir;
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            /// <summary>The downloadable content the item comes with; empty for the game's own.</summary>
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride = ItemType.None;
            public int m_maxStackSize = 1;
            /// <summary>What one of it weighs.</summary>
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public int m_value;
            public bool m_questItem;
        }
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Every item lying in the world, dropped or placed.</summary>
    public static readonly System.Collections.Generic.List<ItemDrop> s_instances = new System.Collections.Generic.List<ItemDrop>();

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Drops <paramref name="amount"/> of the item into the world at a place.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}
