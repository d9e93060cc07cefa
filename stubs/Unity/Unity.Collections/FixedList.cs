// Stands in for Unity (Unity.Collections: FixedList32Bytes, FixedList64Bytes, FixedList128Bytes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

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
            set
            {
                if (value < 0 || value > Capacity)
                {
                    throw new IndexOutOfRangeException($"Length {value} is out of range for capacity {Capacity}.");
                }
                for (int i = length; i < value; i++)
                {
                    Slot(i) = default;
                }
                length = (ushort)value;
            }
        }

        public int Capacity => FixedListLayout.Capacity<T>(32);

        public bool IsEmpty => length == 0;

        ref T Slot(int index)
        {
            fixed (byte* p = buffer)
            {
                return ref Unsafe.AsRef<T>(p + FixedListLayout.Padding<T>() + index * sizeof(T));
            }
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList32Bytes of '{length}' Length.");
            }
            return index;
        }

        public T this[int index]
        {
            get => Slot(CheckIndex(index));
            set => Slot(CheckIndex(index)) = value;
        }

        /// <summary>A reference to the element at index inside this struct.</summary>
        public ref T ElementAt(int index) => ref Slot(CheckIndex(index));

        /// <summary>Appends value; throws when the list is full.</summary>
        public void Add(in T value)
        {
            if (length >= Capacity)
            {
                throw new IndexOutOfRangeException($"FixedList32Bytes<{typeof(T).Name}> is full: capacity {Capacity}.");
            }
            Slot(length++) = value;
        }

        public void AddNoResize(in T value) => Add(value);

        public void Clear() => length = 0;

        /// <summary>Removes the element at index, shifting later elements down.</summary>
        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
            {
                Slot(i) = Slot(i + 1);
            }
            length--;
        }

        /// <summary>Removes the element at index by moving the last element into its place.</summary>
        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            Slot(index) = Slot(length - 1);
            length--;
        }

        /// <summary>Inserts value at index, shifting later elements up.</summary>
        public void Insert(int index, in T value)
        {
            if ((uint)index > length || length >= Capacity)
            {
                throw new IndexOutOfRangeException($"Cannot insert at {index} in FixedList32Bytes of Length {length} and Capacity {Capacity}.");
            }
            for (int i = length; i > index; i--)
            {
                Slot(i) = Slot(i - 1);
            }
            Slot(index) = value;
            length++;
        }

        public T[] ToArray()
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = Slot(i);
            }
            return result;
        }

        public Enumerator GetEnumerator() => new Enumerator(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(FixedList32Bytes<T> other)
        {
            if (length != other.length)
            {
                return false;
            }
            int bytes = length * sizeof(T);
            int pad = FixedListLayout.Padding<T>();
            fixed (byte* a = buffer)
            {
                byte* b = other.buffer;
                return new ReadOnlySpan<byte>(a + pad, bytes).SequenceEqual(new ReadOnlySpan<byte>(b + pad, bytes));
            }
        }

        public override bool Equals(object obj) => obj is FixedList32Bytes<T> other && Equals(other);

        public override int GetHashCode()
        {
            fixed (byte* p = buffer)
            {
                return FixedStringUtf8.Hash(p + FixedListLayout.Padding<T>(), length * sizeof(T));
            }
        }

        /// <summary>Walks a snapshot of the elements in index order.</summary>
        public struct Enumerator : IEnumerator<T>
        {
            readonly T[] items;
            int index;

            internal Enumerator(T[] items)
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
            set
            {
                if (value < 0 || value > Capacity)
                {
                    throw new IndexOutOfRangeException($"Length {value} is out of range for capacity {Capacity}.");
                }
                for (int i = length; i < value; i++)
                {
                    Slot(i) = default;
                }
                length = (ushort)value;
            }
        }

        public int Capacity => FixedListLayout.Capacity<T>(64);

        public bool IsEmpty => length == 0;

        ref T Slot(int index)
        {
            fixed (byte* p = buffer)
            {
                return ref Unsafe.AsRef<T>(p + FixedListLayout.Padding<T>() + index * sizeof(T));
            }
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList64Bytes of '{length}' Length.");
            }
            return index;
        }

        public T this[int index]
        {
            get => Slot(CheckIndex(index));
            set => Slot(CheckIndex(index)) = value;
        }

        /// <summary>A reference to the element at index inside this struct.</summary>
        public ref T ElementAt(int index) => ref Slot(CheckIndex(index));

        /// <summary>Appends value; throws when the list is full.</summary>
        public void Add(in T value)
        {
            if (length >= Capacity)
            {
                throw new IndexOutOfRangeException($"FixedList64Bytes<{typeof(T).Name}> is full: capacity {Capacity}.");
            }
            Slot(length++) = value;
        }

        public void AddNoResize(in T value) => Add(value);

        public void Clear() => length = 0;

        /// <summary>Removes the element at index, shifting later elements down.</summary>
        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
            {
                Slot(i) = Slot(i + 1);
            }
            length--;
        }

        /// <summary>Removes the element at index by moving the last element into its place.</summary>
        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            Slot(index) = Slot(length - 1);
            length--;
        }

        /// <summary>Inserts value at index, shifting later elements up.</summary>
        public void Insert(int index, in T value)
        {
            if ((uint)index > length || length >= Capacity)
            {
                throw new IndexOutOfRangeException($"Cannot insert at {index} in FixedList64Bytes of Length {length} and Capacity {Capacity}.");
            }
            for (int i = length; i > index; i--)
            {
                Slot(i) = Slot(i - 1);
            }
            Slot(index) = value;
            length++;
        }

        public T[] ToArray()
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = Slot(i);
            }
            return result;
        }

        public Enumerator GetEnumerator() => new Enumerator(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(FixedList64Bytes<T> other)
        {
            if (length != other.length)
            {
                return false;
            }
            int bytes = length * sizeof(T);
            int pad = FixedListLayout.Padding<T>();
            fixed (byte* a = buffer)
            {
                byte* b = other.buffer;
                return new ReadOnlySpan<byte>(a + pad, bytes).SequenceEqual(new ReadOnlySpan<byte>(b + pad, bytes));
            }
        }

        public override bool Equals(object obj) => obj is FixedList64Bytes<T> other && Equals(other);

        public override int GetHashCode()
        {
            fixed (byte* p = buffer)
            {
                return FixedStringUtf8.Hash(p + FixedListLayout.Padding<T>(), length * sizeof(T));
            }
        }

        /// <summary>Walks a snapshot of the elements in index order.</summary>
        public struct Enumerator : IEnumerator<T>
        {
            readonly T[] items;
            int index;

            internal Enumerator(T[] items)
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
            set
            {
                if (value < 0 || value > Capacity)
                {
                    throw new IndexOutOfRangeException($"Length {value} is out of range for capacity {Capacity}.");
                }
                for (int i = length; i < value; i++)
                {
                    Slot(i) = default;
                }
                length = (ushort)value;
            }
        }

        public int Capacity => FixedListLayout.Capacity<T>(128);

        public bool IsEmpty => length == 0;

        ref T Slot(int index)
        {
            fixed (byte* p = buffer)
            {
                return ref Unsafe.AsRef<T>(p + FixedListLayout.Padding<T>() + index * sizeof(T));
            }
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList128Bytes of '{length}' Length.");
            }
            return index;
        }

        public T this[int index]
        {
            get => Slot(CheckIndex(index));
            set => Slot(CheckIndex(index)) = value;
        }

        /// <summary>A reference to the element at index inside this struct.</summary>
        public ref T ElementAt(int index) => ref Slot(CheckIndex(index));

        /// <summary>Appends value; throws when the list is full.</summary>
        public void Add(in T value)
        {
            if (length >= Capacity)
            {
                throw new IndexOutOfRangeException($"FixedList128Bytes<{typeof(T).Name}> is full: capacity {Capacity}.");
            }
            Slot(length++) = value;
        }

        public void AddNoResize(in T value) => Add(value);

        public void Clear() => length = 0;

        /// <summary>Removes the element at index, shifting later elements down.</summary>
        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++)
            {
                Slot(i) = Slot(i + 1);
            }
            length--;
        }

        /// <summary>Removes the element at index by moving the last element into its place.</summary>
        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            Slot(index) = Slot(length - 1);
            length--;
        }

        /// <summary>Inserts value at index, shifting later elements up.</summary>
        public void Insert(int index, in T value)
        {
            if ((uint)index > length || length >= Capacity)
            {
                throw new IndexOutOfRangeException($"Cannot insert at {index} in FixedList128Bytes of Length {length} and Capacity {Capacity}.");
            }
            for (int i = length; i > index; i--)
            {
                Slot(i) = Slot(i - 1);
            }
            Slot(index) = value;
            length++;
        }

        public T[] ToArray()
        {
            T[] result = new T[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = Slot(i);
            }
            return result;
        }

        public Enumerator GetEnumerator() => new Enumerator(ToArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(FixedList128Bytes<T> other)
        {
            if (length != other.length)
            {
                return false;
            }
            int bytes = length * sizeof(T);
            int pad = FixedListLayout.Padding<T>();
            fixed (byte* a = buffer)
            {
                byte* b = other.buffer;
                return new ReadOnlySpan<byte>(a + pad, bytes).SequenceEqual(new ReadOnlySpan<byte>(b + pad, bytes));
            }
        }

        public override bool Equals(object obj) => obj is FixedList128Bytes<T> other && Equals(other);

        public override int GetHashCode()
        {
            fixed (byte* p = buffer)
            {
                return FixedStringUtf8.Hash(p + FixedListLayout.Padding<T>(), length * sizeof(T));
            }
        }

        /// <summary>Walks a snapshot of the elements in index order.</summary>
        public struct Enumerator : IEnumerator<T>
        {
            readonly T[] items;
            int index;

            internal Enumerator(T[] items)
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
    }
}
