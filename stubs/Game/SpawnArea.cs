// Stand-in for the game's nests and other spawners (a bone pile, say): the game that owns one spawns its creature
// now and then at a point about it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public float m_spawnRadius = 4f;
    public float m_spawnIntervalSec = 30f;
    private ZNetView m_nview;
    private float m_spawnTimer;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_prefab == null) return;
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        if (FindSpawnPoint(m_prefab, out Vector3 point)) Instantiate(m_prefab, point, Quaternion.identity);
    }

    /// <summary>A point on the ground within the spawn radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
        point = transform.position + new Vector3(offset.x, 0f, offset.y);
        if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }
}
