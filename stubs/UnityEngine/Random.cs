// Stand-in for the Unity engine's Random: uniform draws from one seeded generator, which a host or a test can
// seed with InitState for a repeatable run.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random draws = new System.Random(1);

        public static void InitState(int seed) => draws = new System.Random(seed);

        /// <summary>A whole number from min up to, not including, max; min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : draws.Next(minInclusive, maxExclusive);

        /// <summary>A number from min to max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)draws.NextDouble() * (maxInclusive - minInclusive);

        public static float value => (float)draws.NextDouble();

        /// <summary>A point inside the ball of radius one about the origin, every point as likely.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 point = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (point.sqrMagnitude <= 1f) return point;
                }
            }
        }
    }
}
