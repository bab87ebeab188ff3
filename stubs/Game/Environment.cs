// Stand-in for the game's surroundings: areas with an effect (fire, heat, a player's base) and the kinds of liquid
// (water and tar). How covered a point is stands in Cover.cs, the mist in ParticleMist.cs, floating in Floating.cs.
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
