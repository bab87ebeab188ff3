namespace ComfortBuild
{
    /// <summary>How a piece that would add no comfort looks.</summary>
    internal enum NothingLook
    {
        GreyWithTick,
        DimmedWithTick,
        TickOnly,
    }

    /// <summary>Which side of the build panel the comfort line sits by.</summary>
    internal enum LineSide
    {
        Right,
        Left,
        Off,
    }

    /// <summary>The order of the pieces within a group on the Comfort tab.</summary>
    internal enum PieceOrder
    {
        Progression,
        ComfortHighestFirst,
        Name,
    }

    /// <summary>A corner of a piece's picture.</summary>
    internal enum Corner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }
}
