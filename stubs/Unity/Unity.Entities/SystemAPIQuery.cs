// Stands in for Unity (Unity.Entities: the enumerables that SystemAPI.Query returns).
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    /// <summary>Shared part of every SystemAPI.Query enumerable: the query being built and its filters.</summary>
    public abstract class QueryEnumerableBase<TSelf> where TSelf : QueryEnumerableBase<TSelf>
    {
        internal readonly SystemState state;
        internal readonly QueryDesc desc = new QueryDesc();

        internal QueryEnumerableBase(SystemState state, QueryDesc from, params Type[] itemTypes)
        {
            this.state = state;
            foreach (Type type in itemTypes)
            {
                Add(desc.All, type);
            }
            if (from != null)
            {
                from.All.ForEach(t => desc.AddUnique(desc.All, t));
                from.None.ForEach(t => desc.AddUnique(desc.None, t));
                desc.Options = from.Options;
            }
        }

        internal void Add(List<Type> list, Type itemType)
        {
            Type component = QueryItems.ComponentOf(itemType);
            if (component != null)
            {
                desc.AddUnique(list, component);
            }
        }

        public TSelf WithAll<U1>()
        {
            Add(desc.All, typeof(U1));
            return (TSelf)this;
        }

        public TSelf WithAll<U1, U2>()
        {
            Add(desc.All, typeof(U1));
            Add(desc.All, typeof(U2));
            return (TSelf)this;
        }

        public TSelf WithAll<U1, U2, U3>()
        {
            Add(desc.All, typeof(U1));
            Add(desc.All, typeof(U2));
            Add(desc.All, typeof(U3));
            return (TSelf)this;
        }

        public TSelf WithAll<U1, U2, U3, U4>()
        {
            Add(desc.All, typeof(U1));
            Add(desc.All, typeof(U2));
            Add(desc.All, typeof(U3));
            Add(desc.All, typeof(U4));
            return (TSelf)this;
        }

        public TSelf WithNone<U1>()
        {
            Add(desc.None, typeof(U1));
            return (TSelf)this;
        }

        public TSelf WithNone<U1, U2>()
        {
            Add(desc.None, typeof(U1));
            Add(desc.None, typeof(U2));
            return (TSelf)this;
        }

        public TSelf WithNone<U1, U2, U3>()
        {
            Add(desc.None, typeof(U1));
            Add(desc.None, typeof(U2));
            Add(desc.None, typeof(U3));
            return (TSelf)this;
        }

        /// <summary>The matching entities now, in the fixed order (the query is registered with the system).</summary>
        internal List<Entity> Snapshot()
        {
            state.Register(desc);
            return desc.Collect(state.EntityManager);
        }

        /// <summary>True when the entity still exists and still matches (structural changes during the loop).</summary>
        internal bool StillMatches(Entity entity) => state.EntityManager.Exists(entity) && desc.Matches(state.EntityManager, entity.Index);
    }

    /// <summary>Query results: one item (or tuple of items) per matching entity.</summary>
    public sealed class QueryEnumerable<T1> : QueryEnumerableBase<QueryEnumerable<T1>>
    {
        internal QueryEnumerable(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1)) { }

        /// <summary>Adds the Entity as the last item of each result.</summary>
        public QueryEnumerableWithEntity<T1> WithEntityAccess() => new QueryEnumerableWithEntity<T1>(state, desc);

        public IEnumerator<T1> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            // The match list is taken once when enumeration starts, and each entity is checked
            // again before its items are read, so an entity that a structural change in the loop
            // body destroys or alters is skipped; Unity does not allow structural changes inside a
            // SystemAPI.Query loop, and this stub tolerates them.
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return QueryItems.Get<T1>(em, entity);
                }
            }
        }
    }

    /// <summary>Query results with the entity as the last item.</summary>
    public sealed class QueryEnumerableWithEntity<T1> : QueryEnumerableBase<QueryEnumerableWithEntity<T1>>
    {
        internal QueryEnumerableWithEntity(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1)) { }

        public IEnumerator<(T1, Entity)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), entity);
                }
            }
        }
    }

    /// <summary>Query results: one item (or tuple of items) per matching entity.</summary>
    public sealed class QueryEnumerable<T1, T2> : QueryEnumerableBase<QueryEnumerable<T1, T2>>
    {
        internal QueryEnumerable(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2)) { }

        /// <summary>Adds the Entity as the last item of each result.</summary>
        public QueryEnumerableWithEntity<T1, T2> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2>(state, desc);

        public IEnumerator<(T1, T2)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity));
                }
            }
        }
    }

    /// <summary>Query results with the entity as the last item.</summary>
    public sealed class QueryEnumerableWithEntity<T1, T2> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2>>
    {
        internal QueryEnumerableWithEntity(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2)) { }

        public IEnumerator<(T1, T2, Entity)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), entity);
                }
            }
        }
    }

    /// <summary>Query results: one item (or tuple of items) per matching entity.</summary>
    public sealed class QueryEnumerable<T1, T2, T3> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3>>
    {
        internal QueryEnumerable(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3)) { }

        /// <summary>Adds the Entity as the last item of each result.</summary>
        public QueryEnumerableWithEntity<T1, T2, T3> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3>(state, desc);

        public IEnumerator<(T1, T2, T3)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity));
                }
            }
        }
    }

    /// <summary>Query results with the entity as the last item.</summary>
    public sealed class QueryEnumerableWithEntity<T1, T2, T3> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3>>
    {
        internal QueryEnumerableWithEntity(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3)) { }

        public IEnumerator<(T1, T2, T3, Entity)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), entity);
                }
            }
        }
    }

    /// <summary>Query results: one item (or tuple of items) per matching entity.</summary>
    public sealed class QueryEnumerable<T1, T2, T3, T4> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4>>
    {
        internal QueryEnumerable(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3), typeof(T4)) { }

        /// <summary>Adds the Entity as the last item of each result.</summary>
        public QueryEnumerableWithEntity<T1, T2, T3, T4> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4>(state, desc);

        public IEnumerator<(T1, T2, T3, T4)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), QueryItems.Get<T4>(em, entity));
                }
            }
        }
    }

    /// <summary>Query results with the entity as the last item.</summary>
    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4>>
    {
        internal QueryEnumerableWithEntity(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3), typeof(T4)) { }

        public IEnumerator<(T1, T2, T3, T4, Entity)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), QueryItems.Get<T4>(em, entity), entity);
                }
            }
        }
    }

    /// <summary>Query results: one item (or tuple of items) per matching entity.</summary>
    public sealed class QueryEnumerable<T1, T2, T3, T4, T5> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4, T5>>
    {
        internal QueryEnumerable(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5)) { }

        /// <summary>Adds the Entity as the last item of each result.</summary>
        public QueryEnumerableWithEntity<T1, T2, T3, T4, T5> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4, T5>(state, desc);

        public IEnumerator<(T1, T2, T3, T4, T5)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), QueryItems.Get<T4>(em, entity), QueryItems.Get<T5>(em, entity));
                }
            }
        }
    }

    /// <summary>Query results with the entity as the last item.</summary>
    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4, T5> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4, T5>>
    {
        internal QueryEnumerableWithEntity(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5)) { }

        public IEnumerator<(T1, T2, T3, T4, T5, Entity)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), QueryItems.Get<T4>(em, entity), QueryItems.Get<T5>(em, entity), entity);
                }
            }
        }
    }

    /// <summary>Query results: one item (or tuple of items) per matching entity.</summary>
    public sealed class QueryEnumerable<T1, T2, T3, T4, T5, T6> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4, T5, T6>>
    {
        internal QueryEnumerable(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6)) { }

        /// <summary>Adds the Entity as the last item of each result.</summary>
        public QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6>(state, desc);

        public IEnumerator<(T1, T2, T3, T4, T5, T6)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), QueryItems.Get<T4>(em, entity), QueryItems.Get<T5>(em, entity), QueryItems.Get<T6>(em, entity));
                }
            }
        }
    }

    /// <summary>Query results with the entity as the last item.</summary>
    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6>>
    {
        internal QueryEnumerableWithEntity(SystemState state, QueryDesc from = null) : base(state, from, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6)) { }

        public IEnumerator<(T1, T2, T3, T4, T5, T6, Entity)> GetEnumerator()
        {
            EntityManager em = state.EntityManager;
            foreach (Entity entity in Snapshot())
            {
                if (StillMatches(entity))
                {
                    yield return (QueryItems.Get<T1>(em, entity), QueryItems.Get<T2>(em, entity), QueryItems.Get<T3>(em, entity), QueryItems.Get<T4>(em, entity), QueryItems.Get<T5>(em, entity), QueryItems.Get<T6>(em, entity), entity);
                }
            }
        }
    }
}
