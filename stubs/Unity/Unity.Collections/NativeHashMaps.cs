// Stands in for Unity (Unity.Collections: NativeHashMap, NativeHashSet, NativeParallelMultiHashMap).
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// A key-value map over shared managed storage (copies of the struct share it). Keys come out of
    /// GetKeyArray in one fixed order for the same sequence of operations, in every process.
    /// </summary>
    public struct NativeHashMap<TKey, TValue> : IDisposable
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged
    {
        Dictionary<TKey, TValue> map;

        public NativeHashMap(int initialCapacity, Allocator allocator)
        {
            map = new Dictionary<TKey, TValue>(Math.Max(0, initialCapacity));
        }

        public bool IsCreated => map != null;

        public int Count => Live.Count;

        Dictionary<TKey, TValue> Live => map ?? throw new ObjectDisposedException("NativeHashMap", "The NativeHashMap is not created or has been disposed.");

        /// <summary>Gets the value of key (throws when absent) or adds/replaces it.</summary>
        public TValue this[TKey key]
        {
            get
            {
                if (!Live.TryGetValue(key, out TValue value))
                {
                    throw new ArgumentException($"Key: {key} is not present.");
                }
                return value;
            }
            set => Live[key] = value;
        }

        public bool TryGetValue(TKey key, out TValue item) => Live.TryGetValue(key, out item);

        public bool Remove(TKey key) => Live.Remove(key);

        public void Clear() => Live.Clear();

        /// <summary>A new array of the keys.</summary>
        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            TKey[] keys = new TKey[Live.Count];
            Live.Keys.CopyTo(keys, 0);
            return new NativeArray<TKey>(keys, 0, keys.Length);
        }

        public void Dispose() => map = null;
    }

    /// <summary>A set over shared managed storage (copies of the struct share it).</summary>
    public struct NativeHashSet<T> : IDisposable where T : unmanaged, IEquatable<T>
    {
        HashSet<T> set;

        public NativeHashSet(int initialCapacity, Allocator allocator)
        {
            set = new HashSet<T>(Math.Max(0, initialCapacity));
        }

        public bool IsCreated => set != null;

        public int Count => Live.Count;

        HashSet<T> Live => set ?? throw new ObjectDisposedException("NativeHashSet", "The NativeHashSet is not created or has been disposed.");

        /// <summary>Adds item; false when it was already there.</summary>
        public bool Add(T item) => Live.Add(item);

        public bool Contains(T item) => Live.Contains(item);

        public bool Remove(T item) => Live.Remove(item);

        public void Clear() => Live.Clear();

        public void Dispose() => set = null;
    }

    /// <summary>Where a walk over one key's values in a NativeParallelMultiHashMap has got to.</summary>
    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : unmanaged
    {
        internal TKey key;
        internal int NextEntryIndex;
    }

    /// <summary>
    /// A map from a key to many values over shared managed storage. A key's values come back newest
    /// first (the order Unity's map gives), so the same adds give the same walk in every process.
    /// </summary>
    public struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged
    {
        /// <summary>The entries and each key's newest entry, shared by every copy.</summary>
        sealed class Data
        {
            public readonly List<(TValue Value, int Next)> Entries = new List<(TValue, int)>();
            public readonly Dictionary<TKey, int> Heads = new Dictionary<TKey, int>();
        }

        Data data;

        public NativeParallelMultiHashMap(int capacity, Allocator allocator)
        {
            data = new Data();
            data.Entries.Capacity = Math.Max(0, capacity);
        }

        public bool IsCreated => data != null;

        Data Live => data ?? throw new ObjectDisposedException("NativeParallelMultiHashMap", "The NativeParallelMultiHashMap is not created or has been disposed.");

        /// <summary>Room for this many entries; it never drops below the entry count.</summary>
        public int Capacity
        {
            get => Live.Entries.Capacity;
            set
            {
                if (value < Live.Entries.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Capacity must be >= Count");
                }
                Live.Entries.Capacity = value;
            }
        }

        /// <summary>The number of key-value entries.</summary>
        public int Count() => Live.Entries.Count;

        /// <summary>Adds one more value under key (keys may repeat).</summary>
        public void Add(TKey key, TValue item)
        {
            Data d = Live;
            int next = d.Heads.TryGetValue(key, out int head) ? head : -1;
            d.Entries.Add((item, next));
            d.Heads[key] = d.Entries.Count - 1;
        }

        /// <summary>The newest value under key, and an iterator for the rest.</summary>
        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { key = key, NextEntryIndex = -1 };
            if (!Live.Heads.TryGetValue(key, out int head))
            {
                item = default;
                return false;
            }
            it.NextEntryIndex = head;
            return TryGetNextValue(out item, ref it);
        }

        /// <summary>The next older value under the iterator's key.</summary>
        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            int index = it.NextEntryIndex;
            if (index < 0)
            {
                item = default;
                return false;
            }
            (TValue value, int next) = Live.Entries[index];
            item = value;
            it.NextEntryIndex = next;
            return true;
        }

        public void Clear()
        {
            Live.Entries.Clear();
            Live.Heads.Clear();
        }

        public void Dispose() => data = null;
    }
}
