// Stand-in for the parts the game's prefabs are made of: stations and their conversions, creature drops and
// tameness, and the armor stand, each with the fields the pack reads. The stations keep their state in their ZDO,
// take what their messages bring (ore, fuel, food, ammo) on their owner's game, and the player's use key puts in
// what the player carries; a cooking station cooks its slots by the world's clock over a burning fire or its fuel.
using System;
using System.Collections.Generic;
using System.Linq;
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
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    /// <summary>Whether what it makes piles up in it as one stack until emptied or full (the windmill).</summary>
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public Transform m_roofCheckPoint;
    public Transform m_outputPoint;
    public SmokeSpawner m_smokeSpawner;
    public Windmill m_windmill;
    /// <summary>The switches its ore and its fuel are put in by, and the one it is emptied by.</summary>
    public Switch m_addOreSwitch;
    public Switch m_addFuelSwitch;
    public Switch m_emptyOreSwitch;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;
    /// <summary>Whether a roof was found over it the last time it looked.</summary>
    private bool m_haveRoof = true;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addFuelSwitch != null) { m_addFuelSwitch.m_onUse = OnAddFuel; m_addFuelSwitch.m_onHover = OnHoverAddFuel; }
        if (m_emptyOreSwitch != null) m_emptyOreSwitch.m_onUse = OnEmpty;
    }

    private void Update() => UpdateSmelter();

    /// <summary>The owner's clock: the time it last ran is now. The stand-in smelts nothing by itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        m_haveRoof = !m_requiresRoof || m_roofCheckPoint == null || Cover.IsUnderRoof(m_roofCheckPoint.position);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    private ItemConversion GetItemConversion(string name) => m_conversion.Find(c => c != null && c.m_from != null && c.m_from.gameObject.name == name);
    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    private bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    /// <summary>Puts one of an ore at the end of its queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
        if (cheated) zdo.Set(ZDOVars.s_cheatedQueued, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        QueueOre(name, cheated);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Min(zdo.GetFloat(ZDOVars.s_fuel) + 1f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>Lets out the stack it has made so far at its output.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        ItemConversion made = GetItemConversion(zdo.GetString(ZDOVars.s_spawnOre));
        if (amount > 0 && made != null && made.m_to != null)
        {
            Transform at = m_outputPoint != null ? m_outputPoint : transform;
            ItemDrop.DropItem(made.m_to.m_itemData, amount, at.position, at.rotation);
        }
        zdo.Set(ZDOVars.s_spawnOre, "");
        zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    /// <summary>The player's use key on its ore switch: one of the first ore it takes that the player carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        ItemConversion take = m_conversion.Find(c => c?.m_from != null && (item != null ? item.m_shared.m_name == c.m_from.m_itemData.m_shared.m_name : inventory.ContainsItemByName(c.m_from.m_itemData.m_shared.m_name)));
        if (take == null || GetQueueSize() >= m_maxOre) return false;
        inventory.RemoveItem(take.m_from.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddOre", take.m_from.gameObject.name, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (m_fuelItem == null || !inventory.ContainsItemByName(m_fuelItem.m_itemData.m_shared.m_name)) return false;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1) return false;
        inventory.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview.GetZDO().GetInt(ZDOVars.s_spawnAmount) <= 0) return false;
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddOre() => m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddFuel() => m_name + " (" + m_nview.GetZDO().GetFloat(ZDOVars.s_fuel).ToString("0") + "/" + m_maxFuel + ")";
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    private ZNetView m_nview;
    /// <summary>Whether it is under a roof, and whether it stands out in the open, as it last looked (no roof until it looks).</summary>
    private bool m_hasRoof;
    private bool m_exposed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    public enum Status { Empty, Fermenting, Exposed, Ready }

    private void Update() => UpdateCover(Time.deltaTime, false);

    /// <summary>Looks at its cover again: whether it is under a roof, and whether it stands out in the open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCover(float dt, bool forceUpdate)
    {
        Vector3 at = m_roofCheckPoint != null ? m_roofCheckPoint.position : transform.position;
        Cover.GetCoverForPoint(at, out float cover, out m_hasRoof);
        m_exposed = cover < 0.7f;
    }

    private Status GetStatus()
        => m_nview.GetZDO().GetInt(ZDOVars.s_content) == 0 ? Status.Empty : Ready() ? Status.Ready : m_exposed || !m_hasRoof ? Status.Exposed : Status.Fermenting;

    private ItemConversion GetConversion(int content) => m_conversion.Find(c => c?.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content);

    /// <summary>Whether what is in it has fermented its whole time.</summary>
    private bool Ready()
    {
        ZDO zdo = m_nview.GetZDO();
        long started = zdo.GetLong(ZDOVars.s_startTime);
        return zdo.GetInt(ZDOVars.s_content) != 0 && started > 0L && (ZNet.instance.GetTime() - new DateTime(started)).TotalSeconds > m_fermentationDuration;
    }

    /// <summary>A mead base goes in, by its prefab's hash, and starts fermenting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddItem(long sender, int content, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || zdo.GetInt(ZDOVars.s_content) != 0 || GetConversion(content) == null) return;
        zdo.Set(ZDOVars.s_content, content);
        zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    /// <summary>Pours out what it made, at its output, and is empty again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || !Ready()) return;
        ZDO zdo = m_nview.GetZDO();
        ItemConversion made = GetConversion(zdo.GetInt(ZDOVars.s_content));
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        if (made?.m_to == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        for (int i = 0; i < made.m_producedItems; i++) ItemDrop.DropItem(made.m_to.m_itemData, 1, at.position, at.rotation);
    }

    /// <summary>The use key: taps it when ready, else puts in the first mead base the player carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (Ready()) { m_nview.InvokeRPC("RPC_Tap"); return true; }
        Inventory inventory = user.GetInventory();
        ItemConversion take = m_conversion.Find(c => c?.m_from != null && inventory.ContainsItemByName(c.m_from.m_itemData.m_shared.m_name));
        if (take == null || m_nview.GetZDO().GetInt(ZDOVars.s_content) != 0) return false;
        inventory.RemoveItem(take.m_from.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddItem", take.m_from.gameObject.name.GetStableHashCode(), false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_nview.GetZDO().GetInt(ZDOVars.s_content) == 0 ? " (empty)" : Ready() ? " (ready)" : " (fermenting)");
    public string GetHoverName() => m_name;
}

public class CookingStation : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
    /// <summary>How far what is in a slot has got.</summary>
    private enum Status { NotDone, Done, Burnt }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public string m_name = "Cooking station";
    /// <summary>What food left in too long becomes.</summary>
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    /// <summary>The places food sits, one per slot, with each slot's cooking effect and sound.</summary>
    public Transform[] m_slots = new Transform[0];
    /// <summary>Foods that can't go on beside the ones it cooks.</summary>
    [Serializable]
    public class ItemMessage
    {
        public ItemDrop m_item;
    }
    public List<ItemMessage> m_incompatibleItems = new List<ItemMessage>();
    private ParticleSystem[] m_ps = new ParticleSystem[0];
    private ZSFX[] m_as = new ZSFX[0];
    public ParticleSystem[] m_donePS = new ParticleSystem[0];
    public ParticleSystem[] m_burntPS = new ParticleSystem[0];
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    /// <summary>Whether it cooks over a fire, and where a fire's flame is looked for.</summary>
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.5f;
    /// <summary>Whether it burns fuel of its own, how much it holds, and how long one lasts.</summary>
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_useFueldWhileEmpty;
    public bool m_recordCrafter;
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public bool m_canGiveBonusYield = true;
    public PlayerStatType m_bonusStat = PlayerStatType.CookingBonus;
    public PlayerStatType m_cookStat = PlayerStatType.Cooked;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;
    /// <summary>What each slot shows, as last drawn.</summary>
    public string[] m_shown = new string[0];

    private void Awake()
    {
        // Each slot's cooking effect and sound are the slot's own.
        if (m_ps.Length != m_slots.Length) m_ps = Array.ConvertAll(m_slots, slot => slot != null ? slot.GetComponent<ParticleSystem>() : null);
        if (m_as.Length != m_slots.Length) m_as = Array.ConvertAll(m_slots, slot => slot != null ? slot.GetComponent<ZSFX>() : null);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = (sw, user, item) => item == null ? OnInteract(user) : OnUseItem(sw, user, item);
            m_addFoodSwitch.m_onHover = GetHoverText;
        }
        if (m_addFuelSwitch != null) { m_addFuelSwitch.m_onUse = OnAddFuelSwitch; m_addFuelSwitch.m_onHover = OnHoverFuelSwitch; }
    }

    private void Update() => UpdateCooking();

    private ZDO Zdo => m_nview.GetZDO();
    private float Fuel => Zdo.GetFloat(ZDOVars.s_fuel);

    private void GetSlot(int slot, out string item, out float cooked, out Status status)
    {
        item = Zdo.GetString("slot" + slot, "");
        cooked = Zdo.GetFloat("slot" + slot, 0f);
        status = (Status)Zdo.GetInt("slotstatus" + slot, 0);
    }

    /// <summary>Writes what a slot holds, how long it has cooked and how far, and whether it was cheated in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSlot(int slot, string item, float cookedTime, Status status, bool cheated)
    {
        ZDO zdo = Zdo;
        zdo.Set("slot" + slot, item ?? "");
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set(ZDOVars.s_cheatedQueued + slot, cheated);
    }

    /// <summary>Shows a slot's food (nothing is drawn: what it shows is kept).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSlotVisual(int slot, string item, bool showEffects, Status status)
    {
        Transform place = m_slots[slot];
        if (m_shown.Length < m_slots.Length) Array.Resize(ref m_shown, m_slots.Length);
        m_shown[slot] = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        GetSlot(slot, out _, out _, out Status status);
        SetSlotVisual(slot, item, false, status);
    }

    private ItemConversion GetItemConversion(string item) => m_conversion.Find(c => c?.m_from != null && c.m_to != null && (c.m_from.gameObject.name == item || c.m_to.gameObject.name == item));
    private bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == itemName);
    private float GetFuel() => Fuel;

    /// <summary>Whether a slot holds food that is done (or burnt).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status);
            if (!string.IsNullOrEmpty(item) && status != Status.NotDone) return true;
        }
        return false;
    }

    /// <summary>The first empty slot, or -1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) if (string.IsNullOrEmpty(Zdo.GetString("slot" + i, ""))) return i;
        return -1;
    }

    /// <summary>Whether a raw food is in any slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveUncookedItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _);
            if (!string.IsNullOrEmpty(item) && m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == item)) return true;
        }
        return false;
    }

    /// <summary>Whether a burning fire is at one of its fire points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsFireLit()
    {
        foreach (Transform point in m_fireCheckPoints)
            foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
                if (point != null && fire.IsBurning() && Vector3.Distance(fire.transform.position, point.position) <= m_fireCheckRadius) return true;
        return false;
    }

    /// <summary>
    /// The owner cooks what is in it for the time since it last did, while a fire burns under it or its fuel does:
    /// raw food is done after its cook time, and burns after twice that.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = Zdo;
        long now = ZNet.instance.GetTime().Ticks;
        float delta = (float)((now - zdo.GetLong(ZDOVars.s_startTime, now)) / (double)TimeSpan.TicksPerSecond);
        zdo.Set(ZDOVars.s_startTime, now);
        bool burning = m_requireFire && IsFireLit();
        if (m_useFuel && Fuel > 0f && (m_useFueldWhileEmpty || HaveUncookedItem()))
        {
            burning = true;
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, Fuel - delta / m_secPerFuel));
        }
        if (!burning || delta <= 0f) return;
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string item, out float cooked, out Status status);
            if (string.IsNullOrEmpty(item) || status == Status.Burnt) continue;
            ItemConversion conversion = GetItemConversion(item);
            cooked += delta;
            if (conversion == null) { SetSlot(slot, item, cooked, status, zdo.GetBool(ZDOVars.s_cheatedQueued + slot)); continue; }
            bool cheated = zdo.GetBool(ZDOVars.s_cheatedQueued + slot);
            if (item == conversion.m_from.gameObject.name && cooked >= conversion.m_cookTime)
            {
                item = conversion.m_to.gameObject.name;
                status = Status.Done;
                m_doneEffect.Create(m_slots[slot].position, Quaternion.identity);
            }
            if (status == Status.Done && m_canOvercookItems && m_overCookedItem != null && cooked >= 2f * conversion.m_cookTime)
            {
                item = m_overCookedItem.name;
                status = Status.Burnt;
                m_overcookedEffect.Create(m_slots[slot].position, Quaternion.identity);
            }
            SetSlot(slot, item, cooked, status, cheated);
            SetSlotVisual(slot, item, false, status);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddItem(long sender, string item, bool cheated)
    {
        if (!m_nview.IsOwner() || !m_conversion.Exists(c => c?.m_from != null && c.m_from.gameObject.name == item)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, item, 0f, Status.NotDone, cheated);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, item);
        m_addEffect.Create(m_slots[slot].position, Quaternion.identity);
    }

    /// <summary>The first done (or burnt) food comes out, the amount asked of it, toward the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string item, out _, out Status status);
            if (string.IsNullOrEmpty(item) || status == Status.NotDone) continue;
            bool cheated = Zdo.GetBool(ZDOVars.s_cheatedQueued + slot);
            for (int i = 0; i < amount; i++) SpawnItem(item, slot, userPoint, cheated);
            SetSlot(slot, "", 0f, Status.NotDone, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
            return;
        }
    }

    /// <summary>One of an item out of a slot, landing at the point it was taken toward (nothing flies here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnItem(string name, int slot, Vector3 userPoint, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return;
        ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, userPoint + Vector3.up * 0.2f, Quaternion.identity), cheated);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Zdo.Set(ZDOVars.s_fuel, Mathf.Min(Fuel + 1f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>The first raw food the inventory holds that it cooks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion?.m_from == null) continue;
            ItemDrop.ItemData item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name, -1, false);
            if (item != null) return item;
        }
        return null;
    }

    /// <summary>Whether the player carries any food it cooks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanUseItems(Humanoid user) => FindCookableItem(user.GetInventory()) != null;

    /// <summary>The use key on its food: done food comes out to the player, else the first raw food carried goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string item, out _, out Status status);
            if (!string.IsNullOrEmpty(item) && status != Status.NotDone)
            {
                m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
                return true;
            }
        }
        if (!CanUseItems(user)) return false;
        return OnUseItem(m_addFoodSwitch, user, FindCookableItem(user.GetInventory()));
    }

    /// <summary>A raw food from the player's hands goes in, when a slot is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnUseItem(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        ItemConversion conversion = item != null ? m_conversion.Find(c => c?.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) : null;
        if (conversion == null || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", conversion.m_from.gameObject.name, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (!m_useFuel || m_fuelItem == null || Fuel > m_maxFuel - 1 || !inventory.ContainsItemByName(m_fuelItem.m_itemData.m_shared.m_name)) return false;
        inventory.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverFuelSwitch() => m_name + " (" + Fuel.ToString("0") + "/" + m_maxFuel + ")";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    /// <summary>Everything in its slots falls to the ground, as when the piece is taken down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropAllItems()
    {
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string item, out _, out _);
            if (string.IsNullOrEmpty(item)) continue;
            SpawnItem(item, slot, transform.position, Zdo.GetBool(ZDOVars.s_cheatedQueued + slot));
            SetSlot(slot, "", 0f, Status.NotDone, false);
        }
    }

    /// <summary>The piece breaks or is taken down: its owner drops what is in it.</summary>
    private void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) DropAllItems();
    }
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public string m_name = "Shield generator";
    public int m_maxFuel = 10;
    public int m_defaultFuel;
    public Switch m_addFuelSwitch;
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_SetFuel", RPC_SetFuel);
        if (m_addFuelSwitch != null) { m_addFuelSwitch.m_onUse = OnAddFuel; m_addFuelSwitch.m_onHover = OnHoverAddFuel; }
    }

    /// <summary>A new generator starts with its default fuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, out _)) m_nview.GetZDO().Set(ZDOVars.s_fuel, (float)m_defaultFuel);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuel(long sender) { if (m_nview.IsOwner()) RPC_SetFuel(sender, Mathf.Min(GetFuel() + 1f, m_maxFuel)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetFuel(long sender, float fuel)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        ItemDrop fuel = m_fuelItems.Find(each => each != null && inventory.ContainsItemByName(each.m_itemData.m_shared.m_name));
        if (fuel == null || GetFuel() > m_maxFuel - 1) return false;
        inventory.RemoveItem(fuel.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddFuel() => m_name + " (" + GetFuel().ToString("0") + "/" + m_maxFuel + ")";
}

public class Turret : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public struct AmmoType
    {
        public ItemDrop m_ammo;
    }
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public string m_name = "Ballista";
    public int m_maxAmmo = 10;

    /// <summary>A trophy that, set in the turret, makes it shoot only at that trophy's creature.</summary>
    [Serializable]
    public struct TrophyTarget
    {
        public ItemDrop m_item;
    }
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();
    public GameObject m_turretBody;
    public EffectList m_addAmmoEffect = new EffectList();
    private ZNetView m_nview;
    /// <summary>The bolt shown loaded, by its ammo's prefab name.</summary>
    public string m_shownBolt = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt(ZDOVars.s_ammo);
    public string GetAmmoType() => m_nview.GetZDO().GetString(ZDOVars.s_ammoType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisualBolt() => m_shownBolt = GetAmmo() > 0 ? GetAmmoType() : "";

    /// <summary>One missile of an allowed kind goes in, if it is the kind loaded or none is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || !m_allowedAmmo.Exists(a => a.m_ammo != null && a.m_ammo.gameObject.name == name)) return;
        if (GetAmmo() >= m_maxAmmo || GetAmmo() > 0 && GetAmmoType() != name) return;
        m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() + 1);
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, name);
        UpdateVisualBolt();
    }

    private bool IsItemAllowed(string itemName) => m_allowedAmmo.Exists(a => a.m_ammo != null && a.m_ammo.gameObject.name == itemName);

    /// <summary>The use key: a reload, one of the first allowed missile the player carries (UseItem with no item).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && UseItem(user, null);

    /// <summary>One of the missile given goes in, or with none given the first allowed missile the player carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        foreach (AmmoType ammo in m_allowedAmmo)
        {
            if (ammo.m_ammo == null || item != null && item.m_shared.m_name != ammo.m_ammo.m_itemData.m_shared.m_name) continue;
            if (!inventory.ContainsItemByName(ammo.m_ammo.m_itemData.m_shared.m_name)) continue;
            inventory.RemoveItem(ammo.m_ammo.m_itemData.m_shared.m_name, 1);
            m_nview.InvokeRPC("RPC_AddAmmo", ammo.m_ammo.gameObject.name);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + GetAmmo() + "/" + m_maxAmmo + ")";
    public string GetHoverName() => m_name;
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

/// <summary>A creature's tameness: tamed or not, fed or hungry, following someone or staying, its saddle, and its name.</summary>
public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_commandable = true;
    public bool m_startsTamed;
    public float m_fedDuration = 600f;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public Skills.SkillType m_levelUpOwnerSkill;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public EffectList m_petEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_saddle == null) m_saddle = GetComponentInChildren<Sadle>(true);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
            if (m_startsTamed) m_character?.SetTamed(true);
        }
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return ZNet.instance == null || (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : name;

    /// <summary>The tame's own name, given by a player.</summary>
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";

    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text); }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!IsTamed()) return GetHoverName();
        string text = GetHoverName() + " ( $hud_tame )";
        if (m_commandable) text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_monsterAI != null && m_monsterAI.GetFollowTarget() != null ? "$hud_tamestay" : "$hud_tamefollow");
        else text += "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
        return text;
    }

    /// <summary>E on a tame: one that can be commanded follows the player, or stays when it already follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed() || !m_commandable || !(user is Player player)) return false;
        Command(player);
        return true;
    }

    public void Command(Humanoid user, bool message = true) => m_nview?.InvokeRPC("Command", user.GetZDOID(), message);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = FindPlayer(characterID);
        if (player == null || m_monsterAI == null) return;
        if (m_monsterAI.GetFollowTarget() != null)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message) player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    private static Player FindPlayer(ZDOID characterID)
    {
        foreach (Player player in Player.GetAllPlayers()) if (player.GetZDOID() == characterID) return player;
        return null;
    }

    /// <summary>An item used on the tame: the saddle item puts a saddle on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || item == null || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name || HaveSaddle()) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        return true;
    }

    /// <summary>Takes the saddle off, dropping its item at the tame's side. True when there was one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        if (m_saddleItem != null) ItemDrop.DropItem(m_saddleItem.m_itemData, 1, transform.position + transform.rotation * m_dropSaddleOffset, Quaternion.identity);
        return true;
    }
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

    /// <summary>
    /// An item used at a place goes on the stand: into that place when it fits there and is free, else into the first
    /// free place it fits. E at a place: every item comes off the stand onto the ground.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview.IsOwner()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (item != null)
        {
            bool Takes(int i) => i >= 0 && zdo.GetInt(i + "_item") == 0 && CanAttach(m_slots[i], item);
            int place = m_slots.FindIndex(slot => slot.m_switch == caller);
            if (!Takes(place)) place = Enumerable.Range(0, m_slots.Count).Where(Takes).DefaultIfEmpty(-1).First();
            if (place < 0 || item.m_dropPrefab == null) return false;
            if (user.IsItemEquiped(item)) user.UnequipItem(item);
            user.GetInventory().RemoveOneItem(item);
            ItemDrop.ItemData hung = item.Clone();
            hung.m_stack = 1;
            int hash = item.m_dropPrefab.name.GetStableHashCode();
            zdo.Set(place + "_item", hash);
            zdo.Set(place + "_variant", item.m_variant);
            ItemDrop.SaveToZDO(hung, zdo, place);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", place, hash, item.m_variant);
            return true;
        }
        bool any = false;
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
