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
        public float m_durability = 100f;
        public int m_variant;
        /// <summary>Made with cheats (the console's spawning).</summary>
        public bool m_cheated;
        /// <summary>What mods keep on the item.</summary>
        public System.Collections.Generic.Dictionary<string, string> m_customData = new System.Collections.Generic.Dictionary<string, string>();

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;

        /// <summary>What one of it weighs.</summary>
        public float GetNonStackedWeight() => m_shared.m_weight;

        /// <summary>A copy of the item's own values; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new System.Collections.Generic.Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride = ItemType.None;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public int m_value;
            public bool m_questItem;
            public float m_weight = 1f;
            public bool m_useDurability;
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
