using System;
using System.Collections.Generic;

namespace PowerWheel;

// What the wheel shows and decides about the forsaken powers. It works only
// on plain values, with none of the game's objects.
internal static class PowerRules
{
    // The prefix of a forsaken power's name.
    internal const string Prefix = "GP_";

    // The share of the icon distance that counts as the middle of the wheel
    // (InCentre).
    internal const float CentreShare = 0.4f;

    // The subtitle of a locked icon.
    internal const string LockedSubtitle = "Locked";

    // What the wheel's middle says while there are no powers to show.
    internal const string NoPowersText = "You have no forsaken powers yet";

    // What shows instead of a hidden power's name.
    internal const string HiddenTitle = "Locked";

    /// <summary>
    /// A name that is only the prefix is not a power.
    /// </summary>
    internal static bool IsPower(string name) =>
        !string.IsNullOrEmpty(name)
        && name.Length > Prefix.Length
        && name.StartsWith(Prefix, StringComparison.Ordinal);

    // The world key set once each of the game's powers' boss is beaten.
    private static readonly Dictionary<string, string> BossKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "GP_Eikthyr", "defeated_eikthyr" },
            { "GP_TheElder", "defeated_gdking" },
            { "GP_Bonemass", "defeated_bonemass" },
            { "GP_Moder", "defeated_dragon" },
            { "GP_Yagluth", "defeated_goblinking" },
            { "GP_Queen", "defeated_queen" },
            { "GP_Fader", "defeated_fader" },
        };

    /// <summary>
    /// Null for a power whose boss isn't in the table, as for another mod's power.
    /// </summary>
    internal static string BossKeyOf(string name) =>
        name != null && BossKeys.TryGetValue(name, out string boss) ? boss : null;

    // The game's powers in progression order; any other power sorts after
    // them, by name.
    internal static readonly string[] Progression =
    {
        "GP_Eikthyr", "GP_TheElder", "GP_Bonemass",
        "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader",
    };

    /// <summary>
    /// Drops non-powers and repeats, then puts the game's powers first in progression order and the
    /// rest after, by ordinal name; an empty input gives an empty list.
    /// </summary>
    internal static List<string> Order(IEnumerable<string> names)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var known = new List<string>();
        var other = new List<string>();
        foreach (string name in names)
        {
            // HashSet.Add returns false for a name already seen, so the first of each name is the
            // one kept.
            if (!IsPower(name) || !seen.Add(name))
            {
                continue;
            }
            if (Array.IndexOf(Progression, name) >= 0)
            {
                known.Add(name);
            }
            else
            {
                other.Add(name);
            }
        }

        // IndexOf never returns -1 here, since only names found in Progression reach this list.
        known.Sort((a, b) => Array.IndexOf(Progression, a).CompareTo(Array.IndexOf(Progression, b)));
        other.Sort(StringComparer.Ordinal);
        known.AddRange(other);
        return known;
    }

    // What earns a power under the player's rule; the power you have always
    // counts.
    internal static bool Earned(in PowerFacts facts, EarnedChoice rule)
    {
        // The power you have counts whatever the rule, so it is never shown locked.
        if (facts.IsCurrent)
        {
            return true;
        }

        switch (rule)
        {
            case EarnedChoice.TakenAtStone:
                return facts.TakenAtStone;
            // An unknown boss can't be looked up; the game's own record stands in.
            case EarnedChoice.BossBeatenInWorld:
                // BossBeaten is null when the boss is unknown; the stone record decides then.
                return facts.BossBeaten ?? facts.TakenAtStone;
            // The trophy on its stone, or the power taken there.
            case EarnedChoice.TrophyAtStone:
                return facts.TrophyPlaced || facts.TakenAtStone;
            default:
                // Either: a null BossBeaten counts as not beaten, so only the stone record can
                // earn an unknown boss's power.
                return facts.TakenAtStone || facts.BossBeaten == true;
        }
    }

    /// <summary>
    /// Only PadlockOnly hides a locked power's icon and name; DimmedWithPadlock keeps them.
    /// </summary>
    internal static bool Hidden(bool locked, LockedLookChoice look) =>
        locked && look == LockedLookChoice.PadlockOnly;

    // Why a locked power is locked, under the rule in force.
    internal static string LockedReason(EarnedChoice rule, bool bossKnown = true)
    {
        // With no known boss the rule can't be told apart, so the general reason is given.
        switch (bossKnown ? rule : EarnedChoice.Either)
        {
            case EarnedChoice.TrophyAtStone:
                return "Its trophy isn't on its stone yet";
            case EarnedChoice.TakenAtStone:
                return "Not taken at its stone yet";
            case EarnedChoice.BossBeatenInWorld:
                return "Its boss isn't beaten yet";
            default:
                return "Its boss isn't beaten or it isn't taken at its stone yet";
        }
    }

    // Whether the wheel shows a power at all.
    internal static bool Shown(in PowerFacts facts, ShowChoice show, EarnedChoice rule) =>
        show != ShowChoice.EarnedOnly || Earned(in facts, rule);

    // Whether a shown power may be picked.
    internal static bool Pickable(in PowerFacts facts, ShowChoice show, EarnedChoice rule) =>
        show == ShowChoice.AllAnyPickable || Earned(in facts, rule);

    // A power the wheel shows but may not be picked.
    internal static bool Locked(in PowerFacts facts, ShowChoice show, EarnedChoice rule) =>
        Shown(in facts, show, rule) && !Pickable(in facts, show, rule);

    // What a pick of a power amounts to.
    internal static PickResult Decide(in PowerFacts facts, ShowChoice show, EarnedChoice rule,
        bool coolingDown, bool pickWhileCooling)
    {
        // Checked first, so picking the power you have is never reported as locked or cooling
        // down.
        if (facts.IsCurrent)
        {
            return PickResult.AlreadyCurrent;
        }

        // A power that isn't shown, as under EarnedOnly, is refused the same way as a locked one.
        if (!Shown(in facts, show, rule) || !Pickable(in facts, show, rule))
        {
            return PickResult.Locked;
        }

        // A cooling pick is refused only when switching during cooldown is turned off.
        if (coolingDown && !pickWhileCooling)
        {
            return PickResult.CoolingDown;
        }

        return PickResult.Picked;
    }

    // What a release, a left click or a right click amounts to.
    internal static Outcome OutcomeOf(Via via, LetGoChoice letGo,
        LeftClickChoice leftClick, RightClickChoice rightClick)
    {
        switch (via)
        {
            case Via.Release:
                switch (letGo)
                {
                    case LetGoChoice.PicksAndUses:
                        return Outcome.PickAndUse;
                    case LetGoChoice.Picks:
                        return Outcome.Pick;
                    default:
                        return Outcome.Nothing;
                }
            case Via.RightClick:
                return rightClick == RightClickChoice.PicksAndUses
                    ? Outcome.PickAndUse
                    : Outcome.Nothing;
            // Any other way in, a left click or the gamepad's confirm, at least picks; it is never
            // Nothing.
            default:
                return leftClick == LeftClickChoice.PicksAndUses
                    ? Outcome.PickAndUse
                    : Outcome.Pick;
        }
    }

    /// <summary>
    /// Use the power for a fresh pick, or for the current power by a click; letting go on the
    /// current power never uses it, so holding the key just to look changes nothing.
    /// </summary>
    internal static bool Uses(Outcome outcome, PickResult result, Via via) =>
        outcome == Outcome.PickAndUse
        && (result == PickResult.Picked
            || result == PickResult.AlreadyCurrent && via != Via.Release);

    // The word under a power in the wheel's middle: Locked, or its cooldown.
    internal static string Subtitle(bool locked, bool showCooldown,
        float cooldown, string readyText, string timeLeftText)
    {
        if (locked)
        {
            return LockedSubtitle;
        }

        // Empty, not null, so the subtitle text is still a string when the cooldown is off.
        if (!showCooldown)
        {
            return string.Empty;
        }

        return cooldown > 0f ? timeLeftText : readyText;
    }

    // The messages for a pick and for a locked power.
    internal static string PickedText(string shownName) =>
        "Power selected: " + shownName;

    /// <summary>
    /// A null name reads "This power"; an unknown boss gets the general message, as in
    /// LockedReason.
    /// </summary>
    internal static string LockedText(string shownName, EarnedChoice rule,
        bool bossKnown = true)
    {
        string name = shownName ?? "This power";
        switch (bossKnown ? rule : EarnedChoice.Either)
        {
            case EarnedChoice.TakenAtStone:
                return name + " is locked: take it at its stone first";
            case EarnedChoice.BossBeatenInWorld:
                return name + " is locked: beat its boss in this world first";
            case EarnedChoice.TrophyAtStone:
                return name + " is locked: place its boss's trophy on its stone first";
            default:
                return name + " is locked: beat its boss or take it at its stone first";
        }
    }

    // The powers kept on the character, as one comma-separated string.
    internal static HashSet<string> ReadTrophies(string kept)
    {
        var powers = new HashSet<string>(StringComparer.Ordinal);
        // Null or empty gives an empty set, as for a character that has no record yet.
        if (string.IsNullOrEmpty(kept))
        {
            return powers;
        }

        foreach (string entry in kept.Split(','))
        {
            // Blanks between commas are dropped, so "a,,b" and " a , b" both read as a and b.
            string power = entry.Trim();
            if (power.Length > 0)
            {
                powers.Add(power);
            }
        }

        return powers;
    }

    internal static string WriteTrophies(IEnumerable<string> powers)
    {
        var unique = new List<string>();
        foreach (string power in powers)
        {
            // A name with a comma would split into two on reading, so it is left out.
            if (!string.IsNullOrEmpty(power) && power.IndexOf(',') < 0 && !unique.Contains(power))
            {
                unique.Add(power);
            }
        }

        // Sorted so the same set always writes the same string, which keeps the record from
        // changing without cause.
        unique.Sort(StringComparer.Ordinal);
        return string.Join(",", unique);
    }

    // How many segments a wheel of `count` powers takes: each range value
    // the count exceeds moves it on to the next one.
    internal static int SegmentsFor(int count, int[] range)
    {
        // No range: one segment for each power.
        if (range == null || range.Length == 0)
        {
            return count;
        }

        // Ranges are taken in rising order; with range {8, 12} and count 10, 10 > 8 moves on to
        // 12.
        int segments = range[0];
        for (int i = 0; i < range.Length - 1; i++)
        {
            if (count > range[i])
            {
                segments = range[i + 1];
            }
        }

        return segments;
    }

    // The empty segments that fill a wheel with fewer powers than segments.
    internal static int PadsFor(int count, int[] range)
    {
        int segments = SegmentsFor(count, range);
        // No pads for an empty wheel or one that is already full.
        return count > 0 && count < segments ? segments - count : 0;
    }

    // Rounds to the nearest whole, halves to even.
    internal static int RoundToInt(float value) => (int)Math.Round(value);

    // Where a start index lands when the wheel goes from `lastSegments` to
    // `newSegments` segments, converted through whole degrees.
    internal static int AfterGameConversion(int start, int lastSegments, int newSegments)
    {
        if (newSegments <= 0 || newSegments == lastSegments)
        {
            return start;
        }

        // The old step is rounded to whole degrees first; with 7 segments 360/7 rounds to 51, so
        // start 3 becomes 153 degrees.
        float step = lastSegments > 0 ? RoundToInt(360f / lastSegments) : 0f;
        if (step == 0f)
        {
            step = RoundToInt(360f / newSegments);
        }

        if (start > 0)
        {
            start = RoundToInt(start * step);
        }

        // Then it is divided by the new whole step: 153 over 8 segments (45) is 3.4, rounding to
        // 3.
        step = RoundToInt(360f / newSegments);
        if (start > 0)
        {
            start = RoundToInt(start / step);
        }

        return start;
    }

    // A start that lands on `wanted` after the conversion: `wanted` itself
    // where it keeps, else the first one that lands there, else `wanted`;
    // -1 for none.
    internal static int StartIndexFor(int wanted, int lastSegments, int newSegments)
    {
        // Zero or less needs no start, so -1.
        if (wanted <= 0)
        {
            return -1;
        }

        if (AfterGameConversion(wanted, lastSegments, newSegments) == wanted)
        {
            return wanted;
        }

        int widest = Math.Max(Math.Max(lastSegments, newSegments), wanted);
        // A bounded search; a start beyond this many segments can't map back into the wheel.
        int span = 4 * widest + 8;
        for (int candidate = 1; candidate <= span; candidate++)
        {
            if (AfterGameConversion(candidate, lastSegments, newSegments) == wanted)
            {
                return candidate;
            }
        }

        return wanted;
    }

    // Whether an offset from the centre falls in the wheel's middle.
    internal static bool InCentre(float dx, float dy, float iconDistance)
    {
        // Also false for NaN, which every comparison fails.
        if (!(iconDistance > 0f))
        {
            return false;
        }

        // With icons 100 away, the middle is a circle of radius 40; squares are compared to save a
        // square root.
        float half = CentreShare * iconDistance;
        return dx * dx + dy * dy < half * half;
    }
}
