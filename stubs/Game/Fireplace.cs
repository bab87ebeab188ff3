// Stand-in for the game's fires and lights (Fireplace) and the smoke they and the stations give off (SmokeSpawner).
// A fire keeps its fuel in its ZDO; on its owner's game it burns down by the world's clock and notes when it last
// did; the fuel messages and a player's use key top it up.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    /// <summary>How long one fuel burns, in seconds.</summary>
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    /// <summary>Whether a player may add fuel to it.</summary>
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public SmokeSpawner m_smokeSpawner;
    public EffectList m_fuelAddedEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, out _))
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            if (ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
    }

    private void Update() => UpdateFireplace();

    private float Fuel => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool IsBurning() => m_infiniteFuel || m_nview != null && m_nview.IsValid() && Fuel > 0f;

    /// <summary>The owner burns the fuel for the time since it last did, and notes now as that time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        double seconds = (now - zdo.GetLong(ZDOVars.s_lastTime, now)) / (double)TimeSpan.TicksPerSecond;
        if (!m_infiniteFuel && seconds > 0d) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, Fuel - (float)(seconds / m_secPerFuel)));
        zdo.Set(ZDOVars.s_lastTime, now);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuel(long sender) => RPC_AddFuelAmount(sender, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuelAmount(long sender, float amount)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(Fuel + amount, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>The use key: one of its fuel from the player, when it has room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_fuelItem == null) return false;
        Inventory inventory = user.GetInventory();
        if (Fuel > m_maxFuel - 1f || !inventory.ContainsItemByName(m_fuelItem.m_itemData.m_shared.m_name)) return false;
        inventory.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + Fuel.ToString("0") + "/" + m_maxFuel.ToString("0") + ")";
    public string GetHoverName() => m_name;
}

/// <summary>Gives off smoke while switched on; a closed room can block it.</summary>
public class SmokeSpawner : MonoBehaviour
{
    /// <summary>Whether the smoke finds no way out.</summary>
    public bool m_blocked;

    public bool IsBlocked() => m_blocked;
}
