// Stands in for Unity (Unity.Entities: ArchetypeChunk, type handles, BufferAccessor).
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>
    /// A block of entities handed out by EntityQuery.ToArchetypeChunkArray. Here every chunk holds
    /// exactly one entity, so chunk order is the query's fixed entity order.
    /// </summary>
    public struct ArchetypeChunk
    {
        internal readonly EntityManager manager;
        internal readonly Entity entity;

        internal ArchetypeChunk(EntityManager manager, Entity entity)
        {
            this.manager = manager;
            this.entity = entity;
        }

        /// <summary>Number of entities in the chunk (1, or 0 for a default chunk).</summary>
        public int Count => manager == null ? 0 : 1;

        /// <summary>The chunk's component values; a view into the store, so writes land.</summary>
        public NativeArray<T> GetNativeArray<T>(ref ComponentTypeHandle<T> handle) where T : struct
        {
            ComponentStore<T> store = manager.Store<T>();
            return store.Has(entity.Index) ? new NativeArray<T>(store.Values, entity.Index, 1) : default;
        }

        public NativeArray<Entity> GetNativeArray(EntityTypeHandle handle) => new NativeArray<Entity>(new[] { entity }, 0, 1);

        public BufferAccessor<T> GetBufferAccessor<T>(ref BufferTypeHandle<T> handle) where T : struct
        {
            BufferStore<T> store = manager.BufferStoreOf<T>();
            return new BufferAccessor<T>(store.Has(entity.Index) ? store.Values[entity.Index] : null, manager);
        }

        public bool Has<T>(ref ComponentTypeHandle<T> handle) => manager.HasComponent<T>(entity);
    }

    /// <summary>Names a component type for chunk access.</summary>
    public struct ComponentTypeHandle<T>
    {
        internal readonly EntityManager manager;

        internal ComponentTypeHandle(EntityManager manager)
        {
            this.manager = manager;
        }

        public void Update(ref SystemState state) { }
    }

    /// <summary>Names a buffer type for chunk access.</summary>
    public struct BufferTypeHandle<T> where T : struct
    {
        internal readonly EntityManager manager;

        internal BufferTypeHandle(EntityManager manager)
        {
            this.manager = manager;
        }

        public void Update(ref SystemState state) { }
    }

    /// <summary>Names the entity column for chunk access.</summary>
    public struct EntityTypeHandle
    {
        internal readonly EntityManager manager;

        internal EntityTypeHandle(EntityManager manager)
        {
            this.manager = manager;
        }

        public void Update(ref SystemState state) { }
    }

    /// <summary>The buffers of one chunk, by position in the chunk.</summary>
    public struct BufferAccessor<T> where T : struct
    {
        private readonly BufferData<T> data;
        private readonly EntityManager manager;

        internal BufferAccessor(BufferData<T> data, EntityManager manager)
        {
            this.data = data;
            this.manager = manager;
        }

        public int Length => data == null ? 0 : 1;

        public DynamicBuffer<T> this[int index]
        {
            get
            {
                if (data == null || index != 0)
                {
                    throw new System.IndexOutOfRangeException($"BufferAccessor index {index} is out of range.");
                }
                return new DynamicBuffer<T>(data, manager);
            }
        }
    }
}
