// Stands in for Unity (Unity.Entities: EntityCommandBuffer and its ParallelWriter).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>
    /// Records structural changes to play back later on an EntityManager, in recording order. Entities
    /// it creates or instantiates are "deferred" (negative index) until playback; later commands of the
    /// same buffer, and Entity fields inside recorded values, may name them and are pointed at the real
    /// entities on playback. Copies of the struct share one recording.
    /// </summary>
    public struct EntityCommandBuffer : IDisposable
    {
        /// <summary>The deferred-to-real entity map of one playback.</summary>
        private sealed class Playing
        {
            public readonly Dictionary<int, Entity> Created = new Dictionary<int, Entity>();

            public Entity Map(Entity e) => e.Index < 0 && Created.TryGetValue(e.Index, out Entity real) ? real : e;
        }

        private sealed class Recording
        {
            public readonly List<Action<EntityManager, Func<Entity, Entity>, Playing>> Commands = new List<Action<EntityManager, Func<Entity, Entity>, Playing>>();
            public int DeferredCount;
            public bool PlayedBack;
        }

        private Recording recording;

        public EntityCommandBuffer(Allocator allocator)
        {
            recording = new Recording();
        }

        public bool IsCreated => recording != null;

        private Recording Data => recording ?? throw new InvalidOperationException("The EntityCommandBuffer was not created or is disposed.");

        private void Record(Action<EntityManager, Func<Entity, Entity>> command) => Data.Commands.Add((em, map, playing) => command(em, map));

        private Entity NewDeferred()
        {
            Data.DeferredCount++;
            return new Entity { Index = -Data.DeferredCount, Version = 1 };
        }

        /// <summary>Records the creation of an empty entity; returns its deferred id.</summary>
        public Entity CreateEntity()
        {
            Entity deferred = NewDeferred();
            Data.Commands.Add((em, map, playing) => playing.Created[deferred.Index] = em.CreateEntity());
            return deferred;
        }

        /// <summary>Records an EntityManager.Instantiate of the prefab; returns the copy's deferred id.</summary>
        public Entity Instantiate(Entity prefab)
        {
            Entity deferred = NewDeferred();
            Data.Commands.Add((em, map, playing) => playing.Created[deferred.Index] = em.Instantiate(map(prefab)));
            return deferred;
        }

        public void DestroyEntity(Entity entity) => Record((em, map) => em.DestroyEntity(map(entity)));

        public void AddComponent<T>(Entity entity, T component) => Record((em, map) => em.AddComponentData(map(entity), EntityRemap.Apply(component, map)));

        public void AddComponent<T>(Entity entity) => Record((em, map) => em.AddComponent<T>(map(entity)));

        public void SetComponent<T>(Entity entity, T component) => Record((em, map) => em.SetComponentData(map(entity), EntityRemap.Apply(component, map)));

        public void RemoveComponent<T>(Entity entity) => Record((em, map) => em.RemoveComponent<T>(map(entity)));

        /// <summary>Records adding a buffer; the returned buffer can be filled now and is copied on playback.</summary>
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            var data = new BufferData<T>();
            Record((em, map) =>
            {
                DynamicBuffer<T> target = em.AddBuffer<T>(map(entity));
                for (int i = 0; i < data.Length; i++)
                {
                    target.Add(EntityRemap.Apply(data.Items[i], map));
                }
            });
            return new DynamicBuffer<T>(data);
        }

        /// <summary>Runs the recorded commands in order; a failing command is logged and the rest still run.</summary>
        public void Playback(EntityManager entityManager)
        {
            Recording data = Data;
            if (data.PlayedBack)
            {
                throw new InvalidOperationException("This EntityCommandBuffer was already played back.");
            }
            data.PlayedBack = true;
            entityManager.StructuralVersion++;
            var playing = new Playing();
            Func<Entity, Entity> map = playing.Map;
            foreach (Action<EntityManager, Func<Entity, Entity>, Playing> command in data.Commands)
            {
                try
                {
                    command(entityManager, map, playing);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        public void Dispose()
        {
            recording = null;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter(this);

        /// <summary>The same buffer for parallel jobs: each command takes a sort key (jobs run in order here).</summary>
        public struct ParallelWriter
        {
            private EntityCommandBuffer buffer;

            internal ParallelWriter(EntityCommandBuffer buffer)
            {
                this.buffer = buffer;
            }

            public void DestroyEntity(int sortKey, Entity entity) => buffer.DestroyEntity(entity);
        }
    }
}
