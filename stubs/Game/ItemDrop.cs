// Stand-in for the game's item component: a dropped or held item and its data, and dropping items into the world.
using UnityEngine;

public class ItemDrop : MonoBehaviour, Interactable
{
    [System.Serializable]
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
        /// <summary>Whether it came from a cheat.</summary>
        public bool m_cheated;
        /// <summary>Its style, among its kind's variants.</summary>
        public int m_variant;
        public float m_durability = 100f;
        /// <summary>Who made it.</summary>
        public long m_crafterID;
        public string m_crafterName = "";
        /// <summary>Other mods' values kept on the item.</summary>
        public System.Collections.Generic.Dictionary<string, string> m_customData = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>The cell the item sits in, in its inventory.</summary>
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>What one of it weighs.</summary>
        public float GetNonStackedWeight() => m_shared.m_weight;

        /// <summary>A copy of the item's own values; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new System.Collections.Generic.Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Whether it is worn or held: gear, weapons, tools, torches and ammo.</summary>
        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft: case ItemType.Bow:
                case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder:
                case ItemType.Utility: case ItemType.Trinket: case ItemType.Tool: case ItemType.Torch: case ItemType.Ammo:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The picture of its style.</summary>
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        /// <summary>Its durability when new, more at each quality above the first.</summary>
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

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

        [System.Serializable]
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
            /// <summary>How many styles it comes in.</summary>
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            /// <summary>What wearing it does to the wearer, or nothing.</summary>
            public StatusEffect m_equipStatusEffect;
            /// <summary>Seconds the game's queue takes to put it on.</summary>
            public float m_equipDuration = 1f;
            /// <summary>The skill using the item trains.</summary>
            public Skills.SkillType m_skillType;
            public bool m_canBeReparied = true;
            public ItemDrop.ItemData.AiTarget m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }
        public float m_lastAttackTime;

        public bool HavePrimaryAttack() => m_shared.m_attack != null;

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
    /// <summary>Whether the game picks it up by itself when walked over; false for what a player dropped on purpose.</summary>
    public bool m_autoPickup = true;
    private ZNetView m_nview;

    /// <summary>Every item lying in the world, dropped or placed.</summary>
    public static readonly System.Collections.Generic.List<ItemDrop> s_instances = new System.Collections.Generic.List<ItemDrop>();

    /// <summary>An item made in the world notes when it was made, on its owner's game, and hears asks for it.</summary>
    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        m_nview.Register<long>("RPC_RequestOwn", RPC_RequestOwn);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Another game asks to look after the item (to pick it up): its owner hands it over; any other game only writes the ask in its log.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_RequestOwn(long sender, long uid)
    {
        ZLog.Log("Player " + uid + " wants to pick up " + gameObject.name);
        if (!m_nview.IsOwner())
        {
            ZLog.Log("  but this game doesn't look after it");
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
    }

    /// <summary>Whether it is part of a built piece (an item placed as decoration), not a loose item.</summary>
    public bool IsPiece() => GetComponent<Piece>() != null;

    public bool InTar()
    {
        Floating floating = GetComponent<Floating>();
        return floating != null && floating.HaveLiquidLevel() && floating.IsInTar();
    }

    /// <summary>A new item made in the world: the world's level, and whether it came from a cheat.</summary>
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        if (item == null) return;
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.m_itemData.m_cheated = cheated;
    }

    public static void OnCreateNew(GameObject go, bool cheated) => OnCreateNew(go != null ? go.GetComponent<ItemDrop>() : null, cheated);

    /// <summary>Keeps the item's own values in a record, under the item's index ("&lt;index&gt;_itemData").</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        ZPackage package = new ZPackage();
        package.Write(item.m_durability);
        package.Write(item.m_stack);
        package.Write(item.m_quality);
        package.Write(item.m_variant);
        package.Write(item.m_crafterID);
        package.Write(item.m_crafterName);
        package.Write(item.m_worldLevel);
        package.Write(item.m_customData.Count);
        foreach (System.Collections.Generic.KeyValuePair<string, string> pair in item.m_customData)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }
        zdo.Set(index + "_itemData", package.GetArray());
    }

    /// <summary>Reads the item's own values back from a record, as SaveToZDO kept them.</summary>
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        byte[] data = zdo.GetByteArray(index + "_itemData");
        if (data == null || data.Length == 0) return;
        ZPackage package = new ZPackage(data);
        item.m_durability = package.ReadSingle();
        item.m_stack = package.ReadInt();
        item.m_quality = package.ReadInt();
        item.m_variant = package.ReadInt();
        item.m_crafterID = package.ReadLong();
        item.m_crafterName = package.ReadString();
        item.m_worldLevel = package.ReadInt();
        item.m_customData.Clear();
        for (int count = package.ReadInt(); count > 0; count--) item.m_customData[package.ReadString()] = package.ReadString();
    }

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

    public bool m_autoDestroy = true;
    /// <summary>Seconds a loose item lies before it may despawn.</summary>
    public const double DespawnAfter = 3600.0;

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

    /// <summary>Now and then on its owner's game: an old loose item nobody is near goes; its age is from when its record notes it was made.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TimedDestruction()
    {
        if (!m_autoDestroy || IsPiece() || ZNet.instance == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        double age = (ZNet.instance.GetTime() - new System.DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L))).TotalSeconds;
        if (age > DespawnAfter && !Player.IsPlayerInRange(transform.position, 25f)) Destroy(gameObject);
    }

    private void Start() => InvokeRepeating("TimedDestruction", 60f, 60f);

    /// <summary>
    /// A dropped item joins a stack of the same item lying within a few meters, as far as that stack has room. The
    /// stand-in calls it from nowhere: its items lying on the ground stay apart.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || other == null || m_itemData.m_stack <= 0) continue;
            ItemData there = other.m_itemData;
            if (there.m_shared.m_name != m_itemData.m_shared.m_name || there.m_quality != m_itemData.m_quality
                || Vector3.Distance(other.transform.position, transform.position) > 4f) continue;
            int move = Mathf.Min(there.m_shared.m_maxStackSize - there.m_stack, m_itemData.m_stack);
            if (move <= 0) continue;
            other.SetStack(there.m_stack + move);
            SetStack(m_itemData.m_stack - move);
        }
        if (m_itemData.m_stack <= 0) Destroy(gameObject);
    }
}
