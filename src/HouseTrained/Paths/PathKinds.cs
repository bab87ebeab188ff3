using UnityEngine;

namespace HouseTrained.Paths
{
    /// <summary>The path part's hooks, numbered from zero with no gaps.</summary>
    internal enum PathFeature { Marks, Paths, Traps }

    /// <summary>What a defence is.</summary>
    internal enum HazardKind { None, Fire, Spikes, Trap }

    /// <summary>How a path search ended.</summary>
    internal enum PathAnswer { None, Complete, Partial, Unknown }

    /// <summary>The ground a defence covers: a box turned by Yaw about its centre, from Bottom to Top, and the liquid's level there.</summary>
    internal struct Footprint
    {
        internal Vector3 Center;
        internal float HalfX;
        internal float HalfZ;
        internal float Yaw;
        internal float Bottom;
        internal float Top;
        /// <summary>The level of water or tar over it, or negative infinity.</summary>
        internal float Liquid;
        internal HazardKind Kind;
    }

    /// <summary>What a path around defences must keep to at its ends.</summary>
    internal struct Ends
    {
        internal float Slack;
        internal float Detour;
        internal bool Fighting;
        internal float EnemyRadius;
        internal float AttackRange;
        internal bool GameReached;
    }
}
