// Stands in for Unity (Unity.Entities: ComponentSystemGroup, the default groups and rate managers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Entities
{
    /// <summary>Decides how many times a group updates per call (once per true answer).</summary>
    public interface IRateManager
    {
        bool ShouldGroupUpdate(ComponentSystemGroup group);
        float Timestep { get; set; }
    }

    /// <summary>Ready-made rate managers.</summary>
    public static class RateUtils
    {
        /// <summary>
        /// Steps a group at a fixed rate: each update of the group runs as many fixed steps as the world
        /// clock has advanced (at most Time.maximumDeltaTime worth), with the world time set to the step's.
        /// </summary>
        public sealed class FixedRateCatchUpManager : IRateManager
        {
            private float timestep;
            private double fixedElapsed;
            private bool pushed;

            public FixedRateCatchUpManager(float timestep)
            {
                Timestep = timestep;
            }

            public float Timestep
            {
                get => timestep;
                set => timestep = Math.Max(value, 0.0001f);
            }

            public bool ShouldGroupUpdate(ComponentSystemGroup group)
            {
                World world = group.World;
                if (pushed)
                {
                    world.PopTime();
                    pushed = false;
                }
                double now = world.Time.ElapsedTime;
                double maxCatchUp = Math.Max(UnityEngine.Time.maximumDeltaTime, timestep);
                if (now - fixedElapsed > maxCatchUp)
                {
                    fixedElapsed = now - maxCatchUp;
                }
                // A small tolerance keeps float rounding (1/60f is not exact) from dropping a step.
                if (fixedElapsed + timestep > now + timestep * 1e-3)
                {
                    return false;
                }
                fixedElapsed += timestep;
                world.PushTime(new TimeData(fixedElapsed, timestep));
                pushed = true;
                return true;
            }
        }
    }

    /// <summary>A system that updates a sorted list of child systems.</summary>
    public abstract class ComponentSystemGroup : SystemBase
    {
        internal readonly List<SystemState> children = new List<SystemState>();
        private bool sortNeeded;

        /// <summary>When set, the group updates as many times per call as the manager says; null: once.</summary>
        public IRateManager RateManager { get; set; }

        internal void AddChild(SystemState child)
        {
            if (child != null && !children.Contains(child))
            {
                children.Add(child);
                sortNeeded = true;
            }
        }

        /// <summary>Takes the system out of this group's update (it can still be updated by hand).</summary>
        public void RemoveSystemFromUpdateList(ComponentSystemBase system) => children.Remove(system.state);

        /// <summary>
        /// Orders the children: OrderFirst ones, then the rest, then OrderLast ones; inside each part
        /// UpdateBefore/UpdateAfter between siblings are honoured and ties go by type full name.
        /// </summary>
        internal void SortSystems()
        {
            sortNeeded = false;
            var first = new List<SystemState>();
            var middle = new List<SystemState>();
            var last = new List<SystemState>();
            foreach (SystemState child in children)
            {
                UpdateInGroupAttribute placement = child.systemType.GetCustomAttributes<UpdateInGroupAttribute>(true)
                    .FirstOrDefault(a => a.GroupType != null && a.GroupType.IsAssignableFrom(GetType()));
                if (placement != null && placement.OrderFirst)
                {
                    first.Add(child);
                }
                else if (placement != null && placement.OrderLast)
                {
                    last.Add(child);
                }
                else
                {
                    middle.Add(child);
                }
            }
            children.Clear();
            children.AddRange(SortPart(first));
            children.AddRange(SortPart(middle));
            children.AddRange(SortPart(last));
        }

        /// <summary>Topological order of one part; among ready systems the smallest full name goes first.</summary>
        private List<SystemState> SortPart(List<SystemState> part)
        {
            part.Sort((a, b) => string.CompareOrdinal(a.systemType.FullName, b.systemType.FullName));
            var after = new Dictionary<SystemState, HashSet<SystemState>>();
            foreach (SystemState s in part)
            {
                after[s] = new HashSet<SystemState>();
            }
            SystemState Find(Type type) => part.FirstOrDefault(s => s.systemType == type);
            foreach (SystemState s in part)
            {
                foreach (UpdateBeforeAttribute before in s.systemType.GetCustomAttributes<UpdateBeforeAttribute>(true))
                {
                    SystemState other = Find(before.SystemType);
                    if (other != null && other != s)
                    {
                        after[other].Add(s);
                    }
                }
                foreach (UpdateAfterAttribute a in s.systemType.GetCustomAttributes<UpdateAfterAttribute>(true))
                {
                    SystemState other = Find(a.SystemType);
                    if (other != null && other != s)
                    {
                        after[s].Add(other);
                    }
                }
            }
            var result = new List<SystemState>();
            var remaining = new List<SystemState>(part);
            while (remaining.Count > 0)
            {
                SystemState next = remaining.FirstOrDefault(s => after[s].All(result.Contains));
                if (next == null)
                {
                    UnityEngine.Debug.LogWarning($"[{GetType().Name}] UpdateBefore/UpdateAfter form a cycle among: " +
                        string.Join(", ", remaining.Select(s => s.systemType.Name)) + "; they keep name order.");
                    result.AddRange(remaining);
                    break;
                }
                result.Add(next);
                remaining.Remove(next);
            }
            return result;
        }

        protected override void OnUpdate()
        {
            if (RateManager == null)
            {
                UpdateOnce();
                return;
            }
            while (RateManager.ShouldGroupUpdate(this))
            {
                UpdateOnce();
            }
        }

        /// <summary>Updates every child once, in order.</summary>
        internal void UpdateOnce()
        {
            if (sortNeeded)
            {
                SortSystems();
            }
            foreach (SystemState child in children.ToArray())
            {
                if (children.Contains(child))
                {
                    child.Update();
                }
            }
        }
    }

    /// <summary>Root group run at the start of the frame; advances the world clock from UnityEngine.Time.</summary>
    public class InitializationSystemGroup : ComponentSystemGroup
    {
        protected override void OnUpdate()
        {
            World.AdvanceTime(UnityEngine.Time.deltaTime);
            base.OnUpdate();
        }
    }

    /// <summary>Root group of the game simulation, run in the Update phase.</summary>
    public class SimulationSystemGroup : ComponentSystemGroup { }

    /// <summary>Root group run after the simulation (PreLateUpdate).</summary>
    public class PresentationSystemGroup : ComponentSystemGroup { }

    /// <summary>
    /// Runs its systems at a fixed rate (Timestep, default 1/60 s) inside the simulation group. With
    /// RateManager set to null it updates exactly once per Update() call, with the world time advanced
    /// by one Timestep.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class FixedStepSimulationSystemGroup : ComponentSystemGroup
    {
        /// <summary>Length of one step in seconds.</summary>
        private const float Timestep = 1f / 60f;

        private double manualElapsed;

        public FixedStepSimulationSystemGroup()
        {
            RateManager = new RateUtils.FixedRateCatchUpManager(Timestep);
        }

        protected override void OnUpdate()
        {
            if (RateManager != null)
            {
                base.OnUpdate();
                return;
            }
            manualElapsed += Timestep;
            World.PushTime(new TimeData(manualElapsed, Timestep));
            try
            {
                UpdateOnce();
            }
            finally
            {
                World.PopTime();
            }
        }
    }
}
