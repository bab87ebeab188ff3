// Stand-in for the game's mist (the Mistlands' fog): a cloud of it blocks the sight between two points that passes
// through it.
using System.Collections.Generic;
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    private static readonly List<ParticleMist> s_mists = new List<ParticleMist>();
    /// <summary>How far out from its middle the cloud reaches.</summary>
    public float m_radius = 10f;

    private void Awake() => s_mists.Add(this);
    private void OnDestroy() => s_mists.Remove(this);

    /// <summary>Whether mist lies between the two points: the line between them passes through a cloud.</summary>
    public static bool IsMistBlocked(Vector3 a, Vector3 b)
    {
        foreach (ParticleMist mist in s_mists)
        {
            if (mist == null) continue;
            Vector3 line = b - a;
            float along = line.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(mist.transform.position - a, line) / line.sqrMagnitude) : 0f;
            if (Vector3.Distance(a + line * along, mist.transform.position) <= mist.m_radius) return true;
        }
        return false;
    }
}
