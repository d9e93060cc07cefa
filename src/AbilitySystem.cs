using System;
using Unity.Burst;
using Unity.Entities;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(CombatSystem))]
[UpdateBefore(typeof(FlowFieldMovementSystem))]
[BurstCompile]
public partial struct AbilitySystem : ISystem
{
    int lockTick;

    const float MetastasisBehindDistance = 1.2f;

    public void OnCreate(ref SystemState state)
    {
        // Creates a standalone entity whose only content is a WindGustEvent buffer, giving gust
        // requests one shared store to append to; without it there is no buffer to write into.
        var gusts = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<WindGustEvent>(gusts);
    }

    /// <summary>
    /// Sorted by CasterSeq so spawns resolve in the same order on every machine, whatever order
    /// they were queued in.
    /// </summary>
    struct SpawnRequest : IComparable<SpawnRequest>
    {
        public int CasterSeq;
        public fp2 Position;
        public TeamID Team;
        public byte Unit;

        public int CompareTo(SpawnRequest other) =>
            CasterSeq.CompareTo(other.CasterSeq);
    }

    struct LockIntent : IComparable<LockIntent>
    {
        public int CasterSeq;
        public Entity Caster;
        public fp2 Position;
        public TeamID Team;
        public fp Radius;
        public byte Kind;
        public Entity Preferred;
        public StatusEffectApplication Effect;
        public fp StopGap;
        public fp Magnitude;
        public fp ForceSpeed;

        public int CompareTo(LockIntent other) =>
            CasterSeq.CompareTo(other.CasterSeq);
    }

    struct DisplaceRequest : IComparable<DisplaceRequest>
    {
        public int CasterSeq, VictimSeq;
        public Entity Victim;
        public fp2 Direction;
        public fp Distance, Speed;
        public Entity Source;
        public byte Kind;

        /// <summary>
        /// Orders by caster first, then by victim, so one caster's knockbacks on several victims
        /// also resolve in a fixed order.
        /// </summary>
        public int CompareTo(DisplaceRequest other) =>
            CasterSeq != other.CasterSeq
                ? CasterSeq.CompareTo(other.CasterSeq)
                : VictimSeq.CompareTo(other.VictimSeq);
    }

    /// <summary>
    /// Unlike the request types above, this has no sort key.
    /// </summary>
    struct BlinkRequest
    {
        public Entity Caster, Target;
        public fp Fraction, StopGap;
        public bool Back, Behind;
        public fp Distance;
    }

    struct LockCandidate
    {
        public Entity Entity;
        public fp2 Position;
        public TeamID Team;
        public bool Flying;
        public int Seq;
    }

    struct LockClaim
    {
        public Entity Entity;
        public int DebuffId;
    }

    struct SelfCostRequest
    {
        public Entity Caster;
        public fp Cost;
    }
}
