// Plain stand-in for the Unity engine: Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        // Fixed default seed so runs are repeatable.
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed) { rng = new System.Random(seed); }

        // Uniform in [0, 1], both ends inclusive like Unity.
        public static float value => rng.Next(0, (1 << 24) + 1) / 16777216f;

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive) return minInclusive;
            long span = Math.Abs((long)maxExclusive - minInclusive);
            long step = span <= int.MaxValue ? rng.Next((int)span) : (long)(rng.NextDouble() * span);
            // A reversed range gives values in (maxExclusive, minInclusive].
            return (int)(maxExclusive > minInclusive ? minInclusive + step : minInclusive - step);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = rng.NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

    }
}
