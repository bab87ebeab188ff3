// Stand-in for the game's fires: a Fireplace burns its fuel item, holds up to m_maxFuel of it (unless it burns
// forever), and can launch the items on its firework list. Its fuel is kept in its ZDO: on its owner's game it burns
// down by the world's clock and notes when it last did; the fuel messages and a player's use key top it up. Every two
// seconds it checks it isn't covered (CheckUnderTerrain): ground above it, something solid in the clear space right
// above it, or smoke that can't get out of its spawner block it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
    }

    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    /// <summary>How long one fuel burns, in seconds.</summary>
    public float m_secPerFuel = 3f;
    /// <summary>Whether a player may add fuel to it.</summary>
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    /// <summary>Whether a player may put it out.</summary>
    public bool m_canTurnOff;
    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
    /// <summary>Whether the last check found the fire covered.</summary>
    public bool m_blocked;
    public bool m_disableCoverCheck;
    /// <summary>How far above the fire the ground must reach to cover it.</summary>
    public float m_checkTerrainOffset = 0.2f;
    /// <summary>How far above the fire the clear space looked for begins.</summary>
    public float m_coverCheckOffset = 0.5f;
    public SmokeSpawner m_smokeSpawner;
    public EffectList m_fuelAddedEffects = new EffectList();
    /// <summary>The layers of what covers a fire.</summary>
    private static int m_solidRayMask;
    /// <summary>The clear space a fire needs above it.</summary>
    private const float ClearSpace = 0.5f;
    private ZNetView m_nview;

    private void Awake()
    {
        if (m_solidRayMask == 0) m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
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

    private void Start() => InvokeRepeating(nameof(CheckUnderTerrain), 0f, 2f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckUnderTerrain()
    {
        if (m_disableCoverCheck) { m_blocked = false; return; }
        Vector3 at = transform.position;
        bool ground = Heightmap.GetHeight(at, out float height) && height > at.y + m_checkTerrainOffset;
        bool piece = Physics.Raycast(at + Vector3.up * m_coverCheckOffset, Vector3.up, ClearSpace, m_solidRayMask);
        m_blocked = ground || piece || (m_smokeSpawner != null && m_smokeSpawner.IsBlocked());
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

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + Fuel.ToString("0") + "/" + m_maxFuel.ToString("0") + ")";
    public string GetHoverName() => m_name;
}
