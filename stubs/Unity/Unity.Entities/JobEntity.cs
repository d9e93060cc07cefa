// Stands in for Unity (Unity.Entities: IJobEntity and the scheduling its source generator adds).
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Jobs;

namespace Unity.Entities
{
    /// <summary>A job whose Execute(...) runs once per entity that has the components its parameters name.</summary>
    public interface IJobEntity { }

    /// <summary>Scheduling of IJobEntity structs: runs Execute at once over the matching entities, in the fixed order.</summary>
    public static class JobEntityExtensions
    {
        /// <summary>How one Execute parameter is filled.</summary>
        private enum ParamKind { Entity, Index, Component, Item }

        private sealed class Plan
        {
            public MethodInfo Execute;
            public ParamKind[] Kinds;
            public Type[] Types;
            public bool[] ByRef;
            public MethodInfo[] Getters;
            public QueryDesc Desc;
        }

        private static readonly Dictionary<Type, Plan> plans = new Dictionary<Type, Plan>();
        private static readonly MethodInfo getItem = typeof(QueryItems).GetMethod(nameof(QueryItems.Get));

        private static Plan PlanFor(Type jobType)
        {
            lock (plans)
            {
                if (plans.TryGetValue(jobType, out Plan plan))
                {
                    return plan;
                }
                MethodInfo execute = jobType.GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException($"{jobType.Name} has no Execute method.");
                ParameterInfo[] parameters = execute.GetParameters();
                plan = new Plan
                {
                    Execute = execute,
                    Kinds = new ParamKind[parameters.Length],
                    Types = new Type[parameters.Length],
                    ByRef = new bool[parameters.Length],
                    Getters = new MethodInfo[parameters.Length],
                    Desc = new QueryDesc()
                };
                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterInfo p = parameters[i];
                    Type type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                    plan.Types[i] = type;
                    plan.ByRef[i] = p.ParameterType.IsByRef && !p.IsIn;
                    if (type == typeof(Entity))
                    {
                        plan.Kinds[i] = ParamKind.Entity;
                    }
                    else if (p.IsDefined(typeof(ChunkIndexInQueryAttribute)) || p.IsDefined(typeof(EntityIndexInQueryAttribute)))
                    {
                        plan.Kinds[i] = ParamKind.Index;
                    }
                    else
                    {
                        Type component = QueryItems.ComponentOf(type);
                        plan.Kinds[i] = component == type ? ParamKind.Component : ParamKind.Item;
                        // Only parameter types become required components; the [WithAll],
                        // [WithNone] and [WithAny] attributes that Unity reads from the job struct
                        // are not read here.
                        plan.Desc.AddUnique(plan.Desc.All, component);
                        plan.Getters[i] = getItem.MakeGenericMethod(type);
                    }
                }
                plans[jobType] = plan;
                return plan;
            }
        }

        /// <summary>Runs the job now over the updating system's matching entities; returns a completed handle.</summary>
        public static JobHandle ScheduleParallel<T>(this T job, JobHandle dependsOn) where T : struct, IJobEntity
        {
            // Runs the job over every matching entity on the calling thread before returning,
            // ignores dependsOn and returns a default handle; Unity queues the job on worker
            // threads after dependsOn and returns a handle that tracks it.
            RunNow(job);
            return default;
        }

        private static void RunNow<T>(T job) where T : struct, IJobEntity
        {
            SystemState state = SystemState.Current
                ?? throw new InvalidOperationException("An IJobEntity can only be scheduled while a system is updating.");
            Plan plan = PlanFor(typeof(T));
            EntityManager em = state.EntityManager;
            object boxed = job;
            var args = new object[plan.Kinds.Length];
            int position = 0;
            foreach (Entity entity in state.Register(plan.Desc).Snapshot())
            {
                if (!em.Exists(entity) || !plan.Desc.Matches(em, entity.Index))
                {
                    continue;
                }
                for (int i = 0; i < args.Length; i++)
                {
                    switch (plan.Kinds[i])
                    {
                        case ParamKind.Entity:
                            args[i] = entity;
                            break;
                        case ParamKind.Index:
                            // Both index attributes get this running count of entities run so far,
                            // whereas in Unity ChunkIndexInQuery gives the index of the chunk,
                            // which differs from this count once a chunk holds more than one
                            // entity.
                            args[i] = position;
                            break;
                        default:
                            args[i] = plan.Getters[i].Invoke(null, new object[] { em, entity });
                            break;
                    }
                }
                plan.Execute.Invoke(boxed, args);
                for (int i = 0; i < args.Length; i++)
                {
                    if (plan.ByRef[i] && plan.Kinds[i] == ParamKind.Component && em.Exists(entity))
                    {
                        ComponentStore store = em.GetStore(plan.Types[i]);
                        if (store.Has(entity.Index))
                        {
                            store.SetBoxed(entity.Index, args[i]);
                        }
                    }
                }
                position++;
            }
        }
    }
}
