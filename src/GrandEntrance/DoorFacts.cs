namespace GrandEntrance;

/// <summary>
/// What the rules know of one door at the moment of a press: its kind, where it stands, whether it is open, whether it
/// stands still, and what keeps it from being moved.
/// </summary>
internal struct DoorFacts
{
    /// <summary>The door's prefab name, its kind.</summary>
    internal string Prefab;
    internal float X, Y, Z;
    internal bool Open;
    /// <summary>Standing still, so the game would take a press on it.</summary>
    internal bool Ready;
    /// <summary>It opens only with a key item.</summary>
    internal bool NeedsKey;
    /// <summary>Once open, it can't be closed again.</summary>
    internal bool StaysOpen;
    /// <summary>No ward keeps the player from using it.</summary>
    internal bool WardAllows;
}
