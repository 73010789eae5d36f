// Stand-in for the Unity engine (not Unity's code): the shared random generator. The player
// seeds it at boot, so a run is the same every time.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random rng = new System.Random(0);

        /// <summary>Restarts the sequence from a seed.</summary>
        internal static void Seed(int seed)
        {
            rng = new System.Random(seed);
        }

        /// <summary>A number in [0, 1].</summary>
        public static float value
        {
            get { return (float)(rng.Next(0, 16777217) / 16777216.0); }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    float x = (float)(rng.NextDouble() * 2.0 - 1.0), y = (float)(rng.NextDouble() * 2.0 - 1.0);
                    if (x * x + y * y <= 1f) return new Vector2(x, y);
                }
            }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return rng.Next(minInclusive, maxExclusive);
        }
    }
}
