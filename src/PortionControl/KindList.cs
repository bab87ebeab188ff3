namespace PortionControl;

/// <summary>An item that stacks, as the settings lists show it: its key, prefab, display name, group and stack size.</summary>
internal sealed class KindItem
{
    internal string SharedName;
    internal string Prefab;
    internal string Name;
    internal string Family;
    internal string? Member;
    internal int StackSize;

    /// <summary>What the search filter matches against.</summary>
    internal string Search;
}

/// <summary>
/// A category or member row in the by-category list; Key is what its amounts are stored under.
/// </summary>
internal sealed class KindCategory
{
    internal string Key;
    internal string Label;
    internal bool IsMember;
    internal int Count;
}
