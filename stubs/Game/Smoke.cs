// Stand-in for the game's smoke: a puff (a small body that rises, listed while it lives) and the spawner a fire
// sends its puffs from, which is blocked while something solid sits right at its mouth.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smoke : MonoBehaviour, IMonoUpdater
{
    /// <summary>Every live puff.</summary>
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    /// <summary>Listed, and, where it has a body, rising.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instances.Add(this);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = Vector3.up;
    }

    private void OnDestroy() => Instances.Remove(this);
}

public class SmokeSpawner : MonoBehaviour
{
    /// <summary>How far round the spawner's mouth something solid blocks the smoke.</summary>
    public float m_testRadius = 0.25f;
    public int m_testMask = Physics.DefaultRaycastLayers;

    /// <summary>Whether the smoke can't get out: a solid collider, other than the fire's own, sits at the spawner's mouth.</summary>
    public bool IsBlocked()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_testRadius, m_testMask, QueryTriggerInteraction.Ignore))
            if (!collider.transform.IsChildOf(transform.root)) return true;
        return false;
    }
}
