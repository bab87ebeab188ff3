using UnityEngine;

namespace HouseTrained.Home
{
    /// <summary>What a tame walking home does when it comes to the edge of the area your game runs.</summary>
    internal enum AtTheEdge { PutHome, StopThere }
}

namespace HouseTrained.Pack
{
    /// <summary>What becomes of a tame watched walking home this tick.</summary>
    internal enum Watch { Watching, Done, PutHome, WalkingGiven }

    /// <summary>How a player's place was learned: his character is loaded here, his record was last heard, or he shares it on the map.</summary>
    internal enum SeenBy { Loaded, LastHeard, SharedMap }

    /// <summary>Where a player was seen, and how.</summary>
    internal readonly struct Seen
    {
        internal readonly Vector3 At;
        internal readonly long UserId;
        internal readonly SeenBy By;
        /// <summary>This game's own player.</summary>
        internal readonly bool Local;

        internal Seen(Vector3 at, long userId, SeenBy by, bool local)
        {
            At = at;
            UserId = userId;
            By = by;
            Local = local;
        }
    }
}
