// Stand-in for the game's pathfinding: paths between points for an agent type, asked of the engine's navigation
// mesh. The mesh is built in tiles, one a square and agent type, as a path first needs them and again a second
// after the world's pieces change (one built or taken down: the engine builds in the background). Each build hands
// the tile's sources to NavMeshBuilder.UpdateNavMeshDataAsync; the stand-in gathers none of its own, its ground
// being open everywhere. Only the two NoSwim agent types can't swim.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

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

    /// <summary>A tile of the navigation mesh (its key: the square's x and z, and the agent type), its mesh data and
    /// when it was built.</summary>
    public class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_buildTime;
        public NavMeshData m_data = new NavMeshData();
    }

    /// <summary>How many pieces the world had, and when that last changed: a tile built before then is stale.</summary>
    private int m_pieceCount;
    private float m_piecesChanged;
    private const float RebuildDelay = 1f;

    public static Pathfinding instance;
    public float m_tileSize = 64f;
    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    private void Awake() => instance = this;
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (NavMeshTile tile in m_tiles.Values) Destroy(tile.m_data);
    }

    /// <summary>The pass over the tiles: each stale one is built again, once the last change is a second old.</summary>
    private void Update()
    {
        if (Piece.s_allPieces.Count != m_pieceCount)
        {
            m_pieceCount = Piece.s_allPieces.Count;
            m_piecesChanged = Time.time;
        }
        if (Time.time < m_piecesChanged + RebuildDelay) return;
        foreach (NavMeshTile tile in new List<NavMeshTile>(m_tiles.Values))
            if (tile.m_buildTime <= m_piecesChanged) BuildTile(tile);
    }

    public int GetAgentID(AgentType agentType) => (int)agentType;

    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings settings))
            m_agentSettings[agentType] = settings = new AgentSettings { m_canSwim = agentType != AgentType.HumanoidNoSwim && agentType != AgentType.HumanoidBigNoSwim };
        return settings;
    }

    public Vector3 GetTilePos(Vector3Int id) => new Vector3(id.x * m_tileSize, 0f, id.y * m_tileSize);

    /// <summary>Builds a tile of the mesh for the agent type, its build handed to the engine's builder; its build time is noted.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void BuildTile(NavMeshTile tile)
    {
        tile.m_data.position = tile.m_center;
        NavMeshBuildSettings settings = NavMesh.GetSettingsByID(GetAgentID((AgentType)tile.m_tile.z));
        NavMeshBuilder.UpdateNavMeshDataAsync(tile.m_data, settings, new List<NavMeshBuildSource>(), new Bounds(Vector3.zero, Vector3.one * m_tileSize));
        tile.m_buildTime = Time.time;
        m_tiles[tile.m_tile] = tile;
    }

    /// <summary>The tiles along the way between two points, each built where it isn't yet.</summary>
    private void LoadTiles(Vector3 from, Vector3 to, AgentType agentType)
    {
        int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / m_tileSize);
        for (int i = 0; i <= steps; i++)
        {
            Vector3 at = Vector3.Lerp(from, to, steps > 0 ? i / (float)steps : 0f);
            Vector3Int id = new Vector3Int(Mathf.FloorToInt(at.x / m_tileSize + 0.5f), Mathf.FloorToInt(at.z / m_tileSize + 0.5f), (int)agentType);
            if (!m_tiles.ContainsKey(id)) BuildTile(new NavMeshTile { m_tile = id, m_center = GetTilePos(id) });
        }
    }

    /// <summary>The way between two points on the agent type's mesh, round the areas it doesn't walk; false where there
    /// is none, or only a partial one when a full one is asked for.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        LoadTiles(from, to, agentType);
        NavMeshPath found = new NavMeshPath();
        NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = GetAgentID(agentType), areaMask = GetSettings(agentType).m_areaMask };
        if (!NavMesh.CalculatePath(from, to, filter, found) || (requireFullPath && found.status != NavMeshPathStatus.PathComplete)) return false;
        Vector3[] corners = new Vector3[256];
        path.AddRange(new System.ArraySegment<Vector3>(corners, 0, found.GetCornersNonAlloc(corners)));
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
