/*
 * Runs the same pen test as healing for any point and floor height, returning whether it is
 * enclosed and, through closed, how many directions are walled. Enclosed stores its inputs in
 * statics that WalledAt and WalledBetween read through delegates made once, so calls must not
 * overlap.
 */
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Feedback measures the same ring of directions as healing does.
    /// </summary>
    internal static class PenProbe
    {
        internal static bool Enclosed(Vector3 at, float ground, float reachMeters, int gapsAllowed, out int closed)
        {
            here = at;
            floor = ground;
            reach = reachMeters;
            terrain = Walls.TerrainAt(at, float.NegativeInfinity);
            // Here the test follows the terrain when the given floor height, rather than the
            // position's own height, lies within OnTerrain of it.
            follows = Mathf.Abs(terrain - ground) < HealRules.OnTerrain;
            return HealRules.Walled(walledAt, HealRules.Directions, gapsAllowed, out closed);
        }

        private static readonly System.Func<int, bool> walledAt = WalledAt;

        private static bool WalledAt(int index)
        {
            HealRules.Direction(index, HealRules.Directions, out float x, out float z);
            way = new Vector3(x, 0f, z);
            if (!follows)
            {
                return Walls.PenWallBetween(here, floor, here + (way * reach), floor);
            }

            stretchFrom = here;
            stretchGround = terrain;
            // Marches outward in Stretch-long steps, each checked from the last stop to the next
            // at their ground heights, so WalledBetween keeps stretchFrom and stretchGround
            // between calls.
            return HealRules.March(reach, HealRules.Stretch, walledBetween);
        }

        private static readonly System.Func<float, float, bool> walledBetween = WalledBetween;

        private static bool WalledBetween(float from, float to)
        {
            Vector3 stop = here + (way * to);
            float ground = Walls.TerrainAt(stop, stretchGround);
            bool walled = Walls.PenWallBetween(stretchFrom, stretchGround, stop, ground);
            stretchFrom = stop;
            stretchGround = ground;
            return walled;
        }

        private static Vector3 here;

        private static float floor;

        private static float terrain;

        private static float reach;

        private static bool follows;

        private static Vector3 way;

        private static Vector3 stretchFrom;

        private static float stretchGround;
    }
}
