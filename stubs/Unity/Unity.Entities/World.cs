// Stands in for Unity (Unity.Entities: World, WorldUnmanaged, TimeData).
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    /// <summary>A world clock reading: seconds since the world started and the length of the current step.</summary>
    public readonly struct TimeData
    {
        public readonly double ElapsedTime;
        public readonly float DeltaTime;

        public TimeData(double elapsedTime, float deltaTime)
        {
            ElapsedTime = elapsedTime;
            DeltaTime = deltaTime;
        }
    }

    /// <summary>A set of entities (its EntityManager) and the systems that update them.</summary>
    public class World : IDisposable
    {
        private static readonly List<World> all = new List<World>();

        private readonly Dictionary<Type, SystemState> systemsByType = new Dictionary<Type, SystemState>();
        private readonly List<SystemState> systems = new List<SystemState>();
        private readonly Stack<TimeData> timeStack = new Stack<TimeData>();
        private TimeData time;

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager(this);
            IsCreated = true;
            all.Add(this);
        }

        /// <summary>Every world not yet disposed, oldest first.</summary>
        public static IReadOnlyList<World> All => all;

        /// <summary>The world that GameObject code and the player loop use.</summary>
        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }
        public EntityManager EntityManager { get; }
        public bool IsCreated { get; private set; }
        /// <summary>The world clock (inside a fixed-step group: the step's clock).</summary>
        public TimeData Time => time;

        /// <summary>Advances the world clock by one frame (the Initialization group calls this).</summary>
        internal void AdvanceTime(float deltaTime)
        {
            time = new TimeData(time.ElapsedTime + deltaTime, deltaTime);
        }

        internal void PushTime(TimeData data)
        {
            timeStack.Push(time);
            time = data;
        }

        internal void PopTime()
        {
            if (timeStack.Count > 0)
            {
                time = timeStack.Pop();
            }
        }

        // ---- systems ------------------------------------------------------------------------------

        internal SystemState FindSystem(Type type) => systemsByType.TryGetValue(type, out SystemState state) ? state : null;

        /// <summary>Constructs a system and registers it, without calling OnCreate.</summary>
        internal SystemState AddSystemInstance(Type type)
        {
            SystemState existing = FindSystem(type);
            if (existing != null)
            {
                return existing;
            }
            var state = new SystemState(this, type);
            if (typeof(ComponentSystemBase).IsAssignableFrom(type))
            {
                var system = (ComponentSystemBase)Activator.CreateInstance(type, true);
                system.state = state;
                state.managed = system;
            }
            else if (typeof(ISystem).IsAssignableFrom(type) && type.IsValueType)
            {
                state.unmanaged = Activator.CreateInstance(type);
            }
            else
            {
                throw new ArgumentException($"{type} is not a system.");
            }
            systemsByType[type] = state;
            systems.Add(state);
            return state;
        }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => FindSystem(typeof(T))?.managed as T;

        // ---- update and dispose -------------------------------------------------------------------

        /// <summary>Updates the root groups: Initialization, Simulation, Presentation.</summary>
        public void Update()
        {
            GetExistingSystemManaged<InitializationSystemGroup>()?.Update();
            GetExistingSystemManaged<SimulationSystemGroup>()?.Update();
            GetExistingSystemManaged<PresentationSystemGroup>()?.Update();
        }

        /// <summary>Destroys every system (last created first) and the world's entities.</summary>
        public void Dispose()
        {
            if (!IsCreated)
            {
                return;
            }
            ScriptBehaviourUpdateOrder.RemoveWorldFromCurrentPlayerLoop(this);
            for (int i = systems.Count - 1; i >= 0; i--)
            {
                systems[i].Destroy();
            }
            systems.Clear();
            systemsByType.Clear();
            IsCreated = false;
            all.Remove(this);
            if (DefaultGameObjectInjectionWorld == this)
            {
                DefaultGameObjectInjectionWorld = null;
            }
        }

        public override string ToString() => Name;
    }

    /// <summary>A value handle to a world, passed to command buffer singletons.</summary>
    public struct WorldUnmanaged
    {
        internal readonly World world;

        internal WorldUnmanaged(World world)
        {
            this.world = world;
        }

        public TimeData Time => world.Time;
    }
}
