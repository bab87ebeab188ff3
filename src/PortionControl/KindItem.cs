namespace PortionControl;

/// <summary>An item that stacks, as the settings lists show it: its key, prefab, display name, group and stack size.</summary>
internal sealed class KindItem
{
    /// <summary>The game's name for the thing (the shared name of its item data).</summary>
    internal string SharedName;
    /// <summary>The prefab the thing is made from.</summary>
    internal string Prefab;
    /// <summary>What the thing is called on screen.</summary>
    internal string Name;
    /// <summary>Its family: the first level of the group menus.</summary>
    internal string Family;
    /// <summary>The member group inside it, for the second level; may be empty.</summary>
    internal string? Member;
    /// <summary>How far one unit of it stacks.</summary>
    internal int StackSize;

    /// <summary>What the search filter matches against: the names and the prefab, lower case.</summary>
    internal string Search;
}

/// <summary>
/// A category or member row in the by-category list; Key is what its amounts are stored under.
/// </summary>
internal sealed class KindCategory
{
    /// <summary>Its key: the family itself, or the family's and the member group's together.</summary>
    internal string Key;
    /// <summary>What it is called on screen.</summary>
    internal string Label;
    /// <summary>True for a member group, false for the family itself.</summary>
    internal bool IsMember;
    /// <summary>How many distinct things sit under it.</summary>
    internal int Count;
}
