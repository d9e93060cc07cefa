// Stands in for Unity (Unity.Collections: FixedList32Bytes, FixedList64Bytes, FixedList128Bytes, FixedList256Bytes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    /// <summary>The layout rule shared by the fixed lists.</summary>
    internal static class FixedListLayout
    {
        /// <summary>
        /// Bytes between the 2-byte length and the first element: elements start at their size's
        /// power-of-two alignment, at most 8.
        /// </summary>
        public static unsafe int Padding<T>() where T : unmanaged
        {
            int size = sizeof(T);
            int align = size & -size;
            return Math.Max(0, Math.Min(6, align - 2));
        }

        /// <summary>How many T fit in the bytes after the length and the padding.</summary>
        public static unsafe int Capacity<T>(int totalBytes) where T : unmanaged => (totalBytes - 2 - Padding<T>()) / sizeof(T);
    }

    /// <summary>
    /// The operations shared by the fixed lists, over a list's length, the first byte after it and the list's
    /// size in bytes (which also names it in messages).
    /// </summary>
    internal static unsafe class FixedListOps<T> where T : unmanaged
    {
        static ref T Slot(ref byte buffer, int index) => ref Unsafe.As<byte, T>(ref Unsafe.Add(ref buffer, FixedListLayout.Padding<T>() + index * sizeof(T)));

        static int CheckIndex(int length, int bytes, int index)
        {
            if ((uint)index >= length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList{bytes}Bytes of '{length}' Length.");
            }
            return index;
        }

        public static void SetLength(ref ushort length, ref byte buffer, int bytes, int value)
        {
            int capacity = FixedListLayout.Capacity<T>(bytes);
            if (value < 0 || value > capacity)
            {
                throw new IndexOutOfRangeException($"Length {value} is out of range for capacity {capacity}.");
            }
            for (int i = length; i < value; i++)
            {
                Slot(ref buffer, i) = default;
            }
            length = (ushort)value;
        }

        /// <summary>A reference to the element at index inside the list.</summary>
        public static ref T ElementAt(int length, ref byte buffer, int bytes, int index) => ref Slot(ref buffer, CheckIndex(length, bytes, index));

        /// <summary>Appends value; throws when the list is full.</summary>
        public static void Add(ref ushort length, ref byte buffer, int bytes, in T value)
        {
            int capacity = FixedListLayout.Capacity<T>(bytes);
            if (length >= capacity)
            {
                throw new IndexOutOfRangeException($"FixedList{bytes}Bytes<{typeof(T).Name}> is full: capacity {capacity}.");
            }
            Slot(ref buffer, length++) = value;
        }

        /// <summary>Removes the element at index, shifting later elements down.</summary>
        public static void RemoveAt(ref ushort length, ref byte buffer, int bytes, int index)
        {
            CheckIndex(length, bytes, index);
            for (int i = index; i < length - 1; i++)
            {
                Slot(ref buffer, i) = Slot(ref buffer, i + 1);
            }
            length--;
        }

        /// <summary>Removes the element at index by moving the last element into its place.</summary>
        public static void RemoveAtSwapBack(ref ushort length, ref byte buffer, int bytes, int index)
        {
            CheckIndex(length, bytes, index);
            Slot(ref buffer, index) = Slot(ref buffer, length - 1);
            length--;
        }

        /// <summary>Inserts value at index, shifting later elements up.</summary>
        public static void Insert(ref ushort length, ref byte buffer, int bytes, int index, in T value)
        {
            int capacity = FixedListLayout.Capacity<T>(bytes);
            if ((uint)index > length || length >= capacity)
            {
                throw new IndexOutOfRangeException($"Cannot insert at {index} in FixedList{bytes}Bytes of Length {length} and Capacity {capacity}.");
            }
            for (int i = length; i > index; i--)
            {
                Slot(ref buffer, i) = Slot(ref buffer, i - 1);
            }
            Slot(ref buffer, index) = value;
            length++;
        }

        public static T[] ToArray(int length, ref byte buffer)
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = Slot(ref buffer, i);
            }
            return result;
        }

        /// <summary>The bytes of the elements in use: what equality and the hash compare.</summary>
        public static ReadOnlySpan<byte> Used(int length, ref byte buffer) => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.Add(ref buffer, FixedListLayout.Padding<T>()), length * sizeof(T));
    }

    /// <summary>Walks a snapshot of a fixed list's elements in index order.</summary>
    public struct FixedListEnumerator<T> : IEnumerator<T>
    {
        readonly T[] items;
        int index;

        internal FixedListEnumerator(T[] items)
        {
            this.items = items;
            index = -1;
        }

        public T Current => items[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Length;
        public void Reset() => index = -1;
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A list of unmanaged T stored inline in 32 bytes (a 2-byte length then the elements).
    /// Copying the struct copies the content. Capacity is (32 - 2 - padding) / sizeof(T).
    /// </summary>
    [Serializable]
    public unsafe struct FixedList32Bytes<T> : IEnumerable<T>, IEquatable<FixedList32Bytes<T>> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[30];

        public int Length
        {
            get => length;
            set => FixedListOps<T>.SetLength(ref length, ref buffer[0], 32, value);
        }

        public int Capacity => FixedListLayout.Capacity<T>(32);

        public bool IsEmpty => length == 0;

        public T this[int index]
        {
            get => FixedListOps<T>.ElementAt(length, ref buffer[0], 32, index);
            set => FixedListOps<T>.ElementAt(length, ref buffer[0], 32, index) = value;
        }

        public ref T ElementAt(int index) => ref FixedListOps<T>.ElementAt(length, ref buffer[0], 32, index);

        public void Add(in T value) => FixedListOps<T>.Add(ref length, ref buffer[0], 32, value);

        public void Clear() => length = 0;

        public void RemoveAt(int index) => FixedListOps<T>.RemoveAt(ref length, ref buffer[0], 32, index);

        public void RemoveAtSwapBack(int index) => FixedListOps<T>.RemoveAtSwapBack(ref length, ref buffer[0], 32, index);

        public void Insert(int index, in T value) => FixedListOps<T>.Insert(ref length, ref buffer[0], 32, index, value);

        public T[] ToArray() => FixedListOps<T>.ToArray(length, ref buffer[0]);

        public FixedListEnumerator<T> GetEnumerator() => new FixedListEnumerator<T>(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(FixedList32Bytes<T> other) => FixedListOps<T>.Used(length, ref buffer[0]).SequenceEqual(FixedListOps<T>.Used(other.length, ref other.buffer[0]));

        public override bool Equals(object obj) => obj is FixedList32Bytes<T> other && Equals(other);

        public override int GetHashCode() => FixedStringUtf8.Hash(FixedListOps<T>.Used(length, ref buffer[0]));
    }

    /// <summary>
    /// A list of unmanaged T stored inline in 64 bytes (a 2-byte length then the elements).
    /// Copying the struct copies the content. Capacity is (64 - 2 - padding) / sizeof(T).
    /// </summary>
    [Serializable]
    public unsafe struct FixedList64Bytes<T> : IEnumerable<T>, IEquatable<FixedList64Bytes<T>> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[62];

        public int Length
        {
            get => length;
            set => FixedListOps<T>.SetLength(ref length, ref buffer[0], 64, value);
        }

        public int Capacity => FixedListLayout.Capacity<T>(64);

        public bool IsEmpty => length == 0;

        public T this[int index]
        {
            get => FixedListOps<T>.ElementAt(length, ref buffer[0], 64, index);
            set => FixedListOps<T>.ElementAt(length, ref buffer[0], 64, index) = value;
        }

        public ref T ElementAt(int index) => ref FixedListOps<T>.ElementAt(length, ref buffer[0], 64, index);

        public void Add(in T value) => FixedListOps<T>.Add(ref length, ref buffer[0], 64, value);

        public void Clear() => length = 0;

        public void RemoveAt(int index) => FixedListOps<T>.RemoveAt(ref length, ref buffer[0], 64, index);

        public void RemoveAtSwapBack(int index) => FixedListOps<T>.RemoveAtSwapBack(ref length, ref buffer[0], 64, index);

        public void Insert(int index, in T value) => FixedListOps<T>.Insert(ref length, ref buffer[0], 64, index, value);

        public T[] ToArray() => FixedListOps<T>.ToArray(length, ref buffer[0]);

        public FixedListEnumerator<T> GetEnumerator() => new FixedListEnumerator<T>(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(FixedList64Bytes<T> other) => FixedListOps<T>.Used(length, ref buffer[0]).SequenceEqual(FixedListOps<T>.Used(other.length, ref other.buffer[0]));

        public override bool Equals(object obj) => obj is FixedList64Bytes<T> other && Equals(other);

        public override int GetHashCode() => FixedStringUtf8.Hash(FixedListOps<T>.Used(length, ref buffer[0]));
    }

    /// <summary>
    /// A list of unmanaged T stored inline in 128 bytes (a 2-byte length then the elements).
    /// Copying the struct copies the content. Capacity is (128 - 2 - padding) / sizeof(T).
    /// </summary>
    [Serializable]
    public unsafe struct FixedList128Bytes<T> : IEnumerable<T>, IEquatable<FixedList128Bytes<T>> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[126];

        public int Length
        {
            get => length;
            set => FixedListOps<T>.SetLength(ref length, ref buffer[0], 128, value);
        }

        public int Capacity => FixedListLayout.Capacity<T>(128);

        public bool IsEmpty => length == 0;

        public T this[int index]
        {
            get => FixedListOps<T>.ElementAt(length, ref buffer[0], 128, index);
            set => FixedListOps<T>.ElementAt(length, ref buffer[0], 128, index) = value;
        }

        public ref T ElementAt(int index) => ref FixedListOps<T>.ElementAt(length, ref buffer[0], 128, index);

        public void Add(in T value) => FixedListOps<T>.Add(ref length, ref buffer[0], 128, value);

        public void Clear() => length = 0;

        public void RemoveAt(int index) => FixedListOps<T>.RemoveAt(ref length, ref buffer[0], 128, index);

        public void RemoveAtSwapBack(int index) => FixedListOps<T>.RemoveAtSwapBack(ref length, ref buffer[0], 128, index);

        public void Insert(int index, in T value) => FixedListOps<T>.Insert(ref length, ref buffer[0], 128, index, value);

        public T[] ToArray() => FixedListOps<T>.ToArray(length, ref buffer[0]);

        public FixedListEnumerator<T> GetEnumerator() => new FixedListEnumerator<T>(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(FixedList128Bytes<T> other) => FixedListOps<T>.Used(length, ref buffer[0]).SequenceEqual(FixedListOps<T>.Used(other.length, ref other.buffer[0]));

        public override bool Equals(object obj) => obj is FixedList128Bytes<T> other && Equals(other);

        public override int GetHashCode() => FixedStringUtf8.Hash(FixedListOps<T>.Used(length, ref buffer[0]));
    }

    /// <summary>
    /// A list of unmanaged T stored inline in 256 bytes (a 2-byte length then the elements).
    /// Copying the struct copies the content. Capacity is (256 - 2 - padding) / sizeof(T).
    /// </summary>
    [Serializable]
    public unsafe struct FixedList256Bytes<T> : IEnumerable<T> where T : unmanaged
    {
        ushort length;
        fixed byte buffer[254];

        public int Length
        {
            get => length;
            set => FixedListOps<T>.SetLength(ref length, ref buffer[0], 256, value);
        }

        public int Capacity => FixedListLayout.Capacity<T>(256);

        public T this[int index]
        {
            get => FixedListOps<T>.ElementAt(length, ref buffer[0], 256, index);
            set => FixedListOps<T>.ElementAt(length, ref buffer[0], 256, index) = value;
        }

        public void Add(in T value) => FixedListOps<T>.Add(ref length, ref buffer[0], 256, value);

        public T[] ToArray() => FixedListOps<T>.ToArray(length, ref buffer[0]);

        public FixedListEnumerator<T> GetEnumerator() => new FixedListEnumerator<T>(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
