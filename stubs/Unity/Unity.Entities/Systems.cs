// Stands in for Unity (Unity.Entities: ISystem, SystemState, ComponentSystemBase, SystemBase).
using System;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Entities
{
    /// <summary>An unmanaged (struct) system. Every method has an empty default, so a system may omit any.</summary>
    public interface ISystem
    {
        void OnCreate(ref SystemState state) { }
        void OnUpdate(ref SystemState state) { }
        void OnDestroy(ref SystemState state) { }
    }

    /// <summary>
    /// The bookkeeping of one system (managed or unmanaged): its world, its queries, the queries that
    /// must match for it to run, and the update step that honours them.
    /// </summary>
    public sealed class SystemState
    {
        /// <summary>The state of the system now updating (what SystemAPI acts on).</summary>
        [ThreadStatic]
        internal static SystemState Current;

        internal readonly World world;
        internal readonly Type systemType;
        internal ComponentSystemBase managed;
        internal object unmanaged;
        /// <summary>The system's queries, keyed by QueryDesc.Key().</summary>
        internal readonly Dictionary<string, EntityQuery> queries = new Dictionary<string, EntityQuery>();
        internal readonly List<EntityQuery> required = new List<EntityQuery>();
        internal readonly bool requireMatchingQueries;
        internal bool created;
        internal bool destroyed;

        internal SystemState(World world, Type systemType)
        {
            this.world = world;
            this.systemType = systemType;
            requireMatchingQueries = Attribute.IsDefined(systemType, typeof(RequireMatchingQueriesForUpdateAttribute), true);
        }

        public EntityManager EntityManager => world.EntityManager;
        public World World => world;
        public WorldUnmanaged WorldUnmanaged => new WorldUnmanaged(world);

        /// <summary>When false the system is skipped.</summary>
        internal bool Enabled { get; set; } = true;

        /// <summary>Jobs run at once here, so this handle is always complete.</summary>
        public JobHandle Dependency { get; set; }

        /// <summary>The system runs only while at least one entity has <typeparamref name="T"/>.</summary>
        public void RequireForUpdate<T>() => RequireForUpdate(GetEntityQuery(ComponentType.ReadOnly<T>()));

        public void RequireForUpdate(EntityQuery query)
        {
            if (!required.Contains(query))
            {
                required.Add(query);
            }
        }

        /// <summary>A query owned by the system (the same one again for the same components).</summary>
        public EntityQuery GetEntityQuery(params ComponentType[] types) => Register(QueryDesc.From(types));

        internal EntityQuery Register(QueryDesc desc)
        {
            string key = desc.Key();
            if (!queries.TryGetValue(key, out EntityQuery query))
            {
                query = new EntityQuery(EntityManager, desc);
                queries[key] = query;
            }
            return query;
        }

        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) => new ComponentLookup<T>(EntityManager);

        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct => new BufferLookup<T>(EntityManager);

        /// <summary>True when every required query matches and, with RequireMatchingQueriesForUpdate, some query does.</summary>
        internal bool ShouldRun()
        {
            foreach (EntityQuery query in required)
            {
                if (query.IsEmptyIgnoreFilter)
                {
                    return false;
                }
            }
            if (requireMatchingQueries && queries.Count > 0)
            {
                foreach (EntityQuery query in queries.Values)
                {
                    if (!query.IsEmptyIgnoreFilter)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>Calls OnCreate (once).</summary>
        internal void Create()
        {
            if (created)
            {
                return;
            }
            created = true;
            RunAs(() =>
            {
                if (managed != null)
                {
                    managed.CallOnCreate();
                }
                else
                {
                    SystemState self = this;
                    ((ISystem)unmanaged).OnCreate(ref self);
                }
            });
        }

        /// <summary>Calls OnDestroy (once).</summary>
        internal void Destroy()
        {
            if (!created || destroyed)
            {
                return;
            }
            destroyed = true;
            RunAs(() =>
            {
                if (managed != null)
                {
                    managed.CallOnDestroy();
                }
                else
                {
                    SystemState self = this;
                    ((ISystem)unmanaged).OnDestroy(ref self);
                }
            });
        }

        /// <summary>One update: skipped when disabled, destroyed or its required queries are empty.</summary>
        internal void Update()
        {
            if (destroyed || !world.IsCreated || !Enabled)
            {
                return;
            }
            if (managed is ComponentSystemGroup)
            {
                RunAs(() => managed.CallOnUpdate(), false);
                return;
            }
            if (!ShouldRun())
            {
                return;
            }
            RunAs(() =>
            {
                if (managed != null)
                {
                    managed.CallOnUpdate();
                }
                else
                {
                    SystemState self = this;
                    ((ISystem)unmanaged).OnUpdate(ref self);
                }
            });
        }

        /// <summary>Runs the action with this system current; an exception is logged, as Unity does.</summary>
        private void RunAs(Action action, bool catchExceptions = true)
        {
            SystemState previous = Current;
            Current = this;
            try
            {
                action();
            }
            catch (Exception e) when (catchExceptions)
            {
                UnityEngine.Debug.LogException(e);
            }
            finally
            {
                Current = previous;
            }
        }

        public override string ToString() => systemType.Name;
    }

    /// <summary>The base of managed systems and groups.</summary>
    public abstract class ComponentSystemBase
    {
        internal SystemState state;

        public World World => state.World;
        public EntityManager EntityManager => state.EntityManager;

        protected virtual void OnCreate() { }
        protected virtual void OnDestroy() { }
        protected abstract void OnUpdate();

        internal void CallOnCreate() => OnCreate();
        internal void CallOnDestroy() => OnDestroy();
        internal void CallOnUpdate() => OnUpdate();

        /// <summary>Updates the system now (skipped when its requirements are not met).</summary>
        public void Update() => state.Update();

        protected EntityQuery GetEntityQuery(params ComponentType[] types) => state.GetEntityQuery(types);

        public void RequireForUpdate<T>() => state.RequireForUpdate<T>();

        public void RequireForUpdate(EntityQuery query) => state.RequireForUpdate(query);
    }

    /// <summary>A managed (class) system.</summary>
    public abstract class SystemBase : ComponentSystemBase
    {
        public JobHandle Dependency
        {
            get => state.Dependency;
            set => state.Dependency = value;
        }

        protected ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) => state.GetComponentLookup<T>(isReadOnly);

        protected BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct => state.GetBufferLookup<T>(isReadOnly);

        /// <summary>Whether the entity has the component.</summary>
        protected bool HasComponent<T>(Entity entity) => EntityManager.HasComponent<T>(entity);

        /// <summary>The entity's component value.</summary>
        protected T GetComponent<T>(Entity entity) => EntityManager.GetComponentData<T>(entity);
    }
}
