// Stands in for Unity (Unity.Entities: EntityQuery, EntityQueryDesc, EntityQueryOptions).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>Switches that widen what a query matches.</summary>
    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IncludePrefab = 1,
        IncludeDisabledEntities = 2,
        FilterWriteGroup = 4,
        IgnoreComponentEnabledState = 8,
        IncludeSystems = 16
    }

    /// <summary>Which components a query requires (All) and excludes (None).</summary>
    public class EntityQueryDesc
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public ComponentType[] None = Array.Empty<ComponentType>();
        public EntityQueryOptions Options = EntityQueryOptions.Default;
    }

    /// <summary>The stand-in's resolved query: component types by role, and options.</summary>
    internal sealed class QueryDesc
    {
        public readonly List<Type> All = new List<Type>();
        public readonly List<Type> None = new List<Type>();
        public EntityQueryOptions Options;

        public static QueryDesc From(ComponentType[] types)
        {
            var desc = new QueryDesc();
            foreach (ComponentType type in types ?? Array.Empty<ComponentType>())
            {
                desc.Add(type);
            }
            return desc;
        }

        public static QueryDesc From(EntityQueryDesc[] descs)
        {
            // Several descs mean "matches any of them"; the game only passes one.
            var desc = new QueryDesc();
            // The All and None lists of every desc are merged into one set of requirements. Two
            // descs therefore match only entities that satisfy both, whereas Unity matches
            // entities that satisfy any one desc.
            foreach (EntityQueryDesc d in descs)
            {
                foreach (ComponentType type in d.All ?? Array.Empty<ComponentType>())
                {
                    desc.Add(type);
                }
                foreach (ComponentType type in d.None ?? Array.Empty<ComponentType>())
                {
                    desc.AddUnique(desc.None, type.Type);
                }
                desc.Options |= d.Options;
            }
            return desc;
        }

        public void Add(ComponentType type)
        {
            if (type.Type == null || type.Type == typeof(Entity))
            {
                return;
            }
            if (type.AccessModeType == ComponentType.AccessMode.Exclude)
            {
                AddUnique(None, type.Type);
            }
            else
            {
                AddUnique(All, type.Type);
            }
        }

        public void AddUnique(List<Type> list, Type type)
        {
            if (type != null && type != typeof(Entity) && !list.Contains(type))
            {
                list.Add(type);
            }
        }

        /// <summary>A text key: two queries with the same key match the same entities.</summary>
        public string Key()
        {
            // All|Any|None|Options, with the Any part (not supported here) always empty.
            return string.Join(",", All) + "||" + string.Join(",", None) + "|" + (int)Options;
        }

        /// <summary>True when the living entity at <paramref name="index"/> matches.</summary>
        public bool Matches(EntityManager em, int index)
        {
            foreach (Type type in All)
            {
                ComponentStore store = em.GetStore(type, false);
                if (store == null || !store.Has(index))
                {
                    return false;
                }
            }
            foreach (Type type in None)
            {
                ComponentStore store = em.GetStore(type, false);
                if (store != null && store.Has(index))
                {
                    return false;
                }
            }
            // Only the prefab, disabled and system flags are read. FilterWriteGroup and
            // IgnoreComponentEnabledState are never checked here, while Unity applies write-group
            // filtering and enabled-state handling for them.
            if ((Options & EntityQueryOptions.IncludePrefab) == 0 && Tagged(em, typeof(Prefab), index))
            {
                return false;
            }
            if ((Options & EntityQueryOptions.IncludeDisabledEntities) == 0 && Tagged(em, typeof(Disabled), index))
            {
                return false;
            }
            if ((Options & EntityQueryOptions.IncludeSystems) == 0 && Tagged(em, typeof(SystemInstance), index))
            {
                return false;
            }
            return true;
        }

        private static bool Tagged(EntityManager em, Type type, int index)
        {
            ComponentStore store = em.GetStore(type, false);
            return store != null && store.Has(index);
        }

        /// <summary>The matching entities in ascending index order (the one fixed order of every query).</summary>
        public List<Entity> Collect(EntityManager em)
        {
            var result = new List<Entity>();
            ComponentStore driver = null;
            foreach (Type type in All)
            {
                ComponentStore store = em.GetStore(type, false);
                if (store == null || store.Count == 0)
                {
                    return result;
                }
                if (driver == null || store.Count < driver.Count)
                {
                    driver = store;
                }
            }
            int limit = em.IndexLimit;
            if (driver != null)
            {
                limit = Math.Min(limit, driver.Present.Length);
            }
            // Results come out in ascending entity index order, whereas Unity returns them in
            // chunk order.
            for (int i = 1; i < limit; i++)
            {
                if (driver != null && !driver.Present[i])
                {
                    continue;
                }
                if (em.IsAliveIndex(i) && Matches(em, i))
                {
                    result.Add(em.EntityAt(i));
                }
            }
            return result;
        }
    }

    /// <summary>A live view of the entities that have a set of components; evaluated each time it is read.</summary>
    public struct EntityQuery : IDisposable, IEquatable<EntityQuery>
    {
        internal readonly EntityManager manager;
        internal readonly QueryDesc desc;

        internal EntityQuery(EntityManager manager, QueryDesc desc)
        {
            this.manager = manager;
            this.desc = desc;
        }

        /// <summary>The matching entities now, in the fixed order.</summary>
        internal List<Entity> Snapshot() => desc.Collect(manager);

        /// <summary>True when no entity matches.</summary>
        public bool IsEmpty => CalculateEntityCount() == 0;

        /// <summary>True when no entity matches (there are no filters here, so the same as IsEmpty).</summary>
        public bool IsEmptyIgnoreFilter => IsEmpty;

        public int CalculateEntityCount() => Snapshot().Count;

        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            // The allocator argument is ignored here, while Unity allocates the array with it.
            Entity[] entities = Snapshot().ToArray();
            return new NativeArray<Entity>(entities, 0, entities.Length);
        }

        /// <summary>The component values of the matching entities, in the same order as ToEntityArray.</summary>
        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct
        {
            List<Entity> entities = Snapshot();
            ComponentStore<T> store = manager.Store<T>();
            var values = new T[entities.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = store.Values[entities[i].Index];
            }
            return new NativeArray<T>(values, 0, values.Length);
        }

        /// <summary>The single matching entity; throws when there is not exactly one.</summary>
        public Entity GetSingletonEntity()
        {
            List<Entity> entities = Snapshot();
            if (entities.Count != 1)
            {
                throw new InvalidOperationException($"GetSingleton() requires exactly one entity matching ({desc.Key()}); found {entities.Count}.");
            }
            return entities[0];
        }

        public T GetSingleton<T>() => manager.GetComponentData<T>(GetSingletonEntity());

        public RefRW<T> GetSingletonRW<T>() where T : struct => new RefRW<T>(manager.Store<T>(), GetSingletonEntity().Index);

        /// <summary>
        /// isReadOnly is ignored here, while Unity uses it to request read-only access to the
        /// buffer.
        /// </summary>
        public DynamicBuffer<T> GetSingletonBuffer<T>(bool isReadOnly = false) where T : struct => manager.GetBuffer<T>(GetSingletonEntity());

        /// <summary>True when exactly one entity matches.</summary>
        public bool HasSingleton<T>() => CalculateEntityCount() == 1;

        public bool TryGetSingleton<T>(out T value)
        {
            List<Entity> entities = Snapshot();
            if (entities.Count == 1)
            {
                value = manager.GetComponentData<T>(entities[0]);
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGetSingletonEntity<T>(out Entity value)
        {
            List<Entity> entities = Snapshot();
            value = entities.Count == 1 ? entities[0] : Entity.Null;
            return entities.Count == 1;
        }

        public bool TryGetSingletonBuffer<T>(out DynamicBuffer<T> value, bool isReadOnly = false) where T : struct
        {
            List<Entity> entities = Snapshot();
            if (entities.Count == 1)
            {
                value = manager.GetBuffer<T>(entities[0]);
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>The matching entities grouped as one chunk per entity, in the fixed order.</summary>
        public NativeArray<ArchetypeChunk> ToArchetypeChunkArray(Allocator allocator)
        {
            List<Entity> entities = Snapshot();
            var chunks = new ArchetypeChunk[entities.Count];
            for (int i = 0; i < chunks.Length; i++)
            {
                // Each entity gets its own chunk here, whereas Unity stores many entities of the
                // same archetype in one chunk, so its array is usually much shorter.
                chunks[i] = new ArchetypeChunk(manager, entities[i]);
            }
            return new NativeArray<ArchetypeChunk>(chunks, 0, chunks.Length);
        }

        /// <summary>
        /// Dispose does nothing in this stub, while in Unity it releases the query.
        /// </summary>
        public void Dispose() { }

        public bool Equals(EntityQuery other) => ReferenceEquals(desc, other.desc);
        public override bool Equals(object obj) => obj is EntityQuery other && Equals(other);
        public override int GetHashCode() => desc?.GetHashCode() ?? 0;
        public static bool operator ==(EntityQuery a, EntityQuery b) => a.Equals(b);
        public static bool operator !=(EntityQuery a, EntityQuery b) => !a.Equals(b);
    }
}
