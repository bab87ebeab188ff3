// Stand-in for the game's cover: whether a point is under a roof, from the colliders that exist above it (a box
// whose underside is over the point).
using UnityEngine;

public static class Cover
{
    /// <summary>How covered the point is (1 under a roof, else 0) and whether it is under one.</summary>
    public static void GetCoverForPoint(Vector3 point, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        underRoof = IsUnderRoof(point);
        coverPercentage = underRoof ? 1f : 0f;
    }

    public static bool IsUnderRoof(Vector3 point)
    {
        foreach (BoxCollider roof in Object.FindObjectsOfType<BoxCollider>())
        {
            Bounds b = roof.bounds;
            if (roof.enabled && b.min.y > point.y && point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z) return true;
        }
        return false;
    }
}
