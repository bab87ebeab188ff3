using UnityEngine;

namespace HouseTrained.Move
{
    /// <summary>The move part's hooks, numbered from zero with no gaps.</summary>
    internal enum MoveFeature { Follow, Strays }

    /// <summary>The way a stuck walker tries next.</summary>
    internal enum Try { Straight, SideLeft, SideRight }

    /// <summary>What a follower does this turn: walks on, settles where it is, or steps back.</summary>
    internal enum FollowAct { Move, Settle, BackOff }

    /// <summary>What a stray's home is.</summary>
    internal enum HomeKind { None, Ground, Pen, Spot }

    /// <summary>How a stray walks back.</summary>
    internal enum StrayPace { Walk, Run }

    /// <summary>A body the walker moves: the game's own walking for one tame.</summary>
    internal interface IWalkBody
    {
        Vector3 Position { get; }
        bool MoveTo(Vector3 target, bool run);
        bool LastPathFound { get; }
        void Replan();
        void MoveTowards(Vector3 direction, bool run);
        void MoveAndAvoid(Vector3 target, bool run);
        Vector3 MoveDir { get; }
        void Stop();
        bool Walkable(Vector3 point);
    }
}
