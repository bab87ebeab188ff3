using UnityEngine;
using DrareVex.ItemStands;

namespace AddToCart;

// Which stand the "Fits a Stand" filter is asking about; `None` asks about no stand at all.
internal enum StandPick
{
    /// <summary>
    /// Declared first, so it is 0 and the default of an unset pick, which lets every item through
    /// Passes.
    /// </summary>
    None,
    Any,
    Wall,
    Flat,
    Armor
}

/// <summary>
/// A new pick needs an arm in Passes, Label, Title and MarkOf plus a place in Rows; Passes rejects
/// any unhandled value.
/// </summary>
internal static class StandRows
{
    internal const string Heading = "Fits a Stand";

    // Passes(): Does `fit` satisfy the pick? `Any stand` is the one that asks about every stand at once —
    // an item that fits ANY of them.
    internal static bool Passes(StandPick pick, Fit fit) => pick switch
    {
        StandPick.None => true,
        StandPick.Any => fit != Fit.None,
        StandPick.Wall => (fit & Fit.Wall) != 0,
        StandPick.Flat => (fit & Fit.Flat) != 0,
        StandPick.Armor => (fit & Fit.Armor) != 0,
        _ => false,
    };

    /// <summary>
    /// None gets an empty string, since Rows leaves it out and it never shows as a row.
    /// </summary>
    internal static string Label(StandPick pick) => pick switch
    {
        StandPick.Any => "Any stand",
        StandPick.Wall => "Wall item stand",
        StandPick.Flat => "Flat item stand",
        StandPick.Armor => "Armor stand",
        _ => string.Empty,
    };

    internal static string Title(StandPick pick) => pick switch
    {
        StandPick.Any => "Fits a stand",
        StandPick.Wall => "Fits the wall item stand",
        StandPick.Flat => "Fits the flat item stand",
        StandPick.Armor => "Fits the armor stand",
        _ => string.Empty,
    };

    // The `Fit` flag a pick looks for, or `None` for `Any` (an item may fit several stands, so one flag can't be it).
    internal static Fit MarkOf(StandPick pick) => pick switch
    {
        StandPick.Armor => Fit.Armor,
        StandPick.Flat => Fit.Flat,
        StandPick.Wall => Fit.Wall,
        _ => Fit.None,
    };

    // Which rows exist, in the order they're listed.
    internal static readonly StandPick[] Rows = [StandPick.Any, StandPick.Wall, StandPick.Flat, StandPick.Armor];
}
