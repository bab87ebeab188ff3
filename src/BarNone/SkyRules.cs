using System.Collections.Generic;
using UnityEngine;

namespace BarNone
{
    /// <summary>
    /// The deciding steps of the sky tests, over flags read from the hits, laid out without
    /// the scene.
    /// </summary>
    internal static class SkyRules
    {
        /// <summary>
        /// A roof remains when the ray filled its buffer, or when any hit is neither listed
        /// nor leaky.
        /// </summary>
        internal static bool RoofRemains(int count, int bufferSize, IReadOnlyList<bool> listed, IReadOnlyList<bool> leaky)
        {
            // A full buffer counts as a roof, because the hits past it are unknown.
            if (count >= bufferSize)
            {
                return true;
            }
            for (int i = 0; i < count; i++)
            {
                // A hit lets the sky through if it is listed or leaky, and is a roof only if it is
                // neither.
                if (!listed[i] && !leaky[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a thing within the growing radius leaves the space: only a plant, and then
        /// only the crop itself or one that isn't healthy.
        /// </summary>
        internal static bool SpaceAllows(bool isPlant, bool isItself, bool isHealthy)
        {
            // Anything that isn't a plant takes the space, as does a healthy plant other than the
            // crop itself.
            return isPlant && (isItself || !isHealthy);
        }

        /// <summary>
        /// A ray is covered when it filled its buffer, or when any hit isn't listed.
        /// </summary>
        internal static bool RayCovered(int count, int bufferSize, IReadOnlyList<bool> listed)
        {
            // A full buffer counts as covered, because the hits past it are unknown.
            if (count >= bufferSize)
            {
                return true;
            }
            for (int i = 0; i < count; i++)
            {
                if (!listed[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The share of covered rays, 0 when there are none.</summary>
        internal static float Share(int covered, int rays)
        {
            // For example, 3 of 8 rays gives 0.375. With zero rays the result is 0 rather than a
            // division by zero.
            return rays > 0 ? (float)covered / rays : 0f;
        }

        /// <summary>Whether a cover reading (-1 for none) is below the allowed cover.</summary>
        internal static bool FreeSpace(float cover, float maxCover)
        {
            // For example, a cover of 0.3 is free when the allowed cover is 0.5, and 0.5 is not. A
            // reading of -1 is never free.
            return cover >= 0f && cover < maxCover;
        }
    }
}
