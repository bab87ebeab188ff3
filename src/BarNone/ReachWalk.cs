using System.Collections.Generic;

namespace BarNone
{
    /// <summary>
    /// The walk Reach does over the hits of a look, laid out without Unity,
    /// so the deciding steps can be run by hand in a test program.
    /// </summary>
    internal static class ReachWalk
    {
        /// <summary>
        /// Walks the hits nearest first: your own body is skipped, the nearest other hit must
        /// be a listed piece, listed pieces that can't be used are passed through, and the
        /// next hit is the answer if it lies within reach or is a creature that shows (only
        /// while creatures count). Returns that hit's index, or -1; inReach says whether it
        /// lies within reach, showsCreature whether a creature there shows.
        /// </summary>
        internal static int Choose(IReadOnlyList<IHit> hits, int count, bool creaturesToo,
                                   float reach, out bool inReach, out bool showsCreature)
        {
            inReach = false;
            showsCreature = false;
            // True until the first hit that isn't the player's own body. It is cleared on that
            // hit, so the listed test applies only to the nearest hit.
            bool usableReached = true;
            for (int i = 0; i < count; i++)
            {
                IHit hit = hits[i];
                if (hit.IsSelf)
                {
                    continue;
                }

                bool listed = hit.IsListed;
                if (usableReached)
                {
                    usableReached = false;
                    if (!listed)
                    {
                        // The nearest hit isn't a listed piece: the game's own reach stands.
                        return -1;
                    }
                }

                // A listed piece that can be used is not passed through. The walk stops at it, and
                // it is the answer if it lies within reach.
                if (listed && !hit.IsUsable)
                {
                    // A listed piece in the way: the look goes on through it.
                    continue;
                }

                // While creatures don't count, a creature behind the piece ends the walk instead
                // of being looked past.
                if (hit.IsCreature && !creaturesToo)
                {
                    return -1;
                }
                // The test is strict. With a reach of 2 and an offset of 0.5, a hit at 2.4 m is in
                // range and a hit at 2.5 m is not.
                bool inRange = hit.EyeDistance < reach + hit.HoverOffset;
                // A creature that shows is hovered even beyond reach.
                bool shown = hit.IsCreature && hit.CreatureShows;
                if (!inRange && !shown)
                {
                    return -1;
                }

                // A shown creature beyond reach returns with inReach false. The caller then clears
                // the hover but still shows the creature.
                inReach = inRange;
                showsCreature = shown;
                return i;
            }

            // This is also reached when count is 0, or when every hit was the player's own body or
            // an unusable listed piece.
            return -1;
        }

        /// <summary>One ray hit, as the deciding steps read it.</summary>
        internal interface IHit
        {
            bool IsSelf { get; }
            bool IsListed { get; }
            bool IsUsable { get; }
            bool IsCreature { get; }
            bool CreatureShows { get; }
            float EyeDistance { get; }
            float HoverOffset { get; }
        }
    }
}
