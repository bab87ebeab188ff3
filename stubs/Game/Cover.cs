// Stand-in for the game's cover: how much of the open air about a point is shut off, measured with rays sent out
// from it (straight up and all round, slanting upwards), each covered when it meets a solid thing within 30 m. A
// beehive and a wisp fountain work only while their cover is under their most, and a windmill turns the slower the
// more it is covered; each measures its cover again every few seconds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Cover
{
    private const float RayLength = 30f;
    /// <summary>How far out from the point a ray starts.</summary>
    private const float RayStart = 0.5f;

    private static Vector3[] m_coverRays = MakeRays();
    private static int m_coverRayMask = Physics.DefaultRaycastLayers;

    private static Vector3[] MakeRays()
    {
        Vector3[] rays = new Vector3[9];
        rays[0] = Vector3.up;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad;
            rays[i + 1] = new Vector3(Mathf.Cos(angle), 1f, Mathf.Sin(angle)).normalized;
        }
        return rays;
    }

    /// <summary>The share of the rays from the point that meet something; under a roof when the ray straight up does.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof)
    {
        int covered = 0;
        underRoof = false;
        foreach (Vector3 ray in m_coverRays)
        {
            if (!Physics.Raycast(startPos + ray * RayStart, ray, RayLength - RayStart, m_coverRayMask)) continue;
            covered++;
            if (ray == Vector3.up) underRoof = true;
        }
        coverPercentage = (float)covered / m_coverRays.Length;
    }
}

public class Beehive : MonoBehaviour
{
    public float m_maxCover = 0.25f;
    public Transform m_coverPoint;
    /// <summary>Stand-in record, not the game's: whether the last check found the bees their space.</summary>
    public bool m_haveSpace;

    private void Start() => InvokeRepeating(nameof(UpdateBees), 0f, 2f);

    private void UpdateBees() => m_haveSpace = HaveFreeSpace();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveFreeSpace()
    {
        if (m_maxCover <= 0f) return true;
        Cover.GetCoverForPoint(m_coverPoint.position, out float cover, out bool underRoof);
        return cover < m_maxCover;
    }
}

public class WispSpawner : MonoBehaviour
{
    public float m_maxCover = 0.25f;
    public Transform m_coverPoint;
    /// <summary>Stand-in record, not the game's: whether the last check found the fountain its space.</summary>
    public bool m_haveSpace;

    private void Start() => InvokeRepeating(nameof(UpdateSpawner), 0f, 2f);

    private void UpdateSpawner() => m_haveSpace = HaveFreeSpace();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveFreeSpace()
    {
        if (m_maxCover <= 0f) return true;
        Cover.GetCoverForPoint(m_coverPoint.position, out float cover, out bool underRoof);
        return cover < m_maxCover;
    }
}

public class Windmill : MonoBehaviour
{
    public Transform m_propeller;
    /// <summary>How covered the propeller is, 0 to 1; a windmill turns at the share of the wind its cover leaves.</summary>
    private float m_cover;

    private void Start() => InvokeRepeating(nameof(CheckCover), 0f, 5f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckCover()
    {
        Cover.GetCoverForPoint(m_propeller.position, out m_cover, out bool underRoof);
    }
}
