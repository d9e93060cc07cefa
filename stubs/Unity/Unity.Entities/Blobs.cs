// Stands in for Unity (Unity.Entities: blob assets), kept as plain managed storage.
using System;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>An array inside a blob (plain managed storage here).</summary>
    public struct BlobArray<T> where T : struct
    {
        internal T[] items;

        public ref T this[int index] => ref items[index];

        public int Length => items == null ? 0 : items.Length;
    }

    /// <summary>The writable view of a BlobArray while its blob is being built.</summary>
    public struct BlobBuilderArray<T> where T : struct
    {
        private readonly T[] items;

        internal BlobBuilderArray(T[] items)
        {
            this.items = items;
        }

        public ref T this[int index] => ref items[index];
    }

    /// <summary>A reference to a finished blob; copies share the same root.</summary>
    public struct BlobAssetReference<T> where T : struct
    {
        internal BlobBuilder.Root<T> root;

        public bool IsCreated => root != null;

        public ref T Value => ref root.Value;
    }

    /// <summary>Builds a blob: a root struct plus the arrays allocated inside it.</summary>
    public struct BlobBuilder : IDisposable
    {
        /// <summary>Holds a blob's root value.</summary>
        internal sealed class Root<T>
        {
            public T Value;
        }

        private object root;

        public BlobBuilder(Allocator allocator)
        {
            root = null;
        }

        public ref T ConstructRoot<T>() where T : struct
        {
            var holder = new Root<T>();
            root = holder;
            return ref holder.Value;
        }

        /// <summary>Gives the blob array <paramref name="length"/> default elements.</summary>
        public BlobBuilderArray<T> Allocate<T>(ref BlobArray<T> array, int length) where T : struct
        {
            array.items = new T[length];
            return new BlobBuilderArray<T>(array.items);
        }

        public BlobAssetReference<T> CreateBlobAssetReference<T>(Allocator allocator) where T : struct
        {
            var built = root as Root<T> ?? throw new InvalidOperationException("ConstructRoot<" + typeof(T).Name + "> was not called.");
            return new BlobAssetReference<T> { root = new Root<T> { Value = built.Value } };
        }

        public void Dispose()
        {
            root = null;
        }
    }

    /// <summary>A 128-bit content hash (blob asset ids).</summary>
    public struct Hash128
    {
        public ulong Low;
        public ulong High;
    }
}
