// Stands in for Unity (Unity.Mathematics: int2).
using System;

namespace Unity.Mathematics
{
    /// <summary>A two-component int vector with component-wise operators.</summary>
    [Serializable]
    public struct int2 : IEquatable<int2>, IFormattable
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int2(int v)
        {
            x = v;
            y = v;
        }

        public static readonly int2 zero = default;

        /// <summary>Component access by index 0..1.</summary>
        public int this[int index]
        {
            get => Components.At(ref x, 2, index);
            set => Components.At(ref x, 2, index) = value;
        }

        public int2 xy { get => this; set => this = value; }
        public int2 yx { get => new int2(y, x); set { y = value.x; x = value.y; } }

        public static implicit operator int2(int v) => new int2(v);
        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);

        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
        public static int2 operator *(int2 a, int2 b) => new int2(a.x * b.x, a.y * b.y);
        public static int2 operator /(int2 a, int2 b) => new int2(a.x / b.x, a.y / b.y);
        public static int2 operator %(int2 a, int2 b) => new int2(a.x % b.x, a.y % b.y);
        public static int2 operator +(int2 a, int b) => new int2(a.x + b, a.y + b);
        public static int2 operator -(int2 a, int b) => new int2(a.x - b, a.y - b);
        public static int2 operator *(int2 a, int b) => new int2(a.x * b, a.y * b);
        public static int2 operator /(int2 a, int b) => new int2(a.x / b, a.y / b);
        public static int2 operator %(int2 a, int b) => new int2(a.x % b, a.y % b);
        public static int2 operator *(int a, int2 b) => new int2(a * b.x, a * b.y);
        public static int2 operator -(int2 a) => new int2(-a.x, -a.y);

        public static bool2 operator ==(int2 a, int2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator !=(int2 a, int2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator <(int2 a, int2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator >(int2 a, int2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator <=(int2 a, int2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator >=(int2 a, int2 b) => new bool2(a.x >= b.x, a.y >= b.y);

        public bool Equals(int2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is int2 other && Equals(other);
        /// <summary>
        /// Like Unity, this uses math.hash, but the stub's math.hash adds an extra mixing step, so
        /// the values differ from Unity's.
        /// </summary>
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"int2({x}, {y})";
        public string ToString(string format, IFormatProvider provider) =>
            $"int2({x.ToString(format, provider)}, {y.ToString(format, provider)})";
    }
}
