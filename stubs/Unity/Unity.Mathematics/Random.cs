// Stands in for Unity (Unity.Mathematics: Random).
using System;

namespace Unity.Mathematics
{
    /// <summary>A small value-type random generator (xorshift32) whose whole state is one non-zero uint.</summary>
    [Serializable]
    public struct Random
    {
        public uint state;

        /// <summary>Starts from seed, which must not be zero.</summary>
        public Random(uint seed)
        {
            if (seed == 0)
            {
                throw new ArgumentException("Random seed must be non-zero", nameof(seed));
            }
            state = seed;
            NextState();
        }

        /// <summary>Starts from seed, which must not be zero.</summary>
        public void InitState(uint seed = 0x6E624EB7u)
        {
            this = new Random(seed);
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        /// <summary>A float in [0, 1).</summary>
        public float NextFloat() => (NextState() >> 8) * (1f / 16777216f);

        /// <summary>A float in [0, max).</summary>
        public float NextFloat(float max) => NextFloat() * max;

        /// <summary>A float in [min, max).</summary>
        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

        public float3 NextFloat3() => new float3(NextFloat(), NextFloat(), NextFloat());

        public float3 NextFloat3(float3 min, float3 max) => min + NextFloat3() * (max - min);

        /// <summary>A rotation drawn uniformly over all rotations.</summary>
        public quaternion NextQuaternionRotation()
        {
            float u1 = NextFloat();
            float u2 = NextFloat() * math.PI2;
            float u3 = NextFloat() * math.PI2;
            float a = MathF.Sqrt(1f - u1);
            float b = MathF.Sqrt(u1);
            return math.normalize(new quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3)));
        }
    }
}
