namespace MapViewRules
{
    /// <summary>
    /// A section's switch for drawing its pins' icons or names. Follow, the default a section's settings start at,
    /// takes the value of the section it follows.
    /// </summary>
    internal enum Shown
    {
        Follow = 0,
        Show,
        Hide,
    }

    /// <summary>The corner of a map the zoom readout sits in.</summary>
    internal enum Corner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }

    /// <summary>What both maps draw of the map friends shared through a cartography table.</summary>
    internal enum FriendsMapShows
    {
        Everything,
        ExploredGroundOnly,
        PinsOnly,
    }

    /// <summary>What is done with one pin that moved by itself: left where it is drawn, moved there, or every pin drawn again.</summary>
    internal enum PinStep
    {
        Keep,
        Move,
        Redraw,
    }

    /// <summary>What is done with the map's pin redraw after the view moved: left as it stands, held back, or asked for.</summary>
    internal enum RedrawStep
    {
        Leave,
        Defer,
        Redraw,
    }
}
