using System.Collections.Generic;

namespace AFKRaidBlocker
{
    /// <summary>
    /// Whether any player who isn't away is close by.
    /// </summary>
    internal static class Nearby
    {
        internal const int RaidReach = 96;

        internal const int MostMetres = 128;

        /// <summary>
        /// Extra distance allowed when someone was already found there last time, so the answer doesn't
        /// flicker at the edge.
        /// </summary>
        internal const float Margin = 4f;

        /// <returns>Whether any player who isn't away is within <paramref name="metres"/> on the flat.</returns>
        internal static bool AnyoneThere(List<Other> others, float metres, bool wasThere = false)
        {
            // A reach of zero or less means nobody is ever close.
            if (metres <= 0 || others == null) return false;

            // With 96 metres and someone found last time, the test reaches 100 metres, so stepping
            // just past 96 doesn't flip the answer.
            float reach = wasThere ? metres + Margin : metres;
            float squared = reach * reach;
            foreach (Other other in others)
            {
                if (other.Away) continue;
                // Squared distances avoid a square root; height is left out, so the test is flat.
                if (other.Dx * other.Dx + other.Dz * other.Dz <= squared) return true;
            }
            return false;
        }
    }
}
