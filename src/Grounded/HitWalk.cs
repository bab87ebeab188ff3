using System.Collections.Generic;

namespace Grounded;

/// <summary>What the hammer hit, as far as the rule needs to tell.</summary>
internal enum HitKind
{
    /// <summary>Nothing that counts - passed over.</summary>
    Skip,
    /// <summary>A rug - passed over.</summary>
    Rug,
    /// <summary>A piece listed as a floor.</summary>
    Floor,
    /// <summary>The ground.</summary>
    Ground,
    /// <summary>Anything else.</summary>
    Other
}

/// <summary>The result of a hammer hit on a rug.</summary>
internal readonly struct Choice
{
    internal readonly Outcome Outcome;
    /// <summary>Which hit produced an <see cref="Outcome.Floor"/> or a <see cref="Outcome.Behind"/>.</summary>
    internal readonly int Index;

    internal Choice(Outcome outcome, int index)
    {
        Outcome = outcome;
        Index = index;
    }

    internal static Choice GameOwn => new Choice(Outcome.GameOwn, -1);
}

/// <summary>
/// Where a rug lands among all that the camera's ray hit, in nearest order.
/// </summary>
internal static class HitWalk
{
    /// <summary>
    /// Nearest first: rugs and hits that don't count are passed over. A floor wins outright;
    /// the ground counts as a floor when <paramref name="groundCounts"/> is set. Anything else
    /// is decided by <paramref name="noFloor"/>. The first hit that counts decides.
    /// </summary>
    internal static Choice Choose(IList<HitKind> hits, bool groundCounts, NoFloor noFloor)
    {
        // Hits must be nearest first; a rug or skipped hit never ends the walk, so a rug seen
        // through another rug still reaches the floor under both.
        for (var i = 0; i < hits.Count; i++)
        {
            switch (hits[i])
            {
                case HitKind.Skip:
                case HitKind.Rug:
                    continue;
                case HitKind.Floor:
                    return new Choice(Outcome.Floor, i);
                case HitKind.Ground:
                    return groundCounts ? new Choice(Outcome.Floor, i) : Behind(i, noFloor);
                default:
                    return Behind(i, noFloor);
            }
        }
        // The ray hit only rugs or nothing that counts.
        return Choice.GameOwn;
    }

    private static Choice Behind(int index, NoFloor noFloor)
    {
        return noFloor == NoFloor.BehindRugs
            ? new Choice(Outcome.Behind, index)
            : Choice.GameOwn;
    }
}
