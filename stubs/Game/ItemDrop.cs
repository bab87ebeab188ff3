// Stand-in for the game's item component: a dropped or held item and its data, and dropping items into the world.
using UnityEngine;

public class ItemDrop : MonoBehaviour, Interactable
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
            public ItemDrop.ItemData.AiTarget m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public float m_maxDurability = 100f;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }
        public float m_durability = 100f;
        public float m_lastAttackTime;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public bool HavePrimaryAttack() => m_shared.m_attack != null;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;

        /// <summary>Writes the item into an inventory's record: its prefab, stack, wear, cell, quality and world level.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_worldLevel);
        }

        /// <summary>Reads one item back from a record in that form: the hash of its prefab, and the item.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            ItemData item = new ItemData();
            int prefab = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            GameObject known = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = known != null ? known.GetComponent<ItemDrop>() : null;
            if (drop != null) { item.m_shared = drop.m_itemData.m_shared; item.m_dropPrefab = known; }
            return (prefab, item);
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
    /// <summary>Whether walking over it picks it up.</summary>
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    /// <summary>When it was dropped, in the world's seconds.</summary>
    public double m_spawnTime;
    /// <summary>Seconds a loose item lies before it may despawn.</summary>
    public const double DespawnAfter = 3600.0;
    private ZNetView m_nview;

    /// <summary>Its stack and the like, from its record.</summary>
    public void Load()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
    }

    private void Save()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
        m_nview.GetZDO().Set(ZDOVars.s_quality, m_itemData.m_quality);
    }

    public void SetStack(int stack) { m_itemData.m_stack = stack; Save(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetQuality(int quality) { m_itemData.m_quality = quality; Save(); }

    /// <summary>Takes one off the stack; the last one takes the item out of the world. True when there was one.</summary>
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 0) return false;
        SetStack(m_itemData.m_stack - 1);
        if (m_itemData.m_stack <= 0) Destroy(gameObject);
        return true;
    }

    /// <summary>A piece placed in the world as an item, such as a placed egg or a trophy on display.</summary>
    public bool IsPiece() => GetComponent<Piece>() != null;

    /// <summary>Whether it lies in tar.</summary>
    public bool InTar() => false;

    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() || !m_nview.GetZDO().HasOwner();

    /// <summary>Into the character's inventory as far as it fits; what is taken goes from the world.</summary>
    public void Pickup(Humanoid character)
    {
        Inventory inventory = character.GetInventory();
        if (inventory == null || !inventory.AddItem(m_itemData)) return;
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    /// <summary>Nothing is used on an item lying about.</summary>
public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

/// <summary>E on the item: the player picks it up.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Load();
        Pickup(character);
        return true;
    }

    /// <summary>Now and then: an old loose item nobody is near goes.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TimedDestruction()
    {
        if (!m_autoDestroy || IsPiece() || ZNet.instance == null) return;
        if (ZNet.instance.GetTimeSeconds() - m_spawnTime > DespawnAfter && !Player.IsPlayerInRange(transform.position, 25f)) Destroy(gameObject);
    }

    private void Start()
    {
        if (ZNet.instance != null && m_spawnTime == 0) m_spawnTime = ZNet.instance.GetTimeSeconds();
        InvokeRepeating("TimedDestruction", 60f, 60f);
    }
}
