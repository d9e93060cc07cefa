/*
 * Counts down each living unit's Lifetime by the fixed simulation step and kills the unit when the
 * timer reaches zero, running after StatusEffectSystem in the fixed-step group.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(StatusEffectSystem))]
[BurstCompile]
public partial struct LifetimeSystem : ISystem
{
    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // All timers freeze once the match is over.
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver)
            return;

        fp dt = SimulationConstants.FixedDeltaTime;

        foreach (var (lifetime, health) in SystemAPI
                     .Query<RefRW<Lifetime>, RefRW<UnitHealth>>())
        {
            // Dead units are skipped, so their timers stop and they are never killed twice.
            if (health.ValueRO.IsDead)
                continue;

            lifetime.ValueRW.Remaining -= dt;
            if (lifetime.ValueRO.Remaining <= fp.zero)
            {
                health.ValueRW.Current = fp.zero;
                health.ValueRW.IsDead = true;
            }
        }
    }
}
