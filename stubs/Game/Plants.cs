// Stand-in for the game's plants beside the sapling (Plant.cs): Pickable (something that can be picked, such as a
// grown crop or a berry bush: using it, its owner's game drops what it gives and marks it picked, and it grows back
// after its respawn time, or goes, a one-off find, with none) and Vine.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    /// <summary>Minutes until it grows back once picked; 0: it goes once picked.</summary>
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !GetPicked() || m_respawnTimeMinutes <= 0f) return;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        if ((ZNet.instance.GetTime().Ticks - picked) / (double)System.TimeSpan.TicksPerMinute >= m_respawnTimeMinutes) m_nview.GetZDO().Set(ZDOVars.s_picked, false);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => GetPicked() ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return Localization.instance.Localize(m_overrideName);
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : name;
    }

    /// <summary>Picks it: the owner's game is asked to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || GetPicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The owner's game drops what it gives and marks it picked; a one-off find goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        if (m_itemPrefab != null) ItemDrop.DropItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, m_amount + bonus, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        if (m_respawnTimeMinutes <= 0f)
        {
            m_nview.Destroy();
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }
}

public class Vine : MonoBehaviour { }
