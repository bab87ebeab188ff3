// Stand-in for the parts the game's prefabs are made of: stations and their conversions, creature drops and
// tameness, and the armor stand, each with the fields the pack reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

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
