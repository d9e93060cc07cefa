// Stands in for Unity (Unity.Mathematics: the math functions).
using System;
using System.Runtime.CompilerServices;

namespace Unity.Mathematics
{
    /// <summary>Scalar, vector, quaternion and matrix functions with real results.</summary>
    public static partial class math
    {
        public const float PI = 3.14159265f;
        public const float PI2 = 6.28318531f;

        // ---- min / max / clamp ----
        public static int min(int a, int b) => a < b ? a : b;
        public static uint min(uint a, uint b) => a < b ? a : b;
        public static float min(float a, float b) => float.IsNaN(b) || a < b ? a : b;
        public static float2 min(float2 a, float2 b) => new float2(min(a.x, b.x), min(a.y, b.y));
        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static int2 min(int2 a, int2 b) => new int2(min(a.x, b.x), min(a.y, b.y));
        public static int max(int a, int b) => a > b ? a : b;
        public static uint max(uint a, uint b) => a > b ? a : b;
        public static float max(float a, float b) => float.IsNaN(b) || a > b ? a : b;
        public static float2 max(float2 a, float2 b) => new float2(max(a.x, b.x), max(a.y, b.y));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
        public static int2 max(int2 a, int2 b) => new int2(max(a.x, b.x), max(a.y, b.y));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float2 clamp(float2 x, float2 a, float2 b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static int2 clamp(int2 x, int2 a, int2 b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float3 saturate(float3 x) => clamp(x, 0f, 1f);

        // ---- simple scalar functions ----
        public static int abs(int x) => x < 0 ? -x : x;
        public static float abs(float x) => MathF.Abs(x);
        public static float2 abs(float2 x) => new float2(abs(x.x), abs(x.y));
        public static float3 abs(float3 x) => new float3(abs(x.x), abs(x.y), abs(x.z));
        public static int2 abs(int2 x) => new int2(abs(x.x), abs(x.y));
        public static float floor(float x) => MathF.Floor(x);
        /// <summary>Rounds to the nearest integer, halves to even.</summary>
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float frac(float x) => x - MathF.Floor(x);
        public static float2 frac(float2 x) => new float2(frac(x.x), frac(x.y));
        public static float3 frac(float3 x) => new float3(frac(x.x), frac(x.y), frac(x.z));
        /// <summary>Remainder of x / y with the sign of x.</summary>
        public static float fmod(float x, float y) => x % y;
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float rsqrt(float x) => 1f / MathF.Sqrt(x);
        public static float exp(float x) => MathF.Exp(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float acos(float x) => MathF.Acos(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float radians(float x) => x * 0.0174532925f;
        public static float degrees(float x) => x * 57.295779513f;
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float2 lerp(float2 x, float2 y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float4 lerp(float4 x, float4 y, float s) => x + s * (y - x);
        public static float smoothstep(float a, float b, float x)
        {
            float t = saturate((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // ---- vector geometry ----
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float dot(quaternion a, quaternion b) => dot(a.value, b.value);
        public static float3 cross(float3 a, float3 b) =>
            new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float2 x) => dot(x, x);
        public static float lengthsq(float3 x) => dot(x, x);
        public static float length(float2 x) => MathF.Sqrt(dot(x, x));
        public static float length(float3 x) => MathF.Sqrt(dot(x, x));
        public static float length(float4 x) => MathF.Sqrt(dot(x, x));
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
        public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
        public static float2 normalize(float2 x) => x * rsqrt(dot(x, x));
        public static float3 normalize(float3 x) => x * rsqrt(dot(x, x));
        public static float4 normalize(float4 x) => x * rsqrt(dot(x, x));

        /// <summary>x normalised, or defaultvalue when x is too short (or not finite) to normalise.</summary>
        public static float2 normalizesafe(float2 x, float2 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.17549435e-38f && !float.IsInfinity(len) ? x * rsqrt(len) : defaultvalue;
        }

        /// <summary>x normalised, or defaultvalue when x is too short (or not finite) to normalise.</summary>
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.17549435e-38f && !float.IsInfinity(len) ? x * rsqrt(len) : defaultvalue;
        }

        public static float3 up() => new float3(0f, 1f, 0f);

        // ---- quaternions ----
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value;
            float4 q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        /// <summary>The vector v rotated by the unit quaternion q.</summary>
        public static float3 mul(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static float3 rotate(quaternion q, float3 v) => mul(q, v);

        /// <summary>The inverse rotation (conjugate divided by the squared norm).</summary>
        public static quaternion inverse(quaternion q)
        {
            float4 v = q.value;
            return new quaternion(new float4(-v.x, -v.y, -v.z, v.w) / dot(v, v));
        }

        public static quaternion normalize(quaternion q) => new quaternion(normalize(q.value));

        public static quaternion normalizesafe(quaternion q)
        {
            float len = dot(q.value, q.value);
            return len > 1.17549435e-38f && !float.IsInfinity(len) ? new quaternion(q.value * rsqrt(len)) : quaternion.identity;
        }

        /// <summary>Normalised linear interpolation along the shorter arc.</summary>
        public static quaternion nlerp(quaternion q1, quaternion q2, float t)
        {
            float4 b = dot(q1, q2) < 0f ? -q2.value : q2.value;
            return normalize(new quaternion(lerp(q1.value, b, t)));
        }

        /// <summary>Spherical interpolation along the shorter arc; nlerp when the two are nearly equal.</summary>
        public static quaternion slerp(quaternion q1, quaternion q2, float t)
        {
            float d = dot(q1, q2);
            float4 b = q2.value;
            if (d < 0f)
            {
                d = -d;
                b = -b;
            }
            if (d > 0.9995f)
            {
                return nlerp(q1, new quaternion(b), t);
            }
            float angle = MathF.Acos(d);
            float s = 1f / MathF.Sin(angle);
            float w1 = MathF.Sin((1f - t) * angle) * s;
            float w2 = MathF.Sin(t * angle) * s;
            return new quaternion(q1.value * w1 + b * w2);
        }

        // ---- matrices ----
        public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;

        public static float4x4 mul(float4x4 a, float4x4 b) =>
            new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));

        public static float3 mul(float3x3 m, float3 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z;

        /// <summary>The point p transformed by m (with w = 1, no perspective divide).</summary>
        public static float3 transform(float4x4 m, float3 p) => mul(m, new float4(p, 1f)).xyz;

        /// <summary>The direction d transformed by m (with w = 0).</summary>
        public static float3 rotate(float4x4 m, float3 d) => mul(m, new float4(d, 0f)).xyz;

        /// <summary>The general inverse of m by cofactors.</summary>
        public static float4x4 inverse(float4x4 m)
        {
            float[] a = new float[16];
            float[] inv = new float[16];
            for (int c = 0; c < 4; c++)
            {
                float4 col = c == 0 ? m.c0 : c == 1 ? m.c1 : c == 2 ? m.c2 : m.c3;
                for (int r = 0; r < 4; r++)
                {
                    a[c * 4 + r] = col[r];
                }
            }
            float det = Inverse4x4.Adjugate(a, inv);
            float invDet = 1f / det;
            return new float4x4(
                new float4(inv[0], inv[1], inv[2], inv[3]) * invDet,
                new float4(inv[4], inv[5], inv[6], inv[7]) * invDet,
                new float4(inv[8], inv[9], inv[10], inv[11]) * invDet,
                new float4(inv[12], inv[13], inv[14], inv[15]) * invDet);
        }

        // ---- bits and hashing ----
        public static int countbits(int x) => System.Numerics.BitOperations.PopCount((uint)x);
        public static int countbits(uint x) => System.Numerics.BitOperations.PopCount(x);
        public static int countbits(ulong x) => System.Numerics.BitOperations.PopCount(x);
        public static uint asuint(float x) => BitConverter.SingleToUInt32Bits(x);
        public static uint asuint(int x) => (uint)x;

        /// <summary>A 32-bit hash of the two components, the same in every process.</summary>
        public static uint hash(int2 v)
        {
            uint h = (uint)v.x * 0x83B58237u + (uint)v.y * 0xA9D919BFu;
            // Unity returns the weighted sum plus the constant as it is; this stub also passes it
            // through mix, so its hashes, and int2 hash codes, differ from Unity's.
            return mix(h + 0x4C2D7C4Du);
        }

        /// <summary>A 32-bit hash of the three components, the same in every process.</summary>
        public static uint hash(float3 v)
        {
            uint h = asuint(v.x) * 0x9B13B92Du + asuint(v.y) * 0x4ABF0813u + asuint(v.z) * 0x86068063u;
            // Unity returns this sum without mix, so float3 hashes here also differ from Unity's.
            return mix(h + 0xD75513F9u);
        }

        /// <summary>Avalanches the bits of h (a murmur-style finaliser).</summary>
        static uint mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x85EBCA6Bu;
            h ^= h >> 13;
            h *= 0xC2B2AE35u;
            h ^= h >> 16;
            return h;
        }
    }

    /// <summary>The part of the 4x4 inverse that float4x4 and Matrix4x4 share.</summary>
    internal static class Inverse4x4
    {
        /// <summary>
        /// Fills inv with the adjugate of the column-major 4x4 matrix a by cofactor expansion (the formula is
        /// symmetric under transposition) and returns the determinant.
        /// </summary>
        public static float Adjugate(float[] a, float[] inv)
        {
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            return a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
        }
    }

    /// <summary>Component access by index for the vectors, whose components lie in order from x.</summary>
    internal static class Components
    {
        /// <summary>The component at index of a vector of count components starting at first.</summary>
        public static ref T At<T>(ref T first, int count, int index)
        {
            if ((uint)index >= (uint)count)
            {
                // Unity checks the index only when collection safety checks are enabled, and then
                // throws ArgumentException; this stub always checks and throws
                // ArgumentOutOfRangeException, which derives from ArgumentException.
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return ref Unsafe.Add(ref first, index);
        }
    }
}
