// Stands in for Unity (UnityEngine.Random: the engine's global random numbers).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Global pseudo-random numbers (xorshift128). Seeded from the clock at start, like Unity;
    /// InitState(seed) makes the sequence repeatable.
    /// </summary>
    public static class Random
    {
        private static uint s0, s1, s2, s3;
        private static readonly object gate = new object();

        static Random()
        {
            InitState(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);
        }

        /// <summary>Restarts the sequence from seed: the same seed gives the same numbers.</summary>
        public static void InitState(int seed)
        {
            lock (gate)
            {
                // Spread the seed over the four state words (never all zero).
                uint x = (uint)seed;
                s0 = x;
                s1 = s0 * 1812433253u + 1u;
                s2 = s1 * 1812433253u + 1u;
                s3 = s2 * 1812433253u + 1u;
                if ((s0 | s1 | s2 | s3) == 0) s3 = 1;
            }
        }

        private static uint NextUInt()
        {
            lock (gate)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        /// <summary>A float in 0..1, both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        /// <summary>A float in min..max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>An int in min..max-1 (max excluded); min when they are equal; (max, min] when reversed.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)((long)maxExclusive - minInclusive);
                return (int)(minInclusive + NextUInt() % span);
            }
            if (minInclusive > maxExclusive)
            {
                uint span = (uint)((long)minInclusive - maxExclusive);
                return (int)(minInclusive - NextUInt() % span);
            }
            return minInclusive;
        }

        /// <summary>A point inside (or on) the sphere of radius 1.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        /// <summary>A point on the surface of the sphere of radius 1.</summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    float sq = p.sqrMagnitude;
                    if (sq > 1e-4f && sq <= 1f) return p / (float)Math.Sqrt(sq);
                }
            }
        }
    }
}
