// Stand-in for the parts the game's prefabs are made of: stations and their conversions, creature drops and
// tameness, and the armor stand, each with the fields the pack reads. The stations take what the player adds with E
// (Smelter.OnAddOre and the like, as their switches call them): each keeps what it holds in its record, changed
// through its calls (RPC_AddOre, RPC_AddFuel, ...) on the owner's game; nothing is smelted, cooked or fired.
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
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private int GetQueueSize() => m_nview.GetZDO().GetInt("queued");
    /// <summary>The ore waiting, by prefab name, in the order it went in.</summary>
    public string GetQueuedOre(int index) => m_nview.GetZDO().GetString("item" + index);
    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    private bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    private void RPC_AddOre(long sender, string name)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt("queued");
        zdo.Set("item" + queued, name);
        zdo.Set("queued", queued + 1);
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);

    /// <summary>E on the ore slot: one of the given item, or of the first ore the player carries, goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = user.GetInventory().GetAllItems().Find(held => IsItemAllowed(PrefabOf(held)));
        if (item == null || !IsItemAllowed(PrefabOf(item))) { Message(user, "$msg_noprocessableitems"); return false; }
        if (GetQueueSize() >= m_maxOre) { Message(user, "$msg_itsfull"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddOre", PrefabOf(item));
        return true;
    }

    /// <summary>E on the fuel slot: one fuel goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = user.GetInventory().GetAllItems().Find(held => held.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name);
        if (item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) { Message(user, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        if (GetFuel() > m_maxFuel - 1) { Message(user, "$msg_itsfull"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_additem (" + GetQueueSize() + "/" + m_maxOre + ")";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_addfuel (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";

    internal static string PrefabOf(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
    internal static void Message(Humanoid user, string text) => (user as Player)?.Message(MessageHud.MessageType.Center, text);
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
    public enum Status { Empty, Fermenting, Exposed, Ready }
    private ZNetView m_nview;
    private bool m_hasRoof;
    private bool m_exposed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
    }

    /// <summary>What it ferments, by the prefab name of what went in, or empty.</summary>
    public string GetContent() => m_nview.GetZDO().GetString("Content");

    private Status GetStatus() => GetContent().Length == 0 ? Status.Empty : m_exposed ? Status.Exposed : Status.Fermenting;

    /// <summary>Looks at its cover again: the stand-in world has no weather, so a fermenter is always under a roof.</summary>
    private void UpdateCover(float dt, bool forceUpdate)
    {
        m_hasRoof = true;
        m_exposed = false;
    }

    private void RPC_AddItem(long sender, int prefabHash, bool cheated)
    {
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == prefabHash);
        if (conversion != null && GetStatus() == Status.Empty) m_nview.GetZDO().Set("Content", conversion.m_from.gameObject.name);
    }

    /// <summary>E: an empty fermenter takes one of the first thing the player carries that it ferments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        UpdateCover(0f, true);
        if (GetStatus() != Status.Empty) return false;
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(held => m_conversion.Exists(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == held.m_shared.m_name));
        if (item == null) { Smelter.Message(user, "$msg_noprocessableitems"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", Smelter.PrefabOf(item).GetStableHashCode(), item.m_cheated);
        return true;
    }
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
    /// <summary>Items that can't go on together with these.</summary>
    [Serializable]
    public class ItemMessage
    {
        public ItemDrop m_item;
    }
    public List<ItemMessage> m_incompatibleItems = new List<ItemMessage>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public bool m_requireFire;
    public bool m_useFuel;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    /// <summary>What a slot holds, by prefab name, or empty.</summary>
    public string GetSlot(int slot) => m_nview.GetZDO().GetString("slot" + slot);
    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    private bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    /// <summary>Whether a slot holds what the station makes.</summary>
    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_conversion.Exists(c => c.m_to != null && c.m_to.gameObject.name == GetSlot(i))) return true;
        return false;
    }

    /// <summary>Whether a burning fire stands under it.</summary>
    private bool IsFireLit() => Fireplace.s_fires.Exists(fire => fire != null && fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 2f);

    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetSlot(i).Length == 0) { m_nview.GetZDO().Set("slot" + i, itemName); return; }
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);

    /// <summary>E: one of the first thing the player carries that it cooks goes on a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        if (m_requireFire && !IsFireLit()) { Smelter.Message(user, "$msg_needfire"); return false; }
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(held => IsItemAllowed(Smelter.PrefabOf(held)));
        if (item == null) { Smelter.Message(user, "$msg_nocookitems"); return false; }
        int free = 0;
        for (int i = 0; i < m_slots.Length; i++) if (GetSlot(i).Length == 0) free++;
        if (free == 0) { Smelter.Message(user, "$msg_itsfull"); return false; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", Smelter.PrefabOf(item), item.m_cheated);
        return true;
    }

    /// <summary>E on an oven's fuel: one fuel goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = user.GetInventory().GetAllItems().Find(held => held.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name);
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverFuelSwitch() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_addfuel (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);

    /// <summary>E: one of the first fuel the player carries goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = user.GetInventory().GetAllItems().Find(held => m_fuelItems.Exists(fuel => fuel != null && fuel.m_itemData.m_shared.m_name == held.m_shared.m_name));
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_shieldgenerator_add (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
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
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt("ammo");
    /// <summary>The prefab name of the ammo loaded.</summary>
    public string GetAmmoType() => m_nview.GetZDO().GetString("ammoType");
    private bool IsItemAllowed(string itemName) => m_allowedAmmo.Exists(ammo => ammo.m_ammo != null && ammo.m_ammo.gameObject.name == itemName);

    private void RPC_AddAmmo(long sender, string name)
    {
        if (GetAmmo() > 0 && GetAmmoType() != name) return;
        m_nview.GetZDO().Set("ammoType", name);
        m_nview.GetZDO().Set("ammo", GetAmmo() + 1);
    }

    /// <summary>E: one of the ammo the player carries (of the kind loaded, if any) goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = user.GetInventory().GetAllItems().Find(held => IsItemAllowed(Smelter.PrefabOf(held)) && (GetAmmo() == 0 || Smelter.PrefabOf(held) == GetAmmoType()));
        if (item == null || GetAmmo() >= m_maxAmmo) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddAmmo", Smelter.PrefabOf(item));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo (" + GetAmmo() + "/" + m_maxAmmo + ")";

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
