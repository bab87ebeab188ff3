// Stand-in for the game's breeding: Procreation makes its offspring (an egg or a young one) beside the creature every
// so often, and EggGrow marks an item as an egg that can hatch.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    /// <summary>How often it breeds, in seconds, and what it makes.</summary>
    public float m_updateInterval = 10f;
    public GameObject m_offspring;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("Procreate", m_updateInterval, m_updateInterval);
    }

    /// <summary>The owner's game makes one offspring beside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_offspring == null) return;
        Instantiate(m_offspring, transform.position + transform.forward, Quaternion.identity);
    }
}

/// <summary>An egg: it hatches after its grow time once warm.</summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
}
