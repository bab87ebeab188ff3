// Stand-in for the game's prefab databases and the parts prefabs are made of: ObjectDB holds the item prefabs,
// ZNetScene every networked prefab; pieces, build tables, stations and their conversions, creature drops and
// tameness, terrain tools, biomes, and the item and armor stands, each with the fields the pack reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    /// <summary>The first item prefab whose item has that shared name.</summary>
    public GameObject GetItemPrefabByShared(string sharedName)
        => m_items.Find(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == sharedName);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class Piece : MonoBehaviour
{
    /// <summary>The comfort groups a piece can be in; a piece counts once per group.</summary>
    public enum ComfortGroup { None, Carpet }
    public string m_name = "";
    public ComfortGroup m_comfortGroup;
    public string m_description = "";
    public Sprite m_icon;
    public bool m_repairPiece;
    public bool m_removePiece;

    /// <summary>The player id of whoever built it, kept in its record.</summary>
    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator) ?? 0L;
    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class TerrainOp : MonoBehaviour { }

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
}

public class Turret : MonoBehaviour
{
    [Serializable]
    public struct AmmoType
    {
        public ItemDrop m_ammo;
    }
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
    public List<Drop> m_drops = new List<Drop>();
}

public class Tameable : MonoBehaviour { }

/// <summary>The obliterator: a container whose contents are destroyed.</summary>
public class Incinerator : MonoBehaviour { }

/// <summary>A stand that holds one item, on a wall or on the floor.</summary>
public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum Orientation { Flat = 1, Wall = 2 }
    public Orientation m_orientationType = Orientation.Wall;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public bool m_autoAttach;
    public bool m_canBeRemoved = true;
    public StatusEffect m_guardianPower;

    /// <summary>Whether the item may hang here: not refused, and listed by name or by type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAttach(ItemDrop.ItemData item)
    {
        string name = item.m_shared.m_name;
        if (m_unsupportedItems.Exists(d => d != null && d.m_itemData.m_shared.m_name == name)) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Exists(d => d != null && d.m_itemData.m_shared.m_name == name)) return false;
        return m_supportedTypes.Contains(item.m_shared.m_itemType);
    }
}

/// <summary>An armor stand: slots, each taking items of its types.</summary>
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? item.m_shared.m_attachOverride : item.m_shared.m_itemType;
        return slot.m_supportedTypes.Contains(type);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}
