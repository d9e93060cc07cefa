// Stands in for Unity (Unity.Entities: DynamicBuffer).
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>A handle to one entity's buffer; all copies of the handle see and change the same elements.</summary>
    public struct DynamicBuffer<T> : IQueryTypeParameter, IEnumerable<T> where T : struct
    {
        internal BufferData<T> raw;
        private readonly EntityManager manager;
        private readonly int version;

        /// <summary>With a manager, the handle dies at its next structural change, as under Unity's safety checks.</summary>
        internal DynamicBuffer(BufferData<T> data, EntityManager manager = null)
        {
            raw = data;
            this.manager = manager;
            version = manager?.StructuralVersion ?? 0;
        }

        private BufferData<T> data => manager == null || manager.StructuralVersion == version ? raw
            : throw new InvalidOperationException($"The DynamicBuffer<{typeof(T).Name}> has been deallocated by a structural change, it is not allowed to access it.");

        /// <summary>True when the handle points at a buffer.</summary>
        public bool IsCreated => raw != null;

        /// <summary>Number of elements; setting it resizes (new elements are default).</summary>
        public int Length
        {
            get => data.Length;
            set => ResizeUninitialized(value);
        }

        public int Capacity
        {
            get => data.Items.Length;
            set => data.EnsureCapacity(value);
        }

        /// <summary>The element at <paramref name="index"/>, by reference: writes land in the buffer.</summary>
        public ref T this[int index]
        {
            get
            {
                CheckIndex(index);
                return ref data.Items[index];
            }
        }

        /// <summary>Appends an element and returns its index.</summary>
        public int Add(T element)
        {
            data.EnsureCapacity(data.Length + 1);
            data.Items[data.Length] = element;
            return data.Length++;
        }

        public void RemoveAt(int index) => RemoveRange(index, 1);

        public void RemoveRange(int index, int count)
        {
            CheckIndex(index);
            if (count < 0 || index + count > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            Array.Copy(data.Items, index + count, data.Items, index, data.Length - index - count);
            data.Length -= count;
            Array.Clear(data.Items, data.Length, count);
        }

        /// <summary>Removes the element by moving the last one into its place.</summary>
        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            data.Items[index] = data.Items[data.Length - 1];
            data.Length--;
            data.Items[data.Length] = default;
        }

        public void Clear()
        {
            Array.Clear(data.Items, 0, data.Length);
            data.Length = 0;
        }

        /// <summary>Sets the length; new elements are default.</summary>
        public void ResizeUninitialized(int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            data.EnsureCapacity(length);
            if (length < data.Length)
            {
                Array.Clear(data.Items, length, data.Length - length);
            }
            data.Length = length;
        }

        /// <summary>Sets the length; with ClearMemory new elements are default (they always are here).</summary>
        public void Resize(int length, NativeArrayOptions options) => ResizeUninitialized(length);

        /// <summary>The elements copied into a new NativeArray.</summary>
        public NativeArray<T> ToNativeArray(Allocator allocator) => new NativeArray<T>(ToArray(), 0, data.Length);

        /// <summary>The elements copied into a new array.</summary>
        internal T[] ToArray()
        {
            var result = new T[data.Length];
            Array.Copy(data.Items, result, data.Length);
            return result;
        }

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)data.Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in DynamicBuffer of '{data.Length}' Length.");
            }
        }

        public Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Walks the elements in order.</summary>
        public struct Enumerator : IEnumerator<T>
        {
            private readonly DynamicBuffer<T> buffer;
            private int index;

            internal Enumerator(DynamicBuffer<T> buffer)
            {
                this.buffer = buffer;
                index = -1;
            }

            public T Current => buffer[index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < buffer.Length;
            public void Reset() => index = -1;
            public void Dispose() { }
        }
    }
}
