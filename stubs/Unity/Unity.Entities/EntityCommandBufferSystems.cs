// Stands in for Unity (Unity.Entities: EntityCommandBufferSystem and the default ECB systems).
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>Plays back, in creation order, every command buffer made from it since its last update.</summary>
    public abstract class EntityCommandBufferSystem : SystemBase
    {
        private readonly List<EntityCommandBuffer> pending = new List<EntityCommandBuffer>();

        /// <summary>A new buffer that this system plays back and disposes at its next update.</summary>
        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            pending.Add(buffer);
            return buffer;
        }

        /// <summary>Puts the system's singleton component (<typeparamref name="T"/>) on a system entity.</summary>
        internal void CreateSingleton<T>(T singleton)
        {
            Entity entity = EntityManager.CreateEntity(typeof(SystemInstance));
            EntityManager.AddComponentData(entity, singleton);
        }

        protected override void OnUpdate()
        {
            EntityCommandBuffer[] buffers = pending.ToArray();
            pending.Clear();
            foreach (EntityCommandBuffer buffer in buffers)
            {
                if (buffer.IsCreated)
                {
                    buffer.Playback(EntityManager);
                    buffer.Dispose();
                }
            }
        }
    }

    /// <summary>Plays back at the end of the simulation group.</summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        /// <summary>The singleton through which ISystems get buffers of this system.</summary>
        public struct Singleton : IComponentData
        {
            internal EntityCommandBufferSystem system;

            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => system.CreateCommandBuffer();
        }

        protected override void OnCreate() => CreateSingleton(new Singleton { system = this });
    }

    /// <summary>Plays back at the end of every fixed step.</summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderLast = true)]
    public class EndFixedStepSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        /// <summary>The singleton through which ISystems get buffers of this system.</summary>
        public struct Singleton : IComponentData
        {
            internal EntityCommandBufferSystem system;

            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => system.CreateCommandBuffer();
        }

        protected override void OnCreate() => CreateSingleton(new Singleton { system = this });
    }
}
