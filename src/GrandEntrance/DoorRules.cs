using System;
using System.Collections.Generic;

namespace GrandEntrance;

/// <summary>
/// Which doors are grouped, and which go with the one a key just opened, as pure data and rules (no game in them), part of the mod's testable logic.
/// </summary>
internal static class DoorRules
{
    /// <summary>
    /// What separates two door names in the setting text.
    /// </summary>
    internal const string Separators = ",;";

    /// <summary>
    /// How far over the chosen range another door may stand and still go with the one pressed.
    /// </summary>
    internal const float Tolerance = 0.05f;

    /// <summary>
    /// The doors the entry names (comma, semicolon, space, tab, new line).
    /// </summary>
    internal static HashSet<string> Names(string text)
    {
        // Case is ignored, so "Wood_Gate" lists wood_gate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text))
            return names;

        // Spaces and line breaks separate too, on top of DoorRules.Separators.
        foreach (var token in text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = token.Trim();
            if (name.Length > 0)
                names.Add(name);
        }
        return names;
    }

    internal static bool Listed(string listText, string prefab)
    {
        // An empty prefab name is never listed, even against an empty entry.
        return !string.IsNullOrEmpty(prefab) && Names(listText).Contains(prefab);
    }

    /// <summary>
    /// A door that needs a key of its own, or that stays open once opened, is never moved by this mod.
    /// </summary>
    internal static bool Usable(DoorFacts door)
    {
        return !door.NeedsKey && !door.StaysOpen;
    }

    /// <summary>
    /// Whether a key press on "pressed" is one this mod would open or close other doors with. A door that's already moving is not pressed again by the game, so neither is this.
    /// </summary>
    internal static bool PressMoves(DoorFacts pressed)
    {
        return Usable(pressed) && pressed.Ready && pressed.WardAllows;
    }

    /// <summary>
    /// Whether "other" is moved by the same press on "pressed": the same kind of door, within the range plus the tolerance, usable, standing still, and not kept shut by a ward. With sameStateOnly, only a door in the state the pressed one was in goes with it.
    /// </summary>
    internal static bool Moves(DoorFacts pressed, DoorFacts other, float radius, bool sameStateOnly)
    {
        // A range of zero or less moves no door. Names compare case-sensitively here, unlike the
        // list.
        if (radius <= 0f || !string.Equals(pressed.Prefab, other.Prefab, StringComparison.Ordinal))
            return false;

        var dx = other.X - pressed.X;
        var dy = other.Y - pressed.Y;
        var dz = other.Z - pressed.Z;
        // With the default 4 m range the limit is 4.05 m, so a gate at 4.02 m still goes along.
        var limit = radius + Tolerance;
        // Squared distances avoid a square root; limit is positive since radius is.
        if (dx * dx + dy * dy + dz * dz > limit * limit)
            return false;

        if (!Usable(other) || !other.Ready || !other.WardAllows)
            return false;

        // With sameStateOnly, a door goes along only if it was in the state the pressed door was
        // in before the press.
        return !sameStateOnly || other.Open == pressed.Open;
    }
}
