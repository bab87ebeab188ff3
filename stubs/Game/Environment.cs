// Stand-in for the game's surroundings: areas with an effect (fire, heat, a player's base), liquids (water and tar)
// and how covered a point is by a roof, and the mist that hides what lies beyond it.
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>An area with an effect: a fire's warmth and burning, heat, or a player's base.</summary>
public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first area of the type whose radius, plus the given one, reaches the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || (area.m_type & type) == 0) continue;
            if (Vector3.Distance(area.transform.position, p) <= area.m_radius + radius) return area;
        }
        return null;
    }
}

/// <summary>What floats: the level of a liquid at a point.</summary>
public class Floating : MonoBehaviour
{
    /// <summary>The liquid's level at the point: the world's water level, where no other liquid is known.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
        => type == LiquidType.Tar ? -10000f : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

/// <summary>How much of the sky above a point is covered, by the pieces over it.</summary>
public static class Cover
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        Vector3 from = startPos + Vector3.up * offset;
        underRoof = Physics.Raycast(from, Vector3.up, 100f, mask);
        int covered = 0, rays = 0;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            Vector3 way = new Vector3(Mathf.Cos(angle) * 0.5f, 1f, Mathf.Sin(angle) * 0.5f);
            rays++;
            if (Physics.Raycast(from, way, 30f, mask)) covered++;
        }
        coverPercentage = (float)covered / rays;
    }
}

/// <summary>The mists of the misty lands, which block sight where thick.</summary>
public class ParticleMist : MonoBehaviour
{
    public static bool IsMistBlocked(Vector3 a, Vector3 b) => false;
}
