// Stand-in for what the game knows of things in water: a fish out of water, and a floating body on a liquid's
// surface (water or tar). Each holds what the host or a test sets.
using UnityEngine;

public class Fish : MonoBehaviour
{
    public bool m_inWater;

    public bool IsOutOfWater() => !m_inWater;
}

public class Floating : MonoBehaviour
{
    /// <summary>Whether a liquid's surface is under it, and whether that liquid is tar.</summary>
    public bool m_haveLiquidLevel;
    public bool m_inTar;

    public bool HaveLiquidLevel() => m_haveLiquidLevel;
    public bool IsInTar() => m_inTar;
}
