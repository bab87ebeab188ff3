using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Says when the same target has stayed out of reach long enough to let go of it.
    /// </summary>
    internal sealed class LetGoWatch
    {
        private float firstAt = float.NaN;

        private object watched;

        internal bool Check(object target, bool outOfReach, float now, float after)
        {
            // Any change of target, or being in reach, starts the wait over; a null target never
            // counts.
            if (!outOfReach || target == null || target != watched)
            {
                watched = outOfReach ? target : null;
                firstAt = outOfReach && target != null ? now : float.NaN;
                return false;
            }

            // Returns true from then on until the target changes or comes back in reach.
            return now - firstAt >= after;
        }

        internal void Reset()
        {
            watched = null;
            firstAt = float.NaN;
        }
    }
}
