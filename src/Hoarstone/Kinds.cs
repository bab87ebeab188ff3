namespace Hoarstone
{
    /// <summary>The size of the squares a shape is worked out in.</summary>
    internal enum SquareSize
    {
        OneMetre,
        TwoMetres,
        FourMetres,
    }

    /// <summary>Which settlements keep monsters out.</summary>
    internal enum WhichSettlements
    {
        OnlyWithAHoarstone,
        EverySettlement,
    }

    /// <summary>Where the outlines are drawn.</summary>
    internal enum OutlinePlace
    {
        OnTheGround,
        OnTheMap,
        Both,
    }
}
