// Stand-in for the game's spawn system: each one (a zone's) holds what may spawn there, each kind of creature with
// the biomes it spawns in.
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
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
}
