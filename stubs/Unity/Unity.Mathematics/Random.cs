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

        /// <summary>A generator for the index-th of many parallel streams (index may be zero).</summary>
        public static Random CreateFromIndex(uint index)
        {
            uint h = index + 0x62BD5F8Du;
            h ^= h >> 16;
            h *= 0x85EBCA6Bu;
            h ^= h >> 13;
            h *= 0xC2B2AE35u;
            h ^= h >> 16;
            return new Random(h == 0 ? 0x6E624EB7u : h);
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        public bool NextBool() => (NextState() & 1) == 1;

        public uint NextUInt() => NextState() - 1u;

        /// <summary>A uint in [min, max).</summary>
        public uint NextUInt(uint min, uint max) => max <= min ? min : min + (uint)(((ulong)NextState() - 1u) * (max - min) >> 32);

        public int NextInt() => (int)NextState() ^ int.MinValue;

        /// <summary>An int in [0, max).</summary>
        public int NextInt(int max) => NextInt(0, max);

        /// <summary>An int in [min, max).</summary>
        public int NextInt(int min, int max)
        {
            if (max <= min)
            {
                return min;
            }
            ulong range = (ulong)((long)max - min);
            return (int)((long)min + (long)(((ulong)NextState() - 1u) * range >> 32));
        }

        /// <summary>A float in [0, 1).</summary>
        public float NextFloat() => (NextState() >> 8) * (1f / 16777216f);

        /// <summary>A float in [0, max).</summary>
        public float NextFloat(float max) => NextFloat() * max;

        /// <summary>A float in [min, max).</summary>
        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

        public float2 NextFloat2() => new float2(NextFloat(), NextFloat());

        public float2 NextFloat2(float2 min, float2 max) => min + NextFloat2() * (max - min);

        public float3 NextFloat3() => new float3(NextFloat(), NextFloat(), NextFloat());

        public float3 NextFloat3(float3 min, float3 max) => min + NextFloat3() * (max - min);

        public float2 NextFloat2Direction()
        {
            float angle = NextFloat() * math.PI2;
            return new float2(MathF.Cos(angle), MathF.Sin(angle));
        }

        public float3 NextFloat3Direction()
        {
            float z = NextFloat() * 2f - 1f;
            float r = MathF.Sqrt(MathF.Max(1f - z * z, 0f));
            float angle = NextFloat() * math.PI2;
            return new float3(MathF.Cos(angle) * r, MathF.Sin(angle) * r, z);
        }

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
