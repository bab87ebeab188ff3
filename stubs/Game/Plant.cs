// Stand-in for the game's plants: a sapling or seed notes when it was planted in its ZDO, and once its grow time
// has passed it grows into one of its grown prefabs, turned a little and sized at random within its range.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour
{
    /// <summary>How far either way the grown tree is turned from the sapling, at random.</summary>
    public const float GrownTurn = 11.25f;

    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 2f;
    public float m_attachDistance;
    /// <summary>Seconds from planting to growing.</summary>
    public float m_growTime = 10f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_plantTime) == 0L) zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefabs.Length == 0) return;
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime);
        if ((ZNet.instance.GetTime().Ticks - planted) / (double)System.TimeSpan.TicksPerSecond >= m_growTime) Grow();
    }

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
