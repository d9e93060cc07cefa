// Stands in for Unity (Unity.Mathematics: quaternion).
using System;

namespace Unity.Mathematics
{
    /// <summary>A rotation as a unit quaternion; value.xyz is the vector part, value.w the scalar part.</summary>
    [Serializable]
    public struct quaternion : IEquatable<quaternion>, IFormattable
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        /// <summary>The rotation of an orthonormal basis given as the columns of m.</summary>
        public quaternion(float3x3 m)
        {
            float3 a = m.c0;
            float3 b = m.c1;
            float3 c = m.c2;
            float trace = a.x + b.y + c.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                value = new float4((b.z - c.y) / s, (c.x - a.z) / s, (a.y - b.x) / s, 0.25f * s);
            }
            else if (a.x > b.y && a.x > c.z)
            {
                float s = MathF.Sqrt(1f + a.x - b.y - c.z) * 2f;
                value = new float4(0.25f * s, (b.x + a.y) / s, (c.x + a.z) / s, (b.z - c.y) / s);
            }
            else if (b.y > c.z)
            {
                float s = MathF.Sqrt(1f + b.y - a.x - c.z) * 2f;
                value = new float4((b.x + a.y) / s, 0.25f * s, (c.y + b.z) / s, (c.x - a.z) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + c.z - a.x - b.y) * 2f;
                value = new float4((c.x + a.z) / s, (c.y + b.z) / s, 0.25f * s, (a.y - b.x) / s);
            }
            value = math.normalize(value);
        }

        /// <summary>The rotation part of a transform matrix (its upper 3x3 columns, assumed unscaled).</summary>
        public quaternion(float4x4 m) : this(new float3x3(m))
        {
        }

        public static implicit operator quaternion(float4 v) => new quaternion(v);
        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        /// <summary>A rotation of angle radians about the unit vector axis.</summary>
        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = MathF.Sin(0.5f * angle);
            float c = MathF.Cos(0.5f * angle);
            return new quaternion(new float4(axis * s, c));
        }

        public static quaternion RotateY(float angle) => AxisAngle(new float3(0f, 1f, 0f), angle);

        /// <summary>A rotation that turns +Z to forward and +Y towards up; both must be unit length and not parallel.</summary>
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 right = math.normalize(math.cross(up, forward));
            return new quaternion(new float3x3(right, math.cross(forward, right), forward));
        }

        /// <summary>Like LookRotation but normalises its inputs and gives identity when they are zero or parallel.</summary>
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float fl = math.lengthsq(forward);
            float ul = math.lengthsq(up);
            if (!(fl > 1e-35f) || !(ul > 1e-35f) || float.IsInfinity(fl) || float.IsInfinity(ul))
            {
                return identity;
            }
            float3 f = forward / MathF.Sqrt(fl);
            float3 r = math.cross(up / MathF.Sqrt(ul), f);
            float rl = math.lengthsq(r);
            if (!(rl > 1e-35f) || float.IsInfinity(rl))
            {
                return identity;
            }
            r /= MathF.Sqrt(rl);
            return new quaternion(new float3x3(r, math.cross(f, r), f));
        }

        public bool Equals(quaternion other) => value.Equals(other.value);
        public override bool Equals(object obj) => obj is quaternion other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
        public string ToString(string format, IFormatProvider provider) =>
            $"quaternion({value.x.ToString(format, provider)}f, {value.y.ToString(format, provider)}f, {value.z.ToString(format, provider)}f, {value.w.ToString(format, provider)}f)";
    }
}
