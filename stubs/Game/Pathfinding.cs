// Stand-in for the game's pathfinding: paths between points for an agent type. With no navigation mesh, a
// path is the straight line when the ground is walkable.
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    /// <summary>The kinds of walker a path is found for.</summary>
    public enum AgentType { HumanoidNoSwim, HumanoidBigNoSwim, TrollSize, HugeSize, Abomination, SeekerQueen, Fish, BigFish }

    /// <summary>What an agent type may do, and the navigation areas it walks.</summary>
    public class AgentSettings
    {
        public bool m_canSwim = true;
        public float m_swimDepth = 2f;
        public int m_areaMask = -1;
    }

    /// <summary>A tile of the navigation mesh and when it was built.</summary>
    public class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_buildTime;
    }

    public static Pathfinding instance;
    public float m_tileSize = 64f;
    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public int GetAgentID(AgentType agentType) => (int)agentType;

    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings settings)) m_agentSettings[agentType] = settings = new AgentSettings();
        return settings;
    }

    public Vector3 GetTilePos(Vector3Int id) => new Vector3(id.x * m_tileSize, 0f, id.z * m_tileSize);

    /// <summary>Builds a tile of the mesh for the agent type: its build time is noted.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void BuildTile(NavMeshTile tile)
    {
        tile.m_buildTime = Time.time;
        m_tiles[tile.m_tile] = tile;
    }

    /// <summary>The way between two points: the straight line, with no mesh to walk round.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    /// <summary>A point the agent can stand on near the one wanted: with no mesh, the point itself on the ground.</summary>
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(center);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => GetPath(from, to, new List<Vector3>(), agentType, true, false, true);
}
