// Stand-in for the game's projectiles (arrows, bolts, thrown and fired shots): each flies on at its speed, and the
// first thing in its path it meets takes the hit (OnHit), which ends its flight. A hit the game doesn't take lets it
// fly on through that thing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.HitType m_hitType = HitData.HitType.Undefined;
    /// <summary>How thick the shot is, in metres from its middle.</summary>
    public float m_rayRadius;
    public int m_rayMask = Physics.DefaultRaycastLayers;
    public Vector3 m_vel;
    public bool m_didHit;
    /// <summary>What the shot hit, once it has.</summary>
    public Collider m_hitCollider;
    private Character m_owner;
    /// <summary>What the shot has already flown through, so it isn't met again.</summary>
    private readonly List<Collider> m_passed = new List<Collider>();

    /// <summary>Sends the shot off from where it is at that speed, fired by <paramref name="owner"/> (or by nobody).</summary>
    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    private void Update()
    {
        if (m_didHit) return;
        Vector3 step = m_vel * Time.deltaTime;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position, step, step.magnitude, m_rayMask))
        {
            if (m_passed.Contains(hit.collider) || (m_owner != null && hit.collider.transform.IsChildOf(m_owner.transform))) continue;
            OnHit(hit.collider, hit.point, false, hit.normal);
            if (m_didHit) return;
            m_passed.Add(hit.collider);
        }
        transform.position += step;
    }

    /// <summary>The shot hits the collider at the point: its flight ends there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        m_hitCollider = collider;
        transform.position = hitPoint;
    }
}
