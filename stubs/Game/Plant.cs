// Stand-in for the game's plants: a sapling or seed notes when it was planted in its ZDO, and once its grow time
// has passed it grows into one of its grown prefabs, turned a little and sized at random within its range. It grows
// only while healthy: under the open sky (nothing above it) and with its growing space free (nothing within its
// radius but itself and plants that aren't healthy, and no vine within the vines' radius); its health is checked
// every frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_sapling";
    /// <summary>How far either way the grown tree is turned from the sapling, at random.</summary>
    public const float GrownTurn = 11.25f;

    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 2f;
    public float m_growRadiusVines;
    public float m_attachDistance;
    /// <summary>Seconds from planting to growing.</summary>
    public float m_growTime = 10f;
    private ZNetView m_nview;

    public enum Status { Healthy, NoSun, NotEnoughSpace }
    private Status m_status;
    /// <summary>The layers of what roofs a plant, and of what takes its space.</summary>
    private static int m_roofMask;
    private static int m_spaceMask;

    public Status GetStatus() => m_status;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_roofMask == 0) m_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        if (m_spaceMask == 0) m_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_plantTime) == 0L) zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        UpdateHealth();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefabs.Length == 0 || m_status != Status.Healthy) return;
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime);
        if ((ZNet.instance.GetTime().Ticks - planted) / (double)System.TimeSpan.TicksPerSecond >= m_growTime) Grow();
    }

    private void UpdateHealth() => m_status = HaveRoof() ? Status.NoSun : !HaveGrowSpace() ? Status.NotEnoughSpace : Status.Healthy;

    /// <summary>Whether something lies above the plant, within 100 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveRoof() => Physics.Raycast(transform.position, Vector3.up, 100f, m_roofMask);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGrowSpace()
    {
        foreach (Collider other in Physics.OverlapSphere(transform.position, m_growRadius, m_spaceMask))
        {
            Plant plant = other.GetComponent<Plant>();
            if (plant == null || (plant != this && plant.GetStatus() == Status.Healthy)) return false;
        }
        if (m_growRadiusVines > 0f)
            foreach (Collider other in Physics.OverlapSphere(transform.position, m_growRadiusVines, m_spaceMask))
                if (other.GetComponentInParent<Vine>() != null) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_plant_healthy )");

    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Puts the grown tree where the sapling was, and the sapling is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject Grow()
    {
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        Quaternion rotation = transform.rotation * Quaternion.Euler(0f, Random.Range(-GrownTurn, GrownTurn), 0f);
        GameObject tree = Instantiate(prefab, transform.position, rotation);
        float scale = Random.Range(m_minScale, m_maxScale);
        tree.transform.localScale = new Vector3(scale, scale, scale);
        Destroy(gameObject);
        return tree;
    }
}
