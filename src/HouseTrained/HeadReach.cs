using System.Collections.Generic;

namespace HouseTrained;

/// <summary>
/// How far a pick line reaches one creature: how far ahead the head
/// is, how high, and how wide to be generous about.
/// </summary>
internal readonly struct Reach
{
    /// <summary>
    /// Ahead and Top are distances along the creature's forward and up axes; Radius is the sideways
    /// allowance.
    /// </summary>
    internal readonly float Ahead, Top, Radius;

    internal Reach(float ahead, float top, float radius)
    {
        Ahead = ahead;
        Top = top;
        Radius = radius;
    }
}

/// <summary>
/// How far a creature's head reaches: a table of measured creatures, a reach worked out
/// from a capsule, and the answer when it is not known.
/// </summary>
internal static class HeadReach
{
    /// <summary>
    /// The margin for a creature not listed, also added ahead of a capsule's reach.
    /// </summary>
    internal const float Unknown = 0.3f;

    /// <summary>
    /// Keys are prefab names and must match exactly, case included.
    /// </summary>
    private static readonly Dictionary<string, Reach> Known = new()
    {
        ["Lox"] = new Reach(4.42f, 2.33f, 0.86f),
        ["Lox_Calf"] = new Reach(1.61f, 1.42f, 0.35f),
        ["Wolf"] = new Reach(1.21f, 1.40f, 0.25f),
        ["Wolf_cub"] = new Reach(0.61f, 0.70f, 0.12f),
        ["Wolf_spiritcaller"] = new Reach(1.21f, 1.40f, 0.25f),
        ["Boar"] = new Reach(1.05f, 1.03f, 0.25f),
        ["Boar_piggy"] = new Reach(0.52f, 0.52f, 0.12f),
        ["Boar_spiritcaller"] = new Reach(1.05f, 1.03f, 0.25f),
        ["Hen"] = new Reach(0.46f, 0.82f, 0.15f),
        ["Chicken"] = new Reach(0.61f, 1.07f, 0.15f),
        ["Asksvin"] = new Reach(1.80f, 2.03f, 0.40f),
        ["Asksvin_hatchling"] = new Reach(1.80f, 2.03f, 0.40f),
        ["Moose"] = new Reach(2.64f, 3.43f, 0.50f),
        ["Moose_calf"] = new Reach(1.85f, 2.50f, 0.35f),
        ["Moose_spiritcaller"] = new Reach(2.64f, 3.43f, 0.50f),
        ["Bjorn_spiritcaller"] = new Reach(2.49f, 2.61f, 0.54f),
    };

    /// <summary>Whether the name has a measured reach; when not, <see cref="Unknown"/> answers.</summary>
    internal static bool TryKnown(string prefab, out Reach reach) =>
        Known.TryGetValue(prefab ?? string.Empty, out reach);

    /// <summary>The names with a measured reach.</summary>
    internal static IEnumerable<string> KnownNames => Known.Keys;

    /// <summary>
    /// The reach of a creature's head capsule along its own axis: forward past the capsule's
    /// end plus the margin, up to its top, and half its radius kept between 0.1 and 0.9.
    /// </summary>
    internal static Reach FromCapsule(int direction, float centerY, float centerZ, float radius, float height)
    {
        // direction follows the capsule axis convention, 0=x, 1=y, 2=z. Along z, the half length
        // is height/2, but never less than the radius. Example: radius 0.4, height 1.2, center z
        // 0.5 gives ahead 0.5+0.6+0.3=1.4.
        float axis = direction == 2 ? height > 2f * radius ? height / 2f : radius : radius;
        float upward = direction == 1 ? centerY + (height > 2f * radius ? height / 2f : radius)
                                      : centerY + radius;
        float reach = radius * 0.5f;
        // Example: a radius of 0.1 gives half of 0.05, which is raised to 0.1; a radius of 2 gives
        // 1.0, which is capped at 0.9.
        return new Reach(centerZ + axis + Unknown, upward, reach < 0.1f ? 0.1f : reach > 0.9f ? 0.9f : reach);
    }
}
