// Stand-in for the engine's navigation (UnityEngine.AI): the navigation mesh queries and its builder. No mesh is
// baked from geometry: the ground is open everywhere, and each mesh data keeps the sources its last update was given.
// A modifier box among them gives the ground inside it its area (the highest where boxes overlap); a query's filter
// leaves out the areas its mask lacks, and a path goes round them by a search over a grid of half-metre cells.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal readonly List<Vector3> corners = new List<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = Mathf.Min(results.Length, corners.Count);
            for (int i = 0; i < count; i++) results[i] = corners[i];
            return count;
        }
        public void ClearCorners() { corners.Clear(); status = NavMeshPathStatus.PathInvalid; }
    }

    public sealed class NavMeshData : Object
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>The sources the last update was given.</summary>
        public List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
        /// <summary>The agent type the last update built it for.</summary>
        internal int agentTypeID;
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly float[] costs = Costs();
        private static float[] Costs() { float[] all = new float[32]; for (int i = 0; i < all.Length; i++) all[i] = 1f; return all; }

        /// <summary>The mesh data built and not destroyed since.</summary>
        internal static readonly List<NavMeshData> built = new List<NavMeshData>();
        private const float Cell = 0.5f;
        /// <summary>How far beyond its ends a path may go round what is left out.</summary>
        private const float Beyond = 32f;

        /// <summary>The modifier boxes built for the agent type.</summary>
        private static List<NavMeshBuildSource> Boxes(int agentTypeID)
        {
            built.RemoveAll(data => !Object.Alive(data));
            List<NavMeshBuildSource> boxes = new List<NavMeshBuildSource>();
            foreach (NavMeshData data in built)
                if (data.agentTypeID == agentTypeID) boxes.AddRange(data.sources.FindAll(source => source.shape == NavMeshBuildSourceShape.ModifierBox));
            return boxes;
        }

        /// <summary>The area at the point: the highest of the boxes round it, else the ground's, 0.</summary>
        private static int AreaAt(List<NavMeshBuildSource> boxes, Vector3 point)
        {
            int area = 0;
            foreach (NavMeshBuildSource box in boxes)
            {
                Vector3 local = Quaternion.Inverse(box.transform.rotation) * (point - box.transform.translation);
                if (box.area > area && Mathf.Abs(local.x) <= box.size.x / 2f && Mathf.Abs(local.y) <= box.size.y / 2f && Mathf.Abs(local.z) <= box.size.z / 2f) area = box.area;
            }
            return area;
        }

        private static bool Open(List<NavMeshBuildSource> boxes, int areaMask, Vector3 point) => (areaMask & (1 << AreaAt(boxes, point))) != 0;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
            => SamplePosition(sourcePosition, out hit, maxDistance, new NavMeshQueryFilter { areaMask = areaMask });

        /// <summary>The nearest point within the distance, on the grid about the source, whose area the filter keeps.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            List<NavMeshBuildSource> boxes = Boxes(filter.agentTypeID);
            hit = default;
            int reach = Open(boxes, filter.areaMask, sourcePosition) ? 0 : Mathf.FloorToInt(maxDistance / Cell);
            for (int x = -reach; x <= reach; x++)
                for (int z = -reach; z <= reach; z++)
                {
                    Vector3 point = sourcePosition + new Vector3(x * Cell, 0f, z * Cell);
                    float distance = Vector3.Distance(point, sourcePosition);
                    if (distance > maxDistance || (hit.hit && distance >= hit.distance) || !Open(boxes, filter.areaMask, point)) continue;
                    hit = new NavMeshHit { position = point, normal = Vector3.up, distance = distance, mask = 1 << AreaAt(boxes, point), hit = true };
                }
            return hit.hit;
        }

        /// <summary>Whether the straight way between the points meets an area the filter leaves out: where it first does.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            List<NavMeshBuildSource> boxes = Boxes(filter.agentTypeID);
            float length = Vector3.Distance(sourcePosition, targetPosition);
            int steps = boxes.Count > 0 ? Mathf.CeilToInt(length / (Cell / 2f)) : -1;
            for (int i = 0; i <= steps; i++)
            {
                Vector3 point = Vector3.Lerp(sourcePosition, targetPosition, steps > 0 ? i / (float)steps : 0f);
                if (Open(boxes, filter.areaMask, point)) continue;
                hit = new NavMeshHit { position = point, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, point), mask = 1 << AreaAt(boxes, point), hit = true };
                return true;
            }
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.up, distance = length };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
            => Raycast(sourcePosition, targetPosition, out hit, new NavMeshQueryFilter { areaMask = areaMask });

        /// <summary>The way between the points: the straight line where nothing left out is in it, else the shortest way
        /// over the grid round what is, or, where none reaches the target, a partial way to the cell nearest it.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.ClearCorners();
            List<NavMeshBuildSource> boxes = Boxes(filter.agentTypeID);
            if (!Open(boxes, filter.areaMask, sourcePosition)) return false;
            path.corners.Add(sourcePosition);
            path.status = NavMeshPathStatus.PathComplete;
            if (!Raycast(sourcePosition, targetPosition, out NavMeshHit _, filter)) { path.corners.Add(targetPosition); return true; }

            Vector3 low = Vector3.Min(sourcePosition, targetPosition) - new Vector3(Beyond, 0f, Beyond);
            int width = Mathf.CeilToInt((Mathf.Abs(targetPosition.x - sourcePosition.x) + 2f * Beyond) / Cell) + 1;
            int depth = Mathf.CeilToInt((Mathf.Abs(targetPosition.z - sourcePosition.z) + 2f * Beyond) / Cell) + 1;
            Vector3 Middle(int cell) => new Vector3(low.x + (cell % width + 0.5f) * Cell, sourcePosition.y, low.z + (cell / width + 0.5f) * Cell);
            int CellOf(Vector3 point) => Mathf.FloorToInt((point.z - low.z) / Cell) * width + Mathf.FloorToInt((point.x - low.x) / Cell);
            int start = CellOf(sourcePosition), goal = CellOf(targetPosition), nearest = start;
            sbyte[] open = new sbyte[width * depth];
            bool Walkable(int cell) => cell == start || (open[cell] != 0 ? open[cell] > 0 : (open[cell] = (sbyte)(Open(boxes, filter.areaMask, cell == goal ? targetPosition : Middle(cell)) ? 1 : -1)) > 0);
            float[] cost = new float[open.Length];
            int[] came = new int[open.Length];
            System.Array.Fill(cost, float.PositiveInfinity);
            cost[start] = 0f;
            PriorityQueue<int, float> next = new PriorityQueue<int, float>();
            next.Enqueue(start, 0f);
            while (next.TryDequeue(out int cell, out float _) && cell != goal)
            {
                if (Vector3.Distance(Middle(cell), targetPosition) < Vector3.Distance(Middle(nearest), targetPosition)) nearest = cell;
                int cx = cell % width, cz = cell / width;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        int nx = cx + dx, nz = cz + dz, to = nz * width + nx;
                        // A diagonal step cuts no corner of what is left out.
                        if ((dx == 0 && dz == 0) || nx < 0 || nz < 0 || nx >= width || nz >= depth || !Walkable(to) || !Walkable(cz * width + nx) || !Walkable(nz * width + cx)) continue;
                        float step = cost[cell] + (dx != 0 && dz != 0 ? 1.4142f : 1f) * Cell;
                        if (step >= cost[to]) continue;
                        cost[to] = step;
                        came[to] = cell;
                        next.Enqueue(to, step + Vector3.Distance(Middle(to), targetPosition));
                    }
            }
            bool reached = cost[goal] < float.PositiveInfinity;
            List<int> cells = new List<int> { reached ? goal : nearest };
            while (cells[cells.Count - 1] != start) cells.Add(came[cells[cells.Count - 1]]);
            cells.Reverse();
            // A corner where the way turns.
            for (int i = 1; i < cells.Count - 1; i++)
                if (cells[i] - cells[i - 1] != cells[i + 1] - cells[i]) path.corners.Add(Middle(cells[i]));
            path.corners.Add(reached ? targetPosition : Middle(nearest));
            if (!reached) path.status = NavMeshPathStatus.PathPartial;
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, new NavMeshQueryFilter { areaMask = areaMask }, path);

        public static float GetAreaCost(int areaIndex) => costs[areaIndex];
        public static void SetAreaCost(int areaIndex, float cost) => costs[areaIndex] = cost;
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f };
    }

    public static class NavMeshBuilder
    {
        /// <summary>Updates the mesh data from the sources: the stand-in keeps them, and the agent type, on the data, which
        /// the queries then answer from.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.sources = new List<NavMeshBuildSource>(sources);
            data.agentTypeID = buildSettings.agentTypeID;
            if (!NavMesh.built.Contains(data)) NavMesh.built.Add(data);
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine
{
    /// <summary>Work the engine does over frames; the stand-in's is done at once.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
    }
}
