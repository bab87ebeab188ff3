namespace AFKRaidBlocker
{
    /// <summary>What keeps you counted as there.</summary>
    internal enum InputCounts { MovementKeysAndMouse, MovementOnly }

    /// <summary>When a ship's seat makes you away.</summary>
    internal enum ShipSeatRule { WhileStill, Always, Never }

    /// <summary>Whether a seat that counts makes you away at once, or after the same minutes as standing idle.</summary>
    internal enum SeatTiming { AtOnce, AfterSameMinutes }

    /// <summary>What is held off while you are away.</summary>
    internal enum HeldOff { RaidsThatNeedABase, EveryRandomEvent }

    /// <summary>Where the away and back messages show.</summary>
    internal enum MessagePlace { Centre, TopLeft, None }

    /// <summary>What the player sits or lies on, if anything.</summary>
    internal enum Seat { None, Emote, Chair, Bed, Lying, ShipSeat, Helm, Saddle }

    /// <summary>Why the player counts as away, or <see cref="Present"/> while they don't.</summary>
    internal enum Why { Present, NoMovement, Emote, Chair, Bed, Lying, ShipSeat, Helm, Saddle }

    /// <summary>What the player is attached to or doing, read from the game for one frame.</summary>
    internal struct SeatFacts
    {
        internal bool InBed;
        internal bool Attached;
        internal bool AtHelm;
        internal bool Riding;
        internal bool Chair;
        internal bool OnShip;
        internal bool Emote;
        internal string ChairPose;
    }

    /// <summary>One frame's reading of the player, for the away rules.</summary>
    internal struct Sample
    {
        internal double Now;
        internal bool Moved;
        internal bool Input;
        internal bool Still;
        internal Seat Seat;
    }

    /// <summary>Another player's place relative to you on the flat, and whether they are away.</summary>
    internal struct Other
    {
        internal float Dx;
        internal float Dz;
        internal bool Away;
    }
}
