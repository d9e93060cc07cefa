// Stands in for Unity (Unity.Collections: NativeArray).
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    /// <summary>
    /// A fixed-length array over shared managed storage: copies of the struct see the same elements,
    /// and a sub-array or a list's AsArray is a view into its owner's storage.
    /// </summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] storage;
        internal int offset;
        internal int length;

        /// <summary>
        /// The allocator and options arguments are ignored in this stub: storage is always a
        /// managed array, so NativeArrayOptions.UninitializedMemory still gives zeroed elements,
        /// unlike Unity, which leaves that memory uncleared.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            storage = new T[length];
            offset = 0;
            this.length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            storage = (T[])array.Clone();
            offset = 0;
            length = array.Length;
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            storage = array.ToArray();
            offset = 0;
            length = storage.Length;
        }

        /// <summary>A view over storage[offset .. offset + length); writes land in storage (for other stand-in parts).</summary>
        internal NativeArray(T[] storage, int offset, int length)
        {
            this.storage = storage;
            this.offset = offset;
            this.length = length;
        }

        public int Length => length;

        public bool IsCreated => storage != null;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return storage[offset + index];
            }
            set
            {
                CheckIndex(index);
                storage[offset + index] = value;
            }
        }

        void CheckIndex(int index)
        {
            if (storage == null)
            {
                throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or has been disposed.");
            }
            if ((uint)index >= (uint)length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            }
        }

        /// <summary>The elements as a span over the shared storage.</summary>
        internal Span<T> AsSpan() => storage == null ? Span<T>.Empty : new Span<T>(storage, offset, length);

        public void Dispose()
        {
            // Only this copy's fields are cleared here, so other copies of the struct keep the
            // storage and stay readable, unlike Unity, where disposing frees the memory that every
            // copy points to.
            storage = null;
            offset = 0;
            length = 0;
        }

        /// <summary>
        /// Disposes at once and returns inputDeps unchanged, unlike Unity, which schedules the
        /// disposal as a job that depends on inputDeps and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public T[] ToArray() => AsSpan().ToArray();

        public void CopyFrom(T[] array)
        {
            if (array.Length != length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            array.AsSpan().CopyTo(AsSpan());
        }

        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            array.AsSpan().CopyTo(AsSpan());
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            AsSpan().CopyTo(array);
        }

        public void CopyTo(NativeArray<T> array)
        {
            if (array.Length != length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            AsSpan().CopyTo(array.AsSpan());
        }

        /// <summary>A view of length elements starting at start, sharing this array's storage.</summary>
        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > this.length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Sub-array [{start}, {start + length}) is outside [0, {this.length}).");
            }
            return new NativeArray<T>(storage, offset + start, length);
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => storage == other.storage && offset == other.offset && length == other.length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(storage, offset, length);
        public static bool operator ==(NativeArray<T> a, NativeArray<T> b) => a.Equals(b);
        public static bool operator !=(NativeArray<T> a, NativeArray<T> b) => !a.Equals(b);

        /// <summary>Walks the elements in index order.</summary>
        public struct Enumerator : IEnumerator<T>
        {
            NativeArray<T> array;
            int index;

            public Enumerator(NativeArray<T> array)
            {
                this.array = array;
                index = -1;
            }

            public T Current => array[index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < array.Length;
            public void Reset() => index = -1;
            public void Dispose()
            {
            }
        }
    }
}
