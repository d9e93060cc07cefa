// Stands in for Unity (Unity.Entities: DefaultWorldInitialization, ScriptBehaviourUpdateOrder).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>Builds the default world: every system of the loaded assemblies, in its group, in the player loop.</summary>
    public static class DefaultWorldInitialization
    {
        /// <summary>
        /// Creates a world with every non-abstract ISystem/SystemBase of the stand-in and of the assemblies
        /// that reference it (skipping [DisableAutoCreation]), puts each in its [UpdateInGroup] group
        /// (default SimulationSystemGroup), sorts the groups, makes it the default world and appends it
        /// to the player loop.
        /// </summary>
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            var world = new World(defaultWorldName);
            World.DefaultGameObjectInjectionWorld = world;

            List<Type> types = FindSystemTypes();
            var roots = new[] { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };
            var states = new List<SystemState>();
            foreach (Type type in roots.Concat(types.Where(t => !roots.Contains(t))))
            {
                states.Add(world.AddSystemInstance(type));
            }
            foreach (SystemState state in states)
            {
                if (roots.Contains(state.systemType))
                {
                    continue;
                }
                UpdateInGroupAttribute placement = state.systemType.GetCustomAttributes<UpdateInGroupAttribute>(true).FirstOrDefault();
                Type groupType = placement?.GroupType ?? typeof(SimulationSystemGroup);
                SystemState group = world.FindSystem(groupType);
                if (group == null && typeof(ComponentSystemGroup).IsAssignableFrom(groupType) && !groupType.IsAbstract)
                {
                    group = world.AddSystemInstance(groupType);
                    group.Create();
                }
                if (group?.managed is ComponentSystemGroup g)
                {
                    g.AddChild(state);
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[DefaultWorldInitialization] {state.systemType.Name}: group {groupType.Name} not found; put in SimulationSystemGroup.");
                    world.GetExistingSystemManaged<SimulationSystemGroup>().AddChild(state);
                }
            }
            foreach (SystemState state in states)
            {
                state.Create();
            }
            foreach (SystemState state in states)
            {
                (state.managed as ComponentSystemGroup)?.SortSystems();
            }
            ScriptBehaviourUpdateOrder.AppendWorldToCurrentPlayerLoop(world);
            return world;
        }

        /// <summary>System types of the stand-in first, then of the other assemblies in name order; each by full name.</summary>
        private static List<Type> FindSystemTypes()
        {
            var result = new List<Type>();
            foreach (Type[] types in TypesByAssembly())
            {
                result.AddRange(types.Where(IsAutoCreated).OrderBy(t => t.FullName, StringComparer.Ordinal));
            }
            return result;
        }

        /// <summary>
        /// The loadable types of the stand-in first, then of each assembly that references it in name order
        /// (one array per assembly).
        /// </summary>
        internal static IEnumerable<Type[]> TypesByAssembly()
        {
            Assembly self = typeof(World).Assembly;
            string selfName = self.GetName().Name;
            var assemblies = new List<Assembly> { self };
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != self && !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == selfName))
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal));
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                yield return types;
            }
        }

        private static bool IsAutoCreated(Type type)
        {
            if (type.IsAbstract || type.ContainsGenericParameters || type.IsDefined(typeof(DisableAutoCreationAttribute), false))
            {
                return false;
            }
            if (type.IsValueType)
            {
                return typeof(ISystem).IsAssignableFrom(type);
            }
            return type.IsClass && typeof(ComponentSystemBase).IsAssignableFrom(type);
        }

        /// <summary>Creates the first default world at boot, before the first scene loads (as Unity does).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void CreateDefaultWorldAtBoot()
        {
            Initialize("Default World");
            EngineHost.AddShutdownCallback(() =>
            {
                foreach (World world in World.All.ToArray())
                {
                    world.Dispose();
                }
            });
        }
    }

    /// <summary>Hooks a world's root groups into the stand-in's player loop (EngineHost phases).</summary>
    public static class ScriptBehaviourUpdateOrder
    {
        private static readonly Dictionary<World, List<KeyValuePair<EngineHost.Phase, Action>>> hooks =
            new Dictionary<World, List<KeyValuePair<EngineHost.Phase, Action>>>();

        /// <summary>Initialization group in the Initialization phase, Simulation in Update, Presentation in PreLateUpdate.</summary>
        public static void AppendWorldToCurrentPlayerLoop(World world)
        {
            RemoveWorldFromCurrentPlayerLoop(world);
            var list = new List<KeyValuePair<EngineHost.Phase, Action>>();
            void Hook<TGroup>(EngineHost.Phase phase) where TGroup : ComponentSystemGroup
            {
                TGroup group = world.GetExistingSystemManaged<TGroup>();
                if (group == null)
                {
                    return;
                }
                Action callback = () =>
                {
                    if (world.IsCreated)
                    {
                        group.Update();
                    }
                };
                EngineHost.AddPhaseCallback(phase, callback);
                list.Add(new KeyValuePair<EngineHost.Phase, Action>(phase, callback));
            }
            Hook<InitializationSystemGroup>(EngineHost.Phase.Initialization);
            Hook<SimulationSystemGroup>(EngineHost.Phase.Update);
            Hook<PresentationSystemGroup>(EngineHost.Phase.PreLateUpdate);
            hooks[world] = list;
        }

        public static void RemoveWorldFromCurrentPlayerLoop(World world)
        {
            if (world == null || !hooks.TryGetValue(world, out List<KeyValuePair<EngineHost.Phase, Action>> list))
            {
                return;
            }
            foreach (KeyValuePair<EngineHost.Phase, Action> hook in list)
            {
                EngineHost.RemovePhaseCallback(hook.Key, hook.Value);
            }
            hooks.Remove(world);
        }
    }
}
