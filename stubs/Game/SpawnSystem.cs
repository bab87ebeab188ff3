// Stand-in for the game's spawn system: each one (a zone's, on its zone control) holds what may spawn there, each kind
// of creature with the biomes it spawns in, and the game that owns the zone spawns them now and then at points it
// finds good; and how many of a kind are about a point, which breeding asks to see whether a pen is crowded.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    /// <summary>Every spawn system in the world.</summary>
    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        /// <summary>It may spawn inside a player's base.</summary>
        public bool m_insidePlayerBase;
        /// <summary>Seconds between its spawns.</summary>
        public float m_spawnInterval = 4f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    private ZNetView m_nview;
    private readonly Dictionary<SpawnData, float> m_timers = new Dictionary<SpawnData, float>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);

    /// <summary>The game that owns the zone spawns each kind in turn, at a point of the zone the spawn point test lets.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (SpawnData spawn in m_spawners)
        {
            if (!spawn.m_enabled || spawn.m_prefab == null) continue;
            m_timers.TryGetValue(spawn, out float waited);
            waited += Time.deltaTime;
            m_timers[spawn] = waited < spawn.m_spawnInterval ? waited : 0f;
            if (waited < spawn.m_spawnInterval) continue;
            Vector3 point = transform.position + new Vector3(UnityEngine.Random.Range(-32f, 32f), 0f, UnityEngine.Random.Range(-32f, 32f));
            if (IsSpawnPointGood(spawn, ref point)) Instantiate(spawn.m_prefab, point, Quaternion.identity);
        }
    }

    /// <summary>Whether the point is fit to spawn at: the point is put on the ground; a point in lava is not.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return true;
        spawnPoint.y = zones.GetGroundHeight(spawnPoint);
        return !zones.IsLava(spawnPoint);
    }

    /// <summary>The characters (or, with eggs, the items too) of the prefab within the distance of the point.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab.name;
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && Utils.GetPrefabName(c.gameObject) == name && Vector3.Distance(c.transform.position, center) <= maxRange) count++;
        foreach (ItemDrop drop in ItemDrop.s_instances)
            if (drop != null && Utils.GetPrefabName(drop.gameObject) == name && Vector3.Distance(drop.transform.position, center) <= maxRange) count++;
        return count;
    }
}
