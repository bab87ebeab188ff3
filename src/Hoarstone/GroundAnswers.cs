/*
 * Answers ground questions for the shared ground interface from the mod's coverage data, and
 * reports nothing covered and no stone found while the module is off.
 */
using DrareVex.HoarstoneGround;
using UnityEngine;

namespace Hoarstone
{
    internal sealed class GroundAnswers : IGroundSource
    {
        public bool On => Module.IsOn;

        public bool Inside(Vector3 point, int layers) => Module.IsOn && Coverage.Inside(point, layers);

        /// <summary>
        /// Scans every coverage point marked Stone and compares squared horizontal distances. The
        /// limit shrinks to each closer hit, so the last one kept is the nearest, and on a tie the
        /// first stays. For within 10 the limit is 100, and a stone at dx 6, dz 8 gives 100, which
        /// is still accepted.
        /// </summary>
        public bool NearestStone(Vector3 from, float within, out Vector3 stone)
        {
            stone = from;
            if (!Module.IsOn) return false;

            var limit = (double)within * within;
            var found = false;
            foreach (var point in Coverage.Points)
            {
                if (!point.Stone) continue;
                var reach = Sq(point.X - from.x) + Sq(point.Z - from.z);
                if (reach > limit) continue;
                limit = reach;
                // The stone keeps the caller's height, because coverage points carry only X and Z.
                stone = new Vector3((float)point.X, from.y, (float)point.Z);
                found = true;
            }
            return found;
        }

        private static double Sq(double value) => value * value;
    }
}
