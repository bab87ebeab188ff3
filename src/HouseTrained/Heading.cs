using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Which enemies a tame has let out of its sight, and for how long still.
    /// </summary>
    internal sealed class FarMemory
    {
        internal const float Lasts = 5f;

        /// <summary>
        /// Only four enemies are kept; a fifth takes the slot that ends soonest.
        /// </summary>
        private readonly object[] who = new object[4];

        private readonly float[] until = new float[4];

        internal bool Knows(object enemy, float now)
        {
            for (int i = 0; i < who.Length; i++)
            {
                if (who[i] == enemy && now < until[i])
                {
                    return true;
                }
            }

            return false;
        }

        internal void Remember(object enemy, float now)
        {
            // A known enemy keeps its slot and gets a fresh five seconds; otherwise the slot that
            // ends soonest is used, an empty one counting as ending at 0.
            int use = 0;
            for (int i = 0; i < who.Length; i++)
            {
                if (who[i] == enemy)
                {
                    use = i;
                    break;
                }

                if (until[i] < until[use])
                {
                    use = i;
                }
            }

            who[use] = enemy;
            until[use] = now + Lasts;
        }

        internal void Clear()
        {
            System.Array.Clear(who, 0, who.Length);
            System.Array.Clear(until, 0, until.Length);
        }
    }

    /// <summary>
    /// Decides when a tame kept pressed against a creature gets nudged aside, a few times per window at most.
    /// </summary>
    internal sealed class NudgeWatch
    {
        internal const float After = 1f;

        internal const float Gap = 0.25f;

        internal const int MostNudges = 3;

        internal const float Window = 10f;

        private int nudges;

        private float since = float.NaN;

        private float last = float.NaN;

        private float windowFrom = float.NaN;

        internal bool OnCreature(float now)
        {
            // Contact gaps over a quarter second start the one-second count again.
            if (float.IsNaN(since) || now - last > Gap)
            {
                since = now;
            }

            last = now;
            if (now - since < After)
            {
                return false;
            }

            // After a nudge is allowed the count starts over, so at least another second has to
            // pass before the next one.
            since = now;
            if (float.IsNaN(windowFrom) || now - windowFrom >= Window)
            {
                windowFrom = now;
                nudges = 0;
            }

            // Three nudges at most in each ten-second window; a blocked nudge still starts the
            // count over.
            if (nudges >= MostNudges)
            {
                return false;
            }

            nudges++;
            return true;
        }

        /// <summary>
        /// The way to be sent: straight away from the other, or to the right when they overlap.
        /// </summary>
        internal static Vector3 Away(Vector3 tame, Vector3 other, Vector3 right)
        {
            Vector3 away = tame - other;
            away.y = 0f;
            // When the two are level on top of each other there is no away, so the given right is
            // used.
            return away.sqrMagnitude > 0.0001f ? away.normalized : right;
        }
    }
}
