// Stands in for Unity (Unity.Transforms: ParentSystem and LocalToWorldSystem).
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    /// <summary>
    /// Each update: rebuilds the Child buffers from the Parent components, then computes LocalToWorld
    /// for every entity that has one and a LocalTransform: parent's LocalToWorld (when it has a parent
    /// with a LocalToWorld) * LocalTransform * PostTransformMatrix.
    /// </summary>
    [UpdateInGroup(typeof(TransformSystemGroup))]
    internal struct LocalToWorldSystem : ISystem
    {
        private const EntityQueryOptions All = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities;

        public void OnUpdate(ref SystemState state)
        {
            EntityManager em = state.EntityManager;
            // This stub runs the Child-buffer rebuild and the matrix pass in one system, directly
            // on the main thread; Unity splits them into ParentSystem and LocalToWorldSystem,
            // which both run in TransformSystemGroup with ParentSystem first, and does the work in
            // jobs.
            UpdateChildren(em);
            UpdateLocalToWorld(em);
        }

        /// <summary>Every parent gets a Child buffer listing its children in entity order; stale buffers go.</summary>
        private static void UpdateChildren(EntityManager em)
        {
            var byParent = new SortedDictionary<Entity, List<Entity>>();
            var withParent = new EntityQuery(em, QueryDesc.From(new[] { new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<Parent>() }, Options = All } }));
            ComponentStore<Parent> parents = em.Store<Parent>();
            foreach (Entity child in withParent.Snapshot())
            {
                Entity parent = parents.Values[child.Index].Value;
                if (!em.Exists(parent))
                {
                    continue;
                }
                if (!byParent.TryGetValue(parent, out List<Entity> list))
                {
                    list = new List<Entity>();
                    byParent[parent] = list;
                }
                list.Add(child);
            }
            var withChildren = new EntityQuery(em, QueryDesc.From(new[] { new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<Child>() }, Options = All } }));
            foreach (Entity parent in withChildren.Snapshot())
            {
                if (!byParent.ContainsKey(parent))
                {
                    em.RemoveComponent<Child>(parent);
                }
            }
            foreach (KeyValuePair<Entity, List<Entity>> pair in byParent)
            {
                DynamicBuffer<Child> buffer = em.HasBuffer<Child>(pair.Key) ? em.GetBuffer<Child>(pair.Key) : em.AddBuffer<Child>(pair.Key);
                bool same = buffer.Length == pair.Value.Count;
                for (int i = 0; same && i < buffer.Length; i++)
                {
                    same = buffer[i].Value == pair.Value[i];
                }
                if (same)
                {
                    continue;
                }
                buffer.Clear();
                foreach (Entity child in pair.Value)
                {
                    buffer.Add(new Child { Value = child });
                }
            }
        }

        private static void UpdateLocalToWorld(EntityManager em)
        {
            var query = new EntityQuery(em, QueryDesc.From(new[] { ComponentType.ReadWrite<LocalToWorld>(), ComponentType.ReadOnly<LocalTransform>() }));
            var done = new HashSet<int>();
            foreach (Entity entity in query.Snapshot())
            {
                Compute(em, entity, done, 0);
            }
        }

        /// <summary>Computes (once per update) the entity's LocalToWorld, its parent's first.</summary>
        private static void Compute(EntityManager em, Entity entity, HashSet<int> done, int depth)
        {
            if (!done.Add(entity.Index))
            {
                return;
            }
            ComponentStore<LocalToWorld> ltw = em.Store<LocalToWorld>();
            ComponentStore<LocalTransform> local = em.Store<LocalTransform>();
            if (!local.Has(entity.Index) || !ltw.Has(entity.Index))
            {
                return;
            }
            float4x4 matrix = local.Values[entity.Index].ToMatrix();
            ComponentStore<PostTransformMatrix> post = em.Store<PostTransformMatrix>();
            if (post.Has(entity.Index))
            {
                matrix = math.mul(matrix, post.Values[entity.Index].Value);
            }
            ComponentStore<Parent> parents = em.Store<Parent>();
            if (parents.Has(entity.Index) && depth < 64)
            {
                Entity parent = parents.Values[entity.Index].Value;
                if (em.Exists(parent) && ltw.Has(parent.Index))
                {
                    Compute(em, parent, done, depth + 1);
                    matrix = math.mul(ltw.Values[parent.Index].Value, matrix);
                }
            }
            ltw.Values[entity.Index].Value = matrix;
        }
    }
}
