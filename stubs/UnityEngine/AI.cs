// Stand-in for the engine's navigation (UnityEngine.AI): the navigation mesh queries and its builder. No mesh is
// baked: every point counts as on the mesh where it stands, a path is the straight line, and an update of the mesh
// data keeps the sources it was given.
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

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, hit = true, mask = 1 };
            return (areaMask & 1) != 0;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        /// <summary>Whether the straight way between the points meets the mesh's edge: with no mesh baked, never.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
            => Raycast(sourcePosition, targetPosition, out hit, new NavMeshQueryFilter { areaMask = areaMask });

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners.Clear();
            path.corners.Add(sourcePosition);
            path.corners.Add(targetPosition);
            path.status = NavMeshPathStatus.PathComplete;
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
        /// <summary>Updates the mesh data from the sources: the stand-in keeps them on the data.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.sources = new List<NavMeshBuildSource>(sources);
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
