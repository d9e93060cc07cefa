// Stands in for Unity (Unity.Entities: SystemAPI), acting on the system that is updating now.
using System;

namespace Unity.Entities
{
    /// <summary>Entity access for the system that is updating now (its world and its queries).</summary>
    public static class SystemAPI
    {
        /// <summary>
        /// Outside a system update this throws at run time, whereas Unity's source generator
        /// rejects SystemAPI calls made outside a system at compile time.
        /// </summary>
        private static SystemState State => SystemState.Current
            ?? throw new InvalidOperationException("SystemAPI can only be used while a system is updating (or being created).");

        private static EntityManager Manager => State.EntityManager;

        /// <summary>The world clock of the updating system's world.</summary>
        public static TimeData Time => State.World.Time;

        // ---- queries ------------------------------------------------------------------------------

        public static QueryEnumerable<T1> Query<T1>() => new QueryEnumerable<T1>(State);
        public static QueryEnumerable<T1, T2> Query<T1, T2>() => new QueryEnumerable<T1, T2>(State);
        public static QueryEnumerable<T1, T2, T3> Query<T1, T2, T3>() => new QueryEnumerable<T1, T2, T3>(State);
        public static QueryEnumerable<T1, T2, T3, T4> Query<T1, T2, T3, T4>() => new QueryEnumerable<T1, T2, T3, T4>(State);
        public static QueryEnumerable<T1, T2, T3, T4, T5> Query<T1, T2, T3, T4, T5>() => new QueryEnumerable<T1, T2, T3, T4, T5>(State);
        public static QueryEnumerable<T1, T2, T3, T4, T5, T6> Query<T1, T2, T3, T4, T5, T6>() => new QueryEnumerable<T1, T2, T3, T4, T5, T6>(State);

        /// <summary>Starts a query description owned by the updating system.</summary>
        public static SystemAPIQueryBuilder QueryBuilder() => new SystemAPIQueryBuilder(State);

        // ---- singletons (they also see the entities that carry system singletons) -----------------

        private static EntityQuery SingletonQuery<T>()
        {
            var desc = new QueryDesc { Options = EntityQueryOptions.IncludeSystems };
            desc.AddUnique(desc.All, typeof(T));
            return State.Register(desc);
        }

        public static T GetSingleton<T>() => SingletonQuery<T>().GetSingleton<T>();

        public static RefRW<T> GetSingletonRW<T>() where T : struct => SingletonQuery<T>().GetSingletonRW<T>();

        public static Entity GetSingletonEntity<T>() => SingletonQuery<T>().GetSingletonEntity();

        /// <summary>
        /// isReadOnly is ignored, so the buffer always allows writes; Unity records read-only
        /// access and its safety checks reject writes through it.
        /// </summary>
        public static DynamicBuffer<T> GetSingletonBuffer<T>(bool isReadOnly = false) where T : struct => SingletonQuery<T>().GetSingletonBuffer<T>();

        /// <summary>True when exactly one entity has <typeparamref name="T"/>.</summary>
        public static bool HasSingleton<T>() => SingletonQuery<T>().HasSingleton<T>();

        public static bool TryGetSingleton<T>(out T value) => SingletonQuery<T>().TryGetSingleton(out value);

        public static bool TryGetSingletonEntity<T>(out Entity value) => SingletonQuery<T>().TryGetSingletonEntity<T>(out value);

        public static bool TryGetSingletonBuffer<T>(out DynamicBuffer<T> value, bool isReadOnly = false) where T : struct =>
            SingletonQuery<T>().TryGetSingletonBuffer(out value);

        // ---- single entities ----------------------------------------------------------------------

        public static T GetComponent<T>(Entity entity) => Manager.GetComponentData<T>(entity);

        public static void SetComponent<T>(Entity entity, T value) => Manager.SetComponentData(entity, value);

        public static bool HasComponent<T>(Entity entity) => Manager.HasComponent<T>(entity);

        public static RefRO<T> GetComponentRO<T>(Entity entity) => new ComponentLookup<T>(Manager).GetRefRO(entity);

        public static RefRW<T> GetComponentRW<T>(Entity entity) => new ComponentLookup<T>(Manager).GetRefRW(entity);

        public static DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct => Manager.GetBuffer<T>(entity);

        public static bool HasBuffer<T>(Entity entity) where T : struct => Manager.HasBuffer<T>(entity);

        /// <summary>
        /// isReadOnly is ignored here and in GetBufferLookup, so both lookups always allow writes,
        /// where Unity's read-only lookups throw on writes when safety checks are on.
        /// </summary>
        public static ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) => new ComponentLookup<T>(Manager);

        public static BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct => new BufferLookup<T>(Manager);

    }

    /// <summary>Builds a query owned by the updating system (SystemAPI.QueryBuilder).</summary>
    public struct SystemAPIQueryBuilder
    {
        private readonly SystemState state;
        private readonly QueryDesc desc;

        internal SystemAPIQueryBuilder(SystemState state)
        {
            this.state = state;
            desc = new QueryDesc();
        }

        private SystemAPIQueryBuilder Add(System.Collections.Generic.List<Type> list, params Type[] types)
        {
            foreach (Type type in types)
            {
                desc.AddUnique(list, type);
            }
            return this;
        }

        public SystemAPIQueryBuilder WithAll<T1>() => Add(desc.All, typeof(T1));
        public SystemAPIQueryBuilder WithAll<T1, T2>() => Add(desc.All, typeof(T1), typeof(T2));
        public SystemAPIQueryBuilder WithAll<T1, T2, T3>() => Add(desc.All, typeof(T1), typeof(T2), typeof(T3));
        public SystemAPIQueryBuilder WithAll<T1, T2, T3, T4>() => Add(desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
        public SystemAPIQueryBuilder WithNone<T1>() => Add(desc.None, typeof(T1));
        public SystemAPIQueryBuilder WithNone<T1, T2>() => Add(desc.None, typeof(T1), typeof(T2));
        public SystemAPIQueryBuilder WithNone<T1, T2, T3>() => Add(desc.None, typeof(T1), typeof(T2), typeof(T3));

        public EntityQuery Build() => state.Register(desc);
    }
}
