// Stands in for Unity (Unity.Entities: RefRW, RefRO, ComponentLookup, BufferLookup).
using System;

namespace Unity.Entities
{
    /// <summary>A read-write reference to one stored component: writes through ValueRW land in the store.</summary>
    public struct RefRW<T> : IQueryTypeParameter
    {
        internal readonly ComponentStore<T> store;
        internal readonly int index;

        internal RefRW(ComponentStore<T> store, int index)
        {
            this.store = store;
            this.index = index;
        }

        public ref T ValueRW => ref store.Values[index];
        public ref readonly T ValueRO => ref store.Values[index];
    }

    /// <summary>A read-only reference to one stored component.</summary>
    public struct RefRO<T> : IQueryTypeParameter
    {
        internal readonly ComponentStore<T> store;
        internal readonly int index;

        internal RefRO(ComponentStore<T> store, int index)
        {
            this.store = store;
            this.index = index;
        }

        public ref readonly T ValueRO => ref store.Values[index];
    }

    /// <summary>Random access to one component type by entity; the indexer reads and writes the store.</summary>
    public struct ComponentLookup<T>
    {
        internal EntityManager manager;
        internal ComponentStore<T> store;

        internal ComponentLookup(EntityManager manager)
        {
            this.manager = manager;
            store = manager.Store<T>();
        }

        public T this[Entity entity]
        {
            get
            {
                Check(entity);
                return store.Values[entity.Index];
            }
            set
            {
                Check(entity);
                store.Values[entity.Index] = value;
            }
        }

        private void Check(Entity entity)
        {
            if (!HasComponent(entity))
            {
                throw new ArgumentException($"ComponentLookup<{typeof(T).Name}>: {entity} does not exist or has no such component.");
            }
        }

        /// <summary>True when the entity exists and has the component.</summary>
        public bool HasComponent(Entity entity) => manager.Exists(entity) && store.Has(entity.Index);

        internal RefRW<T> GetRefRW(Entity entity)
        {
            Check(entity);
            return new RefRW<T>(store, entity.Index);
        }

        public RefRO<T> GetRefRO(Entity entity)
        {
            Check(entity);
            return new RefRO<T>(store, entity.Index);
        }

        /// <summary>Nothing to refresh: the lookup always reads the live store.</summary>
        public void Update(ref SystemState state) { }

        public void Update(SystemBase system) { }
    }

    /// <summary>Random access to one buffer type by entity.</summary>
    public struct BufferLookup<T> where T : struct
    {
        internal EntityManager manager;
        internal BufferStore<T> store;

        internal BufferLookup(EntityManager manager)
        {
            this.manager = manager;
            store = manager.BufferStoreOf<T>();
        }

        public DynamicBuffer<T> this[Entity entity]
        {
            get
            {
                if (!HasBuffer(entity))
                {
                    throw new ArgumentException($"BufferLookup<{typeof(T).Name}>: {entity} does not exist or has no such buffer.");
                }
                return new DynamicBuffer<T>(store.Values[entity.Index], manager);
            }
        }

        public bool HasBuffer(Entity entity) => manager.Exists(entity) && store.Has(entity.Index);

        public void Update(ref SystemState state) { }

        public void Update(SystemBase system) { }
    }
}
