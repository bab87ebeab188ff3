// Stand-in for what the game knows of a floating body: whether a liquid's surface (water or tar) is under it, as the
// host or a test sets it, and the level of a liquid at a point.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public bool m_haveLiquidLevel;
    public bool m_inTar;

    public bool HaveLiquidLevel() => m_haveLiquidLevel;
    public bool IsInTar() => m_inTar;

    /// <summary>The liquid's level at the point: the world's water level, where no other liquid is known.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
        => type == LiquidType.Tar ? -10000f : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}
