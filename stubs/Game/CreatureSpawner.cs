// Stand-in for the game's fixed spawn points (at ruins, camps and the like): the game that owns one spawns its
// creature there when it has none alive, links the creature to itself, and keeps a spawn-once point from spawning
// again. A location can block the spawn point's group.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    /// <summary>Minutes before it spawns again once its creature is gone; 0 or less: it spawns once.</summary>
    public float m_respawnTimeMinuts = 20f;
    public bool m_spawnInPlayerBase;
    public int m_spawnGroupID;
    private ZNetView m_nview;
    private bool m_checkedLocation;
    private Location m_location;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateSpawner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (!m_checkedLocation)
        {
            m_checkedLocation = true;
            m_location = Location.GetLocation(transform.position, true);
            if (m_location != null && m_location.m_blockSpawnGroups.Contains(m_spawnGroupID))
            {
                m_nview.Destroy();
                return;
            }
        }
        ZDOID spawned = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        if (!spawned.IsNone() && (ZDOMan.instance.GetZDO(spawned) != null || m_respawnTimeMinuts <= 0f)) return;
        GameObject creature = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView view = creature.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
    }
}
