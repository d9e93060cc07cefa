// Stands in for Unity (Unity.Collections: FixedString32Bytes, FixedString64Bytes, FixedString128Bytes).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    /// <summary>Shared UTF-8 copying, reading and hashing for the fixed strings.</summary>
    internal static unsafe class FixedStringUtf8
    {
        static readonly UTF8Encoding Strict = new UTF8Encoding(false, false);

        /// <summary>Writes s as UTF-8 into dest; false (and nothing written) when it needs more than capacity bytes.</summary>
        public static bool TryWrite(string s, byte* dest, int capacity, out int written)
        {
            written = 0;
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            int needed = Strict.GetByteCount(s);
            if (needed > capacity)
            {
                return false;
            }
            fixed (char* chars = s)
            {
                written = Strict.GetBytes(chars, s.Length, dest, capacity);
            }
            return true;
        }

        /// <summary>
        /// Copies source into the bytes of the fixed string typeName and returns its length in bytes; throws
        /// ArgumentException when its UTF-8 form is longer than maxBytes.
        /// </summary>
        public static ushort Copy(string source, ref byte bytes, int maxBytes, string typeName)
        {
            fixed (byte* p = &bytes)
            {
                if (!TryWrite(source, p, maxBytes, out int written))
                {
                    throw new ArgumentException($"{typeName}: Truncation while copying \"{source}\" (more than {maxBytes} UTF-8 bytes)");
                }
                return (ushort)written;
            }
        }

        /// <summary>The first length bytes from bytes on.</summary>
        public static ReadOnlySpan<byte> Used(ref byte bytes, int length) => MemoryMarshal.CreateReadOnlySpan(ref bytes, length);

        public static string Read(ReadOnlySpan<byte> bytes) => bytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes);

        /// <summary>A hash of the bytes, the same in every process.</summary>
        public static int Hash(ReadOnlySpan<byte> bytes)
        {
            uint h = 2166136261u;
            for (int i = 0; i < bytes.Length; i++)
            {
                h = (h ^ bytes[i]) * 16777619u;
            }
            return (int)h;
        }
    }

    /// <summary>
    /// A string of up to 29 UTF-8 bytes stored inline in 32 bytes (a 2-byte length, the bytes, a terminating zero).
    /// Copying the struct copies the text.
    /// </summary>
    [Serializable]
    public unsafe struct FixedString32Bytes : IEquatable<FixedString32Bytes>, IComparable<FixedString32Bytes>
    {
        /// <summary>The most UTF-8 bytes this string can hold.</summary>
        public const int UTF8MaxLengthInBytes = 29;

        ushort utf8LengthInBytes;
        fixed byte bytes[30];

        /// <summary>Copies source; throws ArgumentException when its UTF-8 form is longer than 29 bytes.</summary>
        public FixedString32Bytes(string source)
        {
            this = default;
            utf8LengthInBytes = FixedStringUtf8.Copy(source, ref bytes[0], UTF8MaxLengthInBytes, nameof(FixedString32Bytes));
        }

        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);

        /// <summary>The length in UTF-8 bytes.</summary>
        public int Length => utf8LengthInBytes;

        public int Capacity => UTF8MaxLengthInBytes;

        public bool IsEmpty => utf8LengthInBytes == 0;

        public override string ToString() => FixedStringUtf8.Read(FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes));

        public bool Equals(FixedString32Bytes other) => FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes).SequenceEqual(FixedStringUtf8.Used(ref other.bytes[0], other.utf8LengthInBytes));

        /// <summary>Orders by the UTF-8 bytes.</summary>
        public int CompareTo(FixedString32Bytes other) => FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes).SequenceCompareTo(FixedStringUtf8.Used(ref other.bytes[0], other.utf8LengthInBytes));

        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);

        public override int GetHashCode() => FixedStringUtf8.Hash(FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes));

        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
    }

    /// <summary>
    /// A string of up to 61 UTF-8 bytes stored inline in 64 bytes (a 2-byte length, the bytes, a terminating zero).
    /// Copying the struct copies the text.
    /// </summary>
    [Serializable]
    public unsafe struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        /// <summary>The most UTF-8 bytes this string can hold.</summary>
        public const int UTF8MaxLengthInBytes = 61;

        ushort utf8LengthInBytes;
        fixed byte bytes[62];

        /// <summary>Copies source; throws ArgumentException when its UTF-8 form is longer than 61 bytes.</summary>
        public FixedString64Bytes(string source)
        {
            this = default;
            utf8LengthInBytes = FixedStringUtf8.Copy(source, ref bytes[0], UTF8MaxLengthInBytes, nameof(FixedString64Bytes));
        }

        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);

        /// <summary>The length in UTF-8 bytes.</summary>
        public int Length => utf8LengthInBytes;

        public int Capacity => UTF8MaxLengthInBytes;

        public bool IsEmpty => utf8LengthInBytes == 0;

        public override string ToString() => FixedStringUtf8.Read(FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes));

        public bool Equals(FixedString64Bytes other) => FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes).SequenceEqual(FixedStringUtf8.Used(ref other.bytes[0], other.utf8LengthInBytes));

        /// <summary>Orders by the UTF-8 bytes.</summary>
        public int CompareTo(FixedString64Bytes other) => FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes).SequenceCompareTo(FixedStringUtf8.Used(ref other.bytes[0], other.utf8LengthInBytes));

        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);

        public override int GetHashCode() => FixedStringUtf8.Hash(FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes));

        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    /// <summary>
    /// A string of up to 125 UTF-8 bytes stored inline in 128 bytes (a 2-byte length, the bytes, a terminating zero).
    /// Copying the struct copies the text.
    /// </summary>
    [Serializable]
    public unsafe struct FixedString128Bytes : IEquatable<FixedString128Bytes>, IComparable<FixedString128Bytes>
    {
        /// <summary>The most UTF-8 bytes this string can hold.</summary>
        public const int UTF8MaxLengthInBytes = 125;

        ushort utf8LengthInBytes;
        fixed byte bytes[126];

        /// <summary>Copies source; throws ArgumentException when its UTF-8 form is longer than 125 bytes.</summary>
        public FixedString128Bytes(string source)
        {
            this = default;
            utf8LengthInBytes = FixedStringUtf8.Copy(source, ref bytes[0], UTF8MaxLengthInBytes, nameof(FixedString128Bytes));
        }

        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);

        /// <summary>The length in UTF-8 bytes.</summary>
        public int Length => utf8LengthInBytes;

        public int Capacity => UTF8MaxLengthInBytes;

        public bool IsEmpty => utf8LengthInBytes == 0;

        public override string ToString() => FixedStringUtf8.Read(FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes));

        public bool Equals(FixedString128Bytes other) => FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes).SequenceEqual(FixedStringUtf8.Used(ref other.bytes[0], other.utf8LengthInBytes));

        /// <summary>Orders by the UTF-8 bytes.</summary>
        public int CompareTo(FixedString128Bytes other) => FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes).SequenceCompareTo(FixedStringUtf8.Used(ref other.bytes[0], other.utf8LengthInBytes));

        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);

        public override int GetHashCode() => FixedStringUtf8.Hash(FixedStringUtf8.Used(ref bytes[0], utf8LengthInBytes));

        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }
}
