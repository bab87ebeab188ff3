// Stand-in for the game's fireplace: its fuel burning down over time, kept on its record.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public float m_secPerFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
        if (zdo.GetLong(ZDOVars.s_lastTime, 0L) == 0L && ZNet.instance != null) zdo.Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
    }

    public bool IsBurning() => m_infiniteFuel || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);
}
