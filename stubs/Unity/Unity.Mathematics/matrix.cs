// Stands in for Unity (Unity.Mathematics: float3x3, float4x4).
using System;

namespace Unity.Mathematics
{
    /// <summary>A 3x3 float matrix stored as three columns.</summary>
    [Serializable]
    public struct float3x3 : IEquatable<float3x3>
    {
        public float3 c0;
        public float3 c1;
        public float3 c2;

        public static readonly float3x3 identity = new float3x3(new float3(1f, 0f, 0f), new float3(0f, 1f, 0f), new float3(0f, 0f, 1f));

        public float3x3(float3 c0, float3 c1, float3 c2)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
        }

        /// <summary>The rotation matrix of a unit quaternion.</summary>
        public float3x3(quaternion q)
        {
            float x = q.value.x, y = q.value.y, z = q.value.z, w = q.value.w;
            c0 = new float3(1f - 2f * (y * y + z * z), 2f * (x * y + w * z), 2f * (x * z - w * y));
            c1 = new float3(2f * (x * y - w * z), 1f - 2f * (x * x + z * z), 2f * (y * z + w * x));
            c2 = new float3(2f * (x * z + w * y), 2f * (y * z - w * x), 1f - 2f * (x * x + y * y));
        }

        /// <summary>The upper-left 3x3 part of m.</summary>
        public float3x3(float4x4 m)
        {
            c0 = m.c0.xyz;
            c1 = m.c1.xyz;
            c2 = m.c2.xyz;
        }

        public bool Equals(float3x3 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2);
        public override bool Equals(object obj) => obj is float3x3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2);
        /// <summary>
        /// Unity prints the nine numbers row by row with an f suffix; this stub prints the three
        /// columns as float3 strings. Its hash code above also differs from Unity's, which uses
        /// math.hash.
        /// </summary>
        public override string ToString() => $"float3x3({c0}, {c1}, {c2})";
    }

    /// <summary>A 4x4 float matrix stored as four columns; transforms act on column vectors (mul(m, v)).</summary>
    [Serializable]
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public static readonly float4x4 identity = new float4x4(
            new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(0f, 0f, 0f, 1f));

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        /// <summary>A rotation followed by a translation.</summary>
        public float4x4(float3x3 rotation, float3 translation)
        {
            c0 = new float4(rotation.c0, 0f);
            c1 = new float4(rotation.c1, 0f);
            c2 = new float4(rotation.c2, 0f);
            c3 = new float4(translation, 1f);
        }

        /// <summary>A rotation followed by a translation.</summary>
        public float4x4(quaternion rotation, float3 translation) : this(new float3x3(rotation), translation)
        {
        }

        /// <summary>Translation, rotation and scale: scales first, then rotates, then translates.</summary>
        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float3x3 r = new float3x3(rotation);
            return new float4x4(
                new float4(r.c0 * scale.x, 0f),
                new float4(r.c1 * scale.y, 0f),
                new float4(r.c2 * scale.z, 0f),
                new float4(translation, 1f));
        }

        public static float4x4 Translate(float3 vector) => new float4x4(float3x3.identity, vector);

        public static float4x4 Scale(float s) => Scale(s, s, s);

        public static float4x4 Scale(float3 scales) => Scale(scales.x, scales.y, scales.z);

        public static float4x4 Scale(float x, float y, float z) => new float4x4(
            new float4(x, 0f, 0f, 0f), new float4(0f, y, 0f, 0f), new float4(0f, 0f, z, 0f), new float4(0f, 0f, 0f, 1f));

        public bool Equals(float4x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object obj) => obj is float4x4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        /// <summary>
        /// Unity prints the sixteen numbers row by row with an f suffix; this stub prints the four
        /// columns as float4 strings. Its hash code above also differs from Unity's, which uses
        /// math.hash.
        /// </summary>
        public override string ToString() => $"float4x4({c0}, {c1}, {c2}, {c3})";
    }
}
