using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

// Match stats aggregator (analytics, display only).
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(DeathSystem))]
[BurstCompile]
public struct MatchStatsSystem : ISystem
{
    // One army/bank sample every ~10 s of sim time (fixed 60 Hz).
    public const int TicksPerSample = 600;
    private const int TicksPerCheck = 60;

    /// <summary>
    /// Creates the single stats entity with every buffer sized up front, so later systems can index
    /// slots directly instead of growing buffers mid-match.
    /// </summary>
    public void OnCreate(ref SystemState state)
    {
        var em = state.EntityManager;
        var statsEntity = em.CreateEntity();

        em.AddComponentData(statsEntity, new MatchStatsData
        {
            LastCountedSequence = -1
        });

        var perPlayer = em.AddBuffer<PlayerMatchStat>(statsEntity);
        // Six fixed slots, one per player, all starting at zero.
        for (var i = 0; i < 6; i++)
        {
            perPlayer.Add(default);
        }

        em.AddBuffer<FieldedByType>(statsEntity);

        var damage = em.AddBuffer<DamageStatCell>(statsEntity);
        // Sixty zeroed damage cells, allocated once.
        for (var i = 0; i < 60; i++)
        {
            damage.Add(default);
        }

        em.AddBuffer<BankSample>(statsEntity);

        var units = em.AddBuffer<UnitStatCell>(statsEntity);
        // 8 * 64 = 512 zeroed unit cells.
        for (var i = 0; i < 8 * 64; i++)
        {
            units.Add(default);
        }

        // Sample and event logs start empty and grow as the match runs.
        em.AddBuffer<ArmySample>(statsEntity);
        em.AddBuffer<IncomeSample>(statsEntity);

        em.AddBuffer<IncomeEvent>(statsEntity);
        em.AddBuffer<TelemetryEvent>(statsEntity);
    }
}
