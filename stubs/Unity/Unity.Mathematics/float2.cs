// Stands in for Unity (Unity.Mathematics: float2).
using System;

namespace Unity.Mathematics
{
    /// <summary>A two-component float vector with component-wise operators.</summary>
    [Serializable]
    public struct float2 : IEquatable<float2>, IFormattable
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float2(float v)
        {
            x = v;
            y = v;
        }

        public static readonly float2 zero = default;

        /// <summary>Component access by index 0..1.</summary>
        public float this[int index]
        {
            get => Components.At(ref x, 2, index);
            set => Components.At(ref x, 2, index) = value;
        }

        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        public float2 yx { get => new float2(y, x); set { y = value.x; x = value.y; } }

        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator %(float2 a, float2 b) => new float2(a.x % b.x, a.y % b.y);
        public static float2 operator +(float2 a, float b) => new float2(a.x + b, a.y + b);
        public static float2 operator -(float2 a, float b) => new float2(a.x - b, a.y - b);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);
        public static float2 operator +(float a, float2 b) => new float2(a + b.x, a + b.y);
        public static float2 operator -(float a, float2 b) => new float2(a - b.x, a - b.y);
        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);
        public static float2 operator /(float a, float2 b) => new float2(a / b.x, a / b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator +(float2 a) => a;

        public static bool2 operator ==(float2 a, float2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator !=(float2 a, float2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator <(float2 a, float2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator >(float2 a, float2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator <=(float2 a, float2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator >=(float2 a, float2 b) => new bool2(a.x >= b.x, a.y >= b.y);

        /// <summary>
        /// Unity compares each component with ==, so a vector holding NaN never equals itself
        /// there; float.Equals used in this stub counts NaN as equal to NaN.
        /// </summary>
        public bool Equals(float2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object obj) => obj is float2 other && Equals(other);
        /// <summary>
        /// Unity returns math.hash of the vector; HashCode.Combine in this stub is seeded per
        /// process, so hash codes change between runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
        public string ToString(string format, IFormatProvider provider) =>
            $"float2({x.ToString(format, provider)}f, {y.ToString(format, provider)}f)";
    }
}
