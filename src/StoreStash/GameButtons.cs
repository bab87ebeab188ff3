using System;
using System.Collections.Generic;

namespace StoreStash;

/// <summary>
/// The game's own buttons a key pressed pointing at a chest may also be bound to (walking, auto pickup, the hotbar
/// and the rest of what the game does in the world), and which of them a key's input path is bound to.
/// </summary>
internal static class GameButtons
{
    /// <summary>The game's buttons that act in the world, by their names in the game's table.</summary>
    internal static readonly string[] Candidates =
    {
        "ToggleWalk", "AutoPickup", "GP", "Sit", "Use", "Hide", "Inventory", "Map",
        "OpenRadial", "OpenEmote", "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4",
        "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8",
    };

    /// <summary>The candidates whose input path is <paramref name="path"/>, as <paramref name="pathOf"/> reads each.</summary>
    internal static IEnumerable<string> BoundTo(string path, IEnumerable<string> candidates, Func<string, string> pathOf)
    {
        if (string.IsNullOrEmpty(path)) yield break;
        foreach (string name in candidates)
            if (string.Equals(pathOf(name), path, StringComparison.OrdinalIgnoreCase)) yield return name;
    }
}
