// Stand-in for the game's fires: a Fireplace burns its fuel item, holds up to m_maxFuel of it (unless it burns
// forever), and can launch the items on its firework list. Every two seconds it checks it isn't covered
// (CheckUnderTerrain): ground above it, something solid in the clear space right above it, or smoke that can't get out
// of its spawner block it. A fire burns while it has fuel, kept in its record; E adds one fuel from what the player
// carries (or, for one that can be put out, puts a burning fire out). The stand-in burns no fuel away.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
    }

    internal static readonly List<Fireplace> s_fires = new List<Fireplace>();
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 0f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    private ZNetView m_nview;
    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
    /// <summary>Whether the last check found the fire covered.</summary>
    public bool m_blocked;
    public bool m_disableCoverCheck;
    /// <summary>How far above the fire the ground must reach to cover it.</summary>
    public float m_checkTerrainOffset = 0.2f;
    /// <summary>How far above the fire the clear space looked for begins.</summary>
    public float m_coverCheckOffset = 0.5f;
    public SmokeSpawner m_smokeSpawner;
    /// <summary>The layers of what covers a fire.</summary>
    private static int m_solidRayMask;
    /// <summary>The clear space a fire needs above it.</summary>
    private const float ClearSpace = 0.5f;

    private void Awake()
    {
        if (m_solidRayMask == 0) m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        s_fires.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
        if (!m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, out _)) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void OnDestroy() => s_fires.Remove(this);

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    private void RPC_ToggleOn(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);

    /// <summary>E: one fuel from what the player carries; a fire that can be put out and burns is put out instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel || m_fuelItem == null) return false;
        if (m_canTurnOff && !alt && GetFuel() > 0f)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        ItemDrop.ItemData fuel = user.GetInventory().GetAllItems().Find(held => held.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null) { Smelter.Message(user, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel) { Smelter.Message(user, "$msg_cantaddmore"); return false; }
        user.GetInventory().RemoveOneItem(fuel);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "$piece_fire ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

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
}
