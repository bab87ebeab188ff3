namespace Grounded;

/// <summary>How the key works.</summary>
internal enum KeyMode
{
    /// <summary>Pieces lie on the floor while the key is held (the default).</summary>
    Hold,
    /// <summary>A press and release while building switches it on, the next off.</summary>
    Toggle,
    /// <summary>No key needed.</summary>
    Always
}

/// <summary>Which pieces lie on the floor while the key works.</summary>
internal enum WhichPieces
{
    /// <summary>Only a rug in hand (the default).</summary>
    Rugs,
    /// <summary>Whatever the hammer places.</summary>
    AnyPiece
}

/// <summary>Where the floor is looked for.</summary>
internal enum LookUnder
{
    /// <summary>Under the cursor (the default).</summary>
    Cursor,
    /// <summary>Under the whole rug, its corners too; the highest floor wins.</summary>
    WholeRug
}

/// <summary>What a piece counts as.</summary>
internal enum PieceKind
{
    Rug,
    Floor,
    Other
}

/// <summary>Where the walk over the hits settled.</summary>
internal enum Outcome
{
    /// <summary>The game's own placement stays.</summary>
    GameOwn,
    /// <summary>On a floor.</summary>
    Floor,
    /// <summary>On what lies behind the rugs, as it is.</summary>
    Behind
}

/// <summary>How a rug lies over rugs already there.</summary>
internal enum Overlap
{
    /// <summary>A step above the rugs under it drawn at nearly its height (the default).</summary>
    OnTop,
    /// <summary>As low as it can without touching another, so a row of rugs stays one rug deep.</summary>
    OneRugDeep
}
