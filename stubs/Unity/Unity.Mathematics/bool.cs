// Stands in for Unity (Unity.Mathematics: bool2, bool3, bool4).
using System;

namespace Unity.Mathematics
{
    /// <summary>Two booleans: the result of a component-wise comparison of two-component vectors.</summary>
    public struct bool2 : IEquatable<bool2>
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y)
        {
            this.x = x;
            this.y = y;
        }

        public static bool2 operator !(bool2 a) => new bool2(!a.x, !a.y);
        public static bool2 operator &(bool2 a, bool2 b) => new bool2(a.x & b.x, a.y & b.y);
        /// <summary>
        /// Unlike Unity, this stub defines no ^ and no component-wise == or != here, nor in bool3
        /// and bool4.
        /// </summary>
        public static bool2 operator |(bool2 a, bool2 b) => new bool2(a.x | b.x, a.y | b.y);

        public bool Equals(bool2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is bool2 other && Equals(other);
        /// <summary>
        /// HashCode.Combine is seeded per process, so hashes differ between runs, unlike Unity's
        /// math.hash; bool3 and bool4 likewise.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"bool2({x}, {y})";
    }

    /// <summary>Three booleans: the result of a component-wise comparison of three-component vectors.</summary>
    public struct bool3 : IEquatable<bool3>
    {
        public bool x;
        public bool y;
        public bool z;

        public bool3(bool x, bool y, bool z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static bool3 operator !(bool3 a) => new bool3(!a.x, !a.y, !a.z);
        public static bool3 operator &(bool3 a, bool3 b) => new bool3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static bool3 operator |(bool3 a, bool3 b) => new bool3(a.x | b.x, a.y | b.y, a.z | b.z);

        public bool Equals(bool3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is bool3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"bool3({x}, {y}, {z})";
    }

    /// <summary>Four booleans: the result of a component-wise comparison of four-component vectors.</summary>
    public struct bool4 : IEquatable<bool4>
    {
        public bool x;
        public bool y;
        public bool z;
        public bool w;

        public bool4(bool x, bool y, bool z, bool w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static bool4 operator !(bool4 a) => new bool4(!a.x, !a.y, !a.z, !a.w);
        public static bool4 operator &(bool4 a, bool4 b) => new bool4(a.x & b.x, a.y & b.y, a.z & b.z, a.w & b.w);
        public static bool4 operator |(bool4 a, bool4 b) => new bool4(a.x | b.x, a.y | b.y, a.z | b.z, a.w | b.w);

        public bool Equals(bool4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is bool4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"bool4({x}, {y}, {z}, {w})";
    }
}
