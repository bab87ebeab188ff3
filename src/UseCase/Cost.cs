using System;

namespace UseCase;

/// <summary>
/// What a recipe or piece costs in one item.
/// «Levels[i]» is the amount at level «i».
/// </summary>
internal sealed class Cost
{
    internal int Amount;

    /// <summary>The item's prefab name, so it is told apart from another item with the same display name.</summary>
    internal string Item = string.Empty;
    /// <summary>
    /// Empty when the cost has no levels, never null.
    /// </summary>
    internal int[] Levels = Array.Empty<int>();
    internal int PerLevel;
    internal bool Upgrader;
}
