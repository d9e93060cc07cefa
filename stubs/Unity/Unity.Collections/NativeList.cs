// Stands in for Unity (Unity.Collections: NativeList).
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    /// <summary>
    /// A growable list over shared managed storage: copies of the struct share the same elements and
    /// length, as Unity's list (a handle to one buffer) does.
    /// </summary>
    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : unmanaged
    {
        /// <summary>The shared buffer and length behind every copy of one list.</summary>
        sealed class Data
        {
            public T[] Items;
            public int Length;
        }

        Data data;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            if (initialCapacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialCapacity), "Capacity must be >= 0");
            }
            data = new Data { Items = new T[Math.Max(1, initialCapacity)] };
        }

        public bool IsCreated => data != null && data.Items != null;

        public bool IsEmpty => !IsCreated || data.Length == 0;

        /// <summary>The element count; setting it larger adds zeroed elements.</summary>
        public int Length
        {
            get => Live.Length;
            set => Resize(value, NativeArrayOptions.ClearMemory);
        }

        public int Capacity
        {
            get => Live.Items.Length;
            set
            {
                Data d = Live;
                if (value < d.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Capacity must be >= Length");
                }
                if (value != d.Items.Length)
                {
                    Array.Resize(ref d.Items, Math.Max(1, value));
                }
            }
        }

        Data Live
        {
            get
            {
                if (data == null || data.Items == null)
                {
                    throw new ObjectDisposedException("NativeList", "The NativeList is not created or has been disposed.");
                }
                return data;
            }
        }

        public T this[int index]
        {
            get => Live.Items[CheckIndex(index)];
            set => Live.Items[CheckIndex(index)] = value;
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= (uint)Live.Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{Live.Length}' Length.");
            }
            return index;
        }

        /// <summary>A reference to the element at index, valid until the list grows.</summary>
        public ref T ElementAt(int index) => ref Live.Items[CheckIndex(index)];

        void EnsureCapacity(int needed)
        {
            Data d = Live;
            if (needed > d.Items.Length)
            {
                Array.Resize(ref d.Items, Math.Max(needed, d.Items.Length * 2));
            }
        }

        public void Add(in T value)
        {
            Data d = Live;
            EnsureCapacity(d.Length + 1);
            d.Items[d.Length++] = value;
        }

        public void AddRange(NativeArray<T> array)
        {
            Data d = Live;
            EnsureCapacity(d.Length + array.Length);
            array.AsSpan().CopyTo(new Span<T>(d.Items, d.Length, array.Length));
            d.Length += array.Length;
        }

        /// <summary>Removes the element at index, shifting later elements down.</summary>
        public void RemoveAt(int index)
        {
            Data d = Live;
            CheckIndex(index);
            Array.Copy(d.Items, index + 1, d.Items, index, d.Length - index - 1);
            d.Items[--d.Length] = default;
        }

        /// <summary>Removes the element at index by moving the last element into its place.</summary>
        public void RemoveAtSwapBack(int index)
        {
            Data d = Live;
            CheckIndex(index);
            d.Items[index] = d.Items[d.Length - 1];
            d.Items[--d.Length] = default;
        }

        /// <summary>Removes count elements from index, shifting later elements down.</summary>
        public void RemoveRange(int index, int count)
        {
            Data d = Live;
            if (index < 0 || count < 0 || index + count > d.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Range [{index}, {index + count}) is outside [0, {d.Length}).");
            }
            Array.Copy(d.Items, index + count, d.Items, index, d.Length - index - count);
            Array.Clear(d.Items, d.Length - count, count);
            d.Length -= count;
        }

        public void Clear()
        {
            Data d = Live;
            Array.Clear(d.Items, 0, d.Length);
            d.Length = 0;
        }

        /// <summary>Sets the length; new elements are zeroed.</summary>
        public void Resize(int length, NativeArrayOptions options)
        {
            Data d = Live;
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            EnsureCapacity(length);
            if (length < d.Length)
            {
                Array.Clear(d.Items, length, d.Length - length);
            }
            d.Length = length;
        }

        /// <summary>A NativeArray view of the current elements, sharing this list's buffer until it grows.</summary>
        public NativeArray<T> AsArray() => new NativeArray<T>(Live.Items, 0, Live.Length);

        public T[] ToArray() => new Span<T>(Live.Items, 0, Live.Length).ToArray();

        public NativeArray<T> ToArray(Allocator allocator) => new NativeArray<T>(ToArray(), 0, Live.Length);

        public void Dispose()
        {
            if (data != null)
            {
                data.Items = null;
                data.Length = 0;
            }
            data = null;
        }

        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public NativeArray<T>.Enumerator GetEnumerator() => new NativeArray<T>.Enumerator(AsArray());

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
