namespace HouseTrained.Icons
{
    /// <summary>A tame's state icon; each is one bit, 1 &lt;&lt; its number, in the set shown.</summary>
    internal enum TameIcon { None, Ridden, Attack, Fighting, Returning, Patrolling, Staying, Following, Free }

    /// <summary>Whose tames get icons.</summary>
    internal enum IconWhose { Yours, YoursAndFriends }

    /// <summary>The retired setting of when icons showed, kept to carry a saved value over once.</summary>
    internal enum IconWhen { Always, Never }

    /// <summary>A picture drawn: the target mark, the kept heart, and one per state icon.</summary>
    internal enum Shape { Target, Heart, Horseshoe, Sword, CrossedSwords, House, CirclingArrow, Pause, Paw, Ring }

    /// <summary>What is known of one tame for its icons.</summary>
    internal struct TameFacts
    {
        internal bool FollowsYou;
        internal bool FollowsOther;
        internal bool Stays;
        internal bool PatrolMark;
        internal bool GoingHome;
        internal bool HasTarget;
        internal bool InAttack;
        internal bool Ridden;
        internal bool RiddenByYou;
    }
}
