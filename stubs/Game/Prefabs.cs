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
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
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
    /// <summary>The places food cooks in, one item each.</summary>
    public Transform[] m_slots = new Transform[0];
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
}

public class Turret : MonoBehaviour
{
    [Serializable]
    public struct AmmoType
    {
        public ItemDrop m_ammo;
    }
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 10;

    /// <summary>A trophy that, set in the turret, makes it shoot only at that trophy's creature.</summary>
    [Serializable]
    public struct TrophyTarget
    {
        public ItemDrop m_item;
    }
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();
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

public class Tameable : MonoBehaviour
{
    public ItemDrop m_saddleItem;
}

/// <summary>The obliterator: a container whose contents are destroyed, each kind that has a rule turned into its result, anything else into its default result.</summary>
public class Incinerator : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    [Serializable]
    public class IncineratorConversion
    {
        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
    }

    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
}

/// <summary>An armor stand: slots, each taking items of its types.</summary>
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        public Switch m_switch;
        public VisSlot m_slot;
    }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    [Serializable]
    public class ArmorStandSupport
    {
        public List<ItemDrop> m_items = new List<ItemDrop>();
        public List<GameObject> m_supports = new List<GameObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? item.m_shared.m_attachOverride : item.m_shared.m_itemType;
        return slot.m_supportedTypes.Contains(type);
    }

    // Each slot is a switch, shown in a slot of the stand's figure; its items are kept in its record under
    // "<slot>_item" (the prefab's hash), "_variant" and "_itemData", with a pose, and its supports are props shown
    // while an item they hold up is on it. Its owner answers its calls: giving the stand to a player who asks for
    // it, showing an item in a slot, and turning it to a pose. E at one of its slots takes every item off it onto
    // the ground.
    public string m_name = "$piece_armorstand";
    public List<ArmorStandSupport> m_supports = new List<ArmorStandSupport>();
    public ZNetView m_netViewOverride;
    public VisEquipment m_visEquipment;
    public int m_poseCount = 15;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
        m_nview.Register<int>("RPC_SetPose", RPC_SetPose);
        foreach (ArmorStandSlot slot in m_slots)
            if (slot.m_switch != null) slot.m_switch.m_onUse = UseItem;
    }

    /// <summary>Another player asks for the stand: its owner gives it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender);
    }

    /// <summary>Shows an item (by its prefab's hash; 0: none) in a place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetVisualItem(long sender, int index, int hash, int variant)
    {
        if (index < 0 || index >= m_slots.Count || m_visEquipment == null) return;
        m_visEquipment.SetItem(m_slots[index].m_slot, hash, variant);
        UpdateSupports();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetPose(long sender, int pose)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_pose, pose);
    }

    /// <summary>E at a place: every item comes off the stand onto the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || !m_nview.IsOwner()) return false;
        bool any = false;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Count; i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetInt(i + "_item")) : null;
            if (prefab == null) continue;
            ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, transform.position + Vector3.up, Quaternion.identity);
            zdo.Set(i + "_item", 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", i, 0, 0);
            any = true;
        }
        return any;
    }

    /// <summary>Shows each support while an item it holds up is on the stand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupports()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        foreach (ArmorStandSupport support in m_supports)
        {
            bool on = false;
            for (int i = 0; i < m_slots.Count && !on; i++)
            {
                int hash = m_nview.GetZDO().GetInt(i + "_item");
                foreach (ItemDrop item in support.m_items)
                    on |= item != null && hash != 0 && Utils.GetPrefabName(item.gameObject).GetStableHashCode() == hash;
            }
            foreach (GameObject prop in support.m_supports)
                if (prop != null) prop.SetActive(on);
        }
    }
}
