using UnityEngine;

namespace HouseTrained.Fight
{
    /// <summary>What brought a tame to a fight; printed in the log by name.</summary>
    internal enum Why { None, Sic, Defend, Hunt, HitBy, Game }

    /// <summary>What a tame is doing when it may fight: nothing of ours, following, staying, patrolling, or on a Hoarstone's ground.</summary>
    internal enum Post { Plain, Following, Stay, Patrol, Ground }

    /// <summary>What makes a creature one a tame defends you from.</summary>
    internal enum DefendWhen { AttackedYou, TargetedYou }

    /// <summary>Which tames defend you.</summary>
    internal enum DefendWhich { Followers, FollowersAndStaying, EveryTame }

    /// <summary>The Attack word a player said last: its number and the creature it was said at (none: Call back).</summary>
    internal struct SicCommand
    {
        internal readonly long Seq;
        internal readonly ZDOID Target;

        internal SicCommand(long seq, ZDOID target)
        {
            Seq = seq;
            Target = target;
        }

        /// <summary>A word sending tames at a creature; one with no creature calls them back.</summary>
        internal bool Active => !Target.IsNone();
    }

    /// <summary>A creature after a player: when it last hit him and when it last went for him, in world seconds (NaN: never).</summary>
    internal struct Threat
    {
        internal ZDOID Who;
        internal double AttackedAt;
        internal double TargetedAt;
    }

    /// <summary>The distances a tame's fighting keeps to, in metres.</summary>
    internal struct Limits
    {
        internal float FollowReach;
        internal int DefendReach;
        internal int SicChase;
        internal float Area;
        internal int Chase;
        internal int HuntStay;
        internal int HuntBeyond;
        internal bool ChaseFromGround;
    }

    /// <summary>A tame as the fighting rules see it.</summary>
    internal struct Tame
    {
        internal Post Post;
        internal Vector3 Here;
        /// <summary>Its patrol or stay spot.</summary>
        internal Vector3 Spot;
        internal GroundState Ground;
        internal bool GroundFight;
        internal float SinceHurt;
        internal float Now;
        internal float HeeledUntil;
        internal float HeeledAt;
        internal float GaveUpUntil;
        internal float GaveUpAt;
        internal double GaveUpWorld;
        internal Limits Limits;
        /// <summary>The middle of the Hoarstone's ground it keeps to.</summary>
        internal Vector3 Home;
    }

    /// <summary>A creature the tame may go for, and why.</summary>
    internal struct Candidate
    {
        internal Why Why;
        internal Vector3 At;
        /// <summary>Where reach is measured from (the player), or NaN.</summary>
        internal Vector3 Player;
        /// <summary>Where a hunt on it began, or NaN.</summary>
        internal Vector3 Anchor;
        internal bool HeeledFrom;
        internal bool GaveUpOn;
        internal float HitAt;
        internal double ThreatHitAt;
        internal bool InReach;
    }
}
