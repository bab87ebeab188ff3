namespace HouseTrained;

/// <summary>
/// The decisions a pen's healing makes, with nothing of the game in them: the beat, the
/// gaps, the amount healed, and whether enough headings read as walled in.
/// </summary>
internal static class HealRules
{
    /// <summary>The seconds between beats of healing.</summary>
    internal const float Beat = 2f;

    /// <summary>
    /// A gap longer than this says the creature was out of this world and its rhythm
    /// does not carry across.
    /// </summary>
    internal const float LongestGap = 5f;

    /// <summary>How often the pen is looked at again while healing goes on.</summary>
    internal const float PenCheckEvery = 5f;

    /// <summary>
    /// How many headings round the creature the pen scan tries.
    /// </summary>
    internal const int Directions = 16;
    internal const float Stretch = 4f;
    internal const float OnTerrain = 0.5f;
    internal const int MostPenTests = 4;

    // Piece categories that count as fencing.
    private const int Wall = 16;
    private const int Architecture = 64;
    private const int Defense = 32768;
    private const int Doors = 262144;

    /// <summary>
    /// Whether a building piece of this usage counts for a pen's walls: no usage at all,
    /// or walls, architecture, defenses or doors.
    /// </summary>
    internal static bool Fences(int usage) =>
        usage == 0 || (usage & (Wall | Architecture | Defense | Doors)) != 0;

    /// <summary>The first beat, somewhere within one beat from now.</summary>
    internal static float FirstBeat(float now, float random) =>
        now + Clamp01(random) * Beat;

    /// <summary>Later checks are jittered, so a neighbourhood's pens do not check together.</summary>
    internal static float NextPenCheck(float now, float random) =>
        now + PenCheckEvery * (0.75f + 0.5f * Clamp01(random));

    private static float Clamp01(float value) =>
        float.IsNaN(value) ? 0f : System.Math.Max(0f, System.Math.Min(1f, value));

    /// <summary>
    /// The health a beat heals: a percentage of maxHealth per minute, over the beat's seconds.
    /// </summary>
    internal static float Amount(float maxHealth, float percentPerMinute, float seconds)
    {
        // NaN seconds would carry NaN into the heal, so it is turned into no healing.
        if (maxHealth <= 0f || percentPerMinute <= 0f || seconds <= 0f || float.IsNaN(seconds))
            return 0f;
        // Example: 200 max health at 6% a minute over a 2 s beat heals 200*0.06*(2/60)=0.4.
        return maxHealth * (percentPerMinute / 100f) * (seconds / 60f);
    }

    /// <summary>
    /// The seconds a tick's work may count: the gap since the last recorded tick, read
    /// and advanced in one step. Zero after a gap longer than <paramref name="longest"/>,
    /// and whenever time has no straight reading (a NaN, an inverted pair).
    /// </summary>
    internal static float Since(float now, ref float last, float longest)
    {
        float before = last;
        // last is advanced before any checks, so even a rejected gap restarts the timing from now.
        last = now;
        if (float.IsNaN(before) || now < before || now - before > longest)
            return 0f;
        return now - before;
    }

    /// <summary>
    /// The whole fitness test: the part on, being this game's creature, tame, alive, hurt,
    /// and in a pen.
    /// </summary>
    internal static bool Heals(bool partOn, bool owner, bool tamed, bool dead, bool hurt, bool inPen) =>
        partOn && owner && tamed && !dead && hurt && inPen;

    /// <summary>
    /// One beat of healing: the ownership gate, the gap since the last beat, then the
    /// fitness test and the amount, no more than the health missing. Zero whenever
    /// nothing heals.
    /// </summary>
    internal static float BeatAmount(bool partOn, bool owner, bool tamed, bool dead,
                                     float health, float most, float percentPerMinute,
                                     float now, ref float last, System.Func<bool> inPen)
    {
        // NaN makes the next Since return 0, so time spent unowned or dead never heals in a lump.
        if (!owner || dead)
        {
            // The gap restarts when the creature is ours and alive again.
            last = float.NaN;
            return 0f;
        }
        // The gap is timed on every beat of an owned creature, hurt or not.
        float seconds = Since(now, ref last, LongestGap);
        bool hurt = health > 0f && health < most;
        // inPen is only called for a hurt creature, which keeps the physics scan off healthy ones.
        if (!hurt || !Heals(partOn, owner, tamed, dead, hurt, inPen()))
            return 0f;
        return System.Math.Min(Amount(most, percentPerMinute, seconds), most - health);
    }

    /// <summary>
    /// Walled in when at most <paramref name="gapsAllowed"/> of the headings stay open.
    /// </summary>
    internal static bool Enclosed(int closed, int directions, int gapsAllowed) =>
        directions > 0 && directions - closed <= System.Math.Max(0, gapsAllowed);

    /// <summary>
    /// The heading scan: each heading asked whether it is walled, stopping once too many
    /// are open.
    /// </summary>
    internal static bool Walled(System.Func<int, bool> walledAt, int directions, int gapsAllowed,
                                out int closed)
    {
        closed = 0;
        int gaps = 0;
        for (int dir = 0; dir < directions; dir++)
        {
            if (walledAt(dir)) closed++;
            else if (TooManyOpen(++gaps, gapsAllowed)) break;
        }
        return Enclosed(closed, directions, gapsAllowed);
    }

    /// <summary>
    /// Walks from 0 to <paramref name="reach"/> in <paramref name="stretch"/> steps, true
    /// as soon as one step reads as walled.
    /// </summary>
    internal static bool March(float reach, float stretch, System.Func<float, float, bool> walledBetween)
    {
        if (reach <= 0f || stretch <= 0f)
            return false;
        // The 0.001 slack stops float drift from adding a step of near-zero length. Example: reach
        // 10 with stretch 4 tests 0-4, 4-8, 8-10.
        for (float t = 0f; t < reach - 0.001f; t += stretch)
        {
            float end = System.Math.Min(reach, t + stretch);
            if (walledBetween(t, end))
                return true;
        }
        return false;
    }

    /// <summary>Whether more headings are open than allowed.</summary>
    internal static bool TooManyOpen(int open, int gapsAllowed) =>
        open > System.Math.Max(0, gapsAllowed);

    /// <summary>
    /// One of <paramref name="count"/> headings, evenly spread round the circle from the
    /// z axis.
    /// </summary>
    internal static void Direction(int index, int count, out float x, out float z)
    {
        // Index 0 points along +z; with 16 headings they are 22.5 degrees apart.
        double radians = 2 * System.Math.PI * index / System.Math.Max(1, count);
        x = (float)System.Math.Sin(radians);
        z = (float)System.Math.Cos(radians);
    }

    /// <summary>The heights a heading is tried at.</summary>
    internal static readonly float[] LookHeights = { 0.3f, 0.6f, 0.9f };
}
