using System;

namespace HouseTrained.Paths
{
    // What one kind of pathing agent is: its navmesh settings id and body measures, read once.
    internal sealed class AgentFacts
    {
        internal Pathfinding.AgentType Type;
        internal int Id;
        internal bool Swims;
        internal float SwimDepth;

        // The body measures of this agent's own navmesh settings.
        internal float Radius;
        internal float Height;

        /// <summary>
        /// -1 until the agent's settings are read.
        /// </summary>
        internal int AreaMask = -1;

        internal bool Marked
        {
            // Marked needs a walking area mask and, as the shown rules decide, a tame seen on this
            // type.
            get { return PathRules.Marked(AreaMask, TameSeen); }
        }

        internal bool Walks { get { return PathRules.Marked(AreaMask, true); } }

        // The widest reach and the tallest body of the tames seen on this agent type.
        internal float Reach { get { return Math.Max(Radius, TameReach); } }
        /// <summary>
        /// A tame's measured height, once one is noted, replaces the navmesh height even when
        /// smaller.
        /// </summary>
        internal float BodyHeight { get { return TameHeight > 0f ? TameHeight : Height; } }
        internal bool TameSeen;
        internal float TameReach;
        internal float TameHeight;
    }
}
