// Stands in for Unity (Unity.Entities: EntityManager).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>
    /// Owns a world's entities and their components: one store per component type, indexed by entity
    /// index. Index 0 is never used, so Entity.Null never exists.
    /// </summary>
    public sealed partial class EntityManager
    {
        private int[] versions = new int[16];
        private bool[] alive = new bool[16];
        private readonly Stack<int> freeIndices = new Stack<int>();
        private int nextIndex = 1;
        private readonly Dictionary<Type, ComponentStore> stores = new Dictionary<Type, ComponentStore>();

        /// <summary>Every store, in creation order.</summary>
        internal readonly List<ComponentStore> StoreList = new List<ComponentStore>();

        /// <summary>Counts structural changes; DynamicBuffer handles fetched before the last one throw.</summary>
        internal int StructuralVersion;

        internal EntityManager(World world)
        {
            World = world;
        }

        /// <summary>The world this manager belongs to.</summary>
        public World World { get; }

        /// <summary>One past the highest entity index ever used.</summary>
        internal int IndexLimit => nextIndex;

        // ---- stores -------------------------------------------------------------------------------

        internal ComponentStore GetStore(Type type, bool create = true)
        {
            if (!stores.TryGetValue(type, out ComponentStore store) && create)
            {
                store = ComponentStore.Create(type);
                stores[type] = store;
                StoreList.Add(store);
            }
            return store;
        }

        internal ComponentStore<T> Store<T>() => (ComponentStore<T>)GetStore(typeof(T));

        internal BufferStore<T> BufferStoreOf<T>() where T : struct => (BufferStore<T>)GetStore(typeof(T));

        // ---- entities -----------------------------------------------------------------------------

        /// <summary>True when the entity was created in this world and not destroyed since.</summary>
        public bool Exists(Entity entity)
        {
            return entity.Index > 0 && entity.Index < nextIndex && alive[entity.Index] && versions[entity.Index] == entity.Version;
        }

        internal bool IsAliveIndex(int index) => index > 0 && index < nextIndex && alive[index];

        internal Entity EntityAt(int index) => new Entity { Index = index, Version = versions[index] };

        private Entity NewEntity()
        {
            int index;
            if (freeIndices.Count > 0)
            {
                index = freeIndices.Pop();
            }
            else
            {
                index = nextIndex++;
                if (index >= alive.Length)
                {
                    Array.Resize(ref alive, alive.Length * 2);
                    Array.Resize(ref versions, versions.Length * 2);
                }
            }
            alive[index] = true;
            versions[index]++;
            return new Entity { Index = index, Version = versions[index] };
        }

        /// <summary>Creates an entity with the given components (default values).</summary>
        public Entity CreateEntity(params ComponentType[] types)
        {
            StructuralVersion++;
            Entity entity = NewEntity();
            if (types != null)
            {
                foreach (ComponentType type in types)
                {
                    GetStore(type.Type).Add(entity.Index);
                }
            }
            return entity;
        }

        /// <summary>Creates an entity that holds one component with the given value.</summary>
        public Entity CreateSingleton<T>(T data)
        {
            Entity entity = CreateEntity();
            AddComponentData(entity, data);
            return entity;
        }

        /// <summary>Destroys the entity and, when it has a LinkedEntityGroup, every member of it.</summary>
        public void DestroyEntity(Entity entity)
        {
            StructuralVersion++;
            if (!Exists(entity))
            {
                return;
            }
            var group = GetStore(typeof(LinkedEntityGroup), false) as BufferStore<LinkedEntityGroup>;
            if (group != null && group.Has(entity.Index))
            {
                BufferData<LinkedEntityGroup> members = group.Values[entity.Index];
                Entity[] list = new Entity[members.Length];
                for (int i = 0; i < members.Length; i++)
                {
                    list[i] = members.Items[i].Value;
                }
                DestroyOne(entity);
                foreach (Entity member in list)
                {
                    DestroyOne(member);
                }
                return;
            }
            DestroyOne(entity);
        }

        public void DestroyEntity(NativeArray<Entity> entities)
        {
            for (int i = 0; i < entities.Length; i++)
            {
                DestroyEntity(entities[i]);
            }
        }

        private void DestroyOne(Entity entity)
        {
            if (!Exists(entity))
            {
                return;
            }
            int index = entity.Index;
            foreach (ComponentStore store in StoreList)
            {
                store.Remove(index);
            }
            alive[index] = false;
            freeIndices.Push(index);
        }

        /// <summary>
        /// Copies an entity. When it has a LinkedEntityGroup every member is copied too and Entity
        /// references among the group are pointed at the copies; the Prefab tag is left off the copies.
        /// </summary>
        public Entity Instantiate(Entity source)
        {
            StructuralVersion++;
            if (!Exists(source))
            {
                throw new ArgumentException($"Instantiate: {source} does not exist.");
            }
            var groupStore = GetStore(typeof(LinkedEntityGroup), false) as BufferStore<LinkedEntityGroup>;
            var sources = new List<Entity>();
            if (groupStore != null && groupStore.Has(source.Index))
            {
                BufferData<LinkedEntityGroup> members = groupStore.Values[source.Index];
                for (int i = 0; i < members.Length; i++)
                {
                    Entity member = members.Items[i].Value;
                    if (Exists(member) && !sources.Contains(member))
                    {
                        sources.Add(member);
                    }
                }
            }
            if (!sources.Contains(source))
            {
                sources.Insert(0, source);
            }
            var map = new Dictionary<Entity, Entity>();
            foreach (Entity from in sources)
            {
                map[from] = NewEntity();
            }
            Type prefabType = typeof(Prefab);
            foreach (Entity from in sources)
            {
                int to = map[from].Index;
                foreach (ComponentStore store in StoreList)
                {
                    if (store.Type != prefabType && store.Has(from.Index))
                    {
                        store.CopyTo(from.Index, to);
                    }
                }
            }
            Func<Entity, Entity> remap = e => map.TryGetValue(e, out Entity copy) ? copy : e;
            foreach (Entity copy in map.Values)
            {
                foreach (ComponentStore store in StoreList)
                {
                    if (store.Has(copy.Index))
                    {
                        store.Remap(copy.Index, remap);
                    }
                }
            }
            return map[source];
        }

        /// <summary>Makes <paramref name="outputEntities"/>.Length copies of the entity.</summary>
        public void Instantiate(Entity source, NativeArray<Entity> outputEntities)
        {
            for (int i = 0; i < outputEntities.Length; i++)
            {
                outputEntities[i] = Instantiate(source);
            }
        }

        // ---- components ---------------------------------------------------------------------------

        private void CheckExists(Entity entity)
        {
            if (!Exists(entity))
            {
                throw new ArgumentException($"{entity} does not exist.");
            }
        }

        private ComponentStore<T> StoreWith<T>(Entity entity)
        {
            CheckExists(entity);
            var store = GetStore(typeof(T), false) as ComponentStore<T>;
            if (store == null || !store.Has(entity.Index))
            {
                throw new ArgumentException($"{entity} has no component {typeof(T).Name}.");
            }
            return store;
        }

        public bool HasComponent<T>(Entity entity) => HasComponent(entity, typeof(T));

        public bool HasComponent(Entity entity, ComponentType type)
        {
            if (!Exists(entity))
            {
                return false;
            }
            ComponentStore store = GetStore(type.Type, false);
            return store != null && store.Has(entity.Index);
        }

        public bool HasBuffer<T>(Entity entity) where T : struct => HasComponent(entity, typeof(T));

        /// <summary>Adds the component with its default value; returns false if it was already there.</summary>
        public bool AddComponent<T>(Entity entity) => AddComponent(entity, typeof(T));

        public bool AddComponent(Entity entity, ComponentType type)
        {
            StructuralVersion++;
            CheckExists(entity);
            ComponentStore store = GetStore(type.Type);
            if (store.Has(entity.Index))
            {
                return false;
            }
            store.Add(entity.Index);
            return true;
        }

        /// <summary>Adds (or overwrites) the component with the given value.</summary>
        public bool AddComponentData<T>(Entity entity, T data)
        {
            StructuralVersion++;
            CheckExists(entity);
            ComponentStore<T> store = Store<T>();
            bool added = !store.Has(entity.Index);
            store.Add(entity.Index);
            store.Values[entity.Index] = data;
            return added;
        }

        public bool RemoveComponent<T>(Entity entity) => RemoveComponent(entity, typeof(T));

        public bool RemoveComponent(Entity entity, ComponentType type)
        {
            StructuralVersion++;
            if (!Exists(entity))
            {
                return false;
            }
            ComponentStore store = GetStore(type.Type, false);
            if (store == null || !store.Has(entity.Index))
            {
                return false;
            }
            store.Remove(entity.Index);
            return true;
        }

        public T GetComponentData<T>(Entity entity) => StoreWith<T>(entity).Values[entity.Index];

        public void SetComponentData<T>(Entity entity, T data) => StoreWith<T>(entity).Values[entity.Index] = data;

        /// <summary>
        /// Shared components are stored here as ordinary per-entity values through AddComponentData
        /// and GetComponentData. Unity instead keeps each distinct shared value once and groups the
        /// entities that share it into the same chunks.
        /// </summary>
        public T GetSharedComponent<T>(Entity entity) => GetComponentData<T>(entity);

        /// <summary>
        /// The Set methods go through AddComponentData, so they also add the component when the
        /// entity lacks it.
        /// </summary>
        public void SetSharedComponent<T>(Entity entity, T data) => AddComponentData(entity, data);

        public T GetSharedComponentManaged<T>(Entity entity) => GetComponentData<T>(entity);

        public void SetSharedComponentManaged<T>(Entity entity, T data) => AddComponentData(entity, data);

        internal void AddSharedComponent<T>(Entity entity, T data) => AddComponentData(entity, data);

        internal void AddSharedComponentManaged<T>(Entity entity, T data) => AddComponentData(entity, data);

        // ---- buffers ------------------------------------------------------------------------------

        /// <summary>Adds an empty buffer (clearing one that is already there) and returns it.</summary>
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            StructuralVersion++;
            CheckExists(entity);
            BufferStore<T> store = BufferStoreOf<T>();
            if (store.Has(entity.Index))
            {
                store.Values[entity.Index] = new BufferData<T>();
            }
            store.Add(entity.Index);
            return new DynamicBuffer<T>(store.Values[entity.Index], this);
        }

        /// <summary>
        /// isReadOnly is ignored here. In Unity it marks the returned buffer as read-only for the
        /// job safety system.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct
        {
            CheckExists(entity);
            BufferStore<T> store = BufferStoreOf<T>();
            if (!store.Has(entity.Index))
            {
                throw new ArgumentException($"{entity} has no buffer {typeof(T).Name}.");
            }
            return new DynamicBuffer<T>(store.Values[entity.Index], this);
        }

        // ---- queries ------------------------------------------------------------------------------

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new EntityQuery(this, QueryDesc.From(types));

        public EntityQuery CreateEntityQuery(params EntityQueryDesc[] descs) => new EntityQuery(this, QueryDesc.From(descs));

        // ---- chunk type handles -------------------------------------------------------------------

        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly) => new ComponentTypeHandle<T>(this);

        /// <summary>
        /// isReadOnly is ignored here, as it is in GetComponentTypeHandle above. Unity records it
        /// in the handle for dependency and safety checks.
        /// </summary>
        public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly) where T : struct => new BufferTypeHandle<T>(this);

        public EntityTypeHandle GetEntityTypeHandle() => new EntityTypeHandle(this);
    }
}
