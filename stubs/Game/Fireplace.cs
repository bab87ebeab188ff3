// Stand-in for the game's fires: a Fireplace burns its fuel item, holds up to m_maxFuel of it (unless it burns
// forever), and can launch the items on its firework list. Every two seconds it checks it isn't covered
// (CheckUnderTerrain): ground above it, something solid in the clear space right above it, or smoke that can't get out
// of its spawner block it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
    }

    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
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
}
