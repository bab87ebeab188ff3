namespace Grounded;

/// <summary>The two lists a ray's hit is sorted by, and the switches that reach beyond them.</summary>
internal sealed class KindRules
{
    internal NameList Rugs = null!;
    /// <summary>Whether a piece in the game's carpet group counts as a rug as well.</summary>
    internal bool RugGroupCounts;
    internal NameList Floors = null!;
    /// <summary>Whether a piece with the game's floor tag counts as a floor as well.</summary>
    internal bool FloorTagCounts;
    /// <summary>Whether a planned piece counts as the piece it plans.</summary>
    internal bool PlansCount;
}

/// <summary>
/// Turns the objects a ray hit into the three kinds, by name and by the game's own groups.
/// </summary>
internal static class Kinds
{
    /// <summary>The suffix a planned piece's name carries.</summary>
    internal const string PlanSuffix = "_planned";

    private static readonly char[] NameEnds = { '(', ' ' };

    internal static string? PrefabName(string objectName, bool plansCount, out bool isPlan)
    {
        isPlan = false;
        if (objectName == null) return null;
        // Unity adds " (1)" or "(Clone)" to copies, so the name is cut at the first '(' or space,
        // and comparison is lower case.
        int at = objectName.IndexOfAny(NameEnds);
        string name = (at >= 0 ? objectName.Substring(0, at) : objectName).ToLowerInvariant();
        // A planned piece is the piece's name with the suffix; when plans count, the suffix
        // is cut off so the plan is listed as the piece.
        if (name.Length > PlanSuffix.Length && name.EndsWith(PlanSuffix, System.StringComparison.Ordinal))
        {
            isPlan = true;
            if (plansCount) name = name.Substring(0, name.Length - PlanSuffix.Length);
        }
        return name;
    }

    internal static PieceKind Classify(string objectName, bool carpetGroup, bool floorTag, KindRules rules)
    {
        string? name = PrefabName(objectName, rules.PlansCount, out bool isPlan);
        // A plan is Other when plans don't count, even if its full name is listed.
        if (name == null || (isPlan && !rules.PlansCount)) return PieceKind.Other;
        // A piece on both lists counts as a rug, since the rug check comes first.
        if (rules.Rugs.HasName(name) || (rules.RugGroupCounts && carpetGroup)) return PieceKind.Rug;
        if (rules.Floors.HasName(name) || (rules.FloorTagCounts && floorTag)) return PieceKind.Floor;
        return PieceKind.Other;
    }
}

/// <summary>
/// One comma-separated list of prefab names, parsed again only when the text changes.
/// </summary>
internal sealed class NameList
{
    private readonly System.Func<string> source;
    private string? parsedFrom;
    private System.Collections.Generic.HashSet<string> names =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

    internal NameList(System.Func<string> source)
    {
        this.source = source;
    }

    internal bool HasName(string? lowerName)
    {
        if (lowerName == null) return false;
        // A null text counts as empty; a list is parsed again only when its text changes, so a
        // changed setting counts at the next check.
        string raw = source() ?? string.Empty;
        if (!string.Equals(raw, parsedFrom, System.StringComparison.Ordinal))
        {
            names = Parse(raw);
            parsedFrom = raw;
        }
        return names.Contains(lowerName);
    }

    internal static System.Collections.Generic.HashSet<string> Parse(string text)
    {
        System.Collections.Generic.HashSet<string> set =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (string part in (text ?? string.Empty).Split(','))
        {
            string name = part.Trim().ToLowerInvariant();
            // Empty entries, such as those from ",," or a trailing comma, are dropped.
            if (name.Length > 0) set.Add(name);
        }
        return set;
    }
}
