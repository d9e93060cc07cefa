using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;
using Unity.Burst;
using Unity.Mathematics;

// Calculates DetectedByMask bits for every cloaked unit: bit 0 when a living detector of team A
// sees it, bit 1 for team B.

[BurstCompile]
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(CombatSystem))]
[UpdateBefore(typeof(OnDeathSpawnSystem))]
public partial struct DetectionSystem : ISystem
{
    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        if (!SystemAPI.TryGetSingleton<MatchPhase>(out var phase) || !phase.Running) return;

        var detectors = new NativeList<Detector>(128, Allocator.TempJob);

        foreach (var (defense, entity) in SystemAPI.Query<RefRW<UnitDefense>>().WithEntityAccess())
        {
            // Masks are rebuilt from scratch each tick; without this reset, a team would keep
            // seeing a unit after losing sight of it.
            defense.ValueRW.DetectedByMask = 0;
        }

        foreach (var (defense, simPos, team, health, entity) in SystemAPI.Query<RefRO<UnitDefense>, RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>>().WithEntityAccess())
        {
            // Dead units give no sight; the second pass also skips them, so their mask stays zero.
            if (health.ValueRO.IsDead) continue;

            // A detector is a unit that detects by itself or under a Detection effect (an aura).
            bool detects = defense.ValueRO.CanDetect;
            if (!detects && SystemAPI.HasBuffer<ActiveStatusEffect>(entity))
            {
                var buffs = SystemAPI.GetBuffer<ActiveStatusEffect>(entity);
                foreach (var b in buffs)
                {
                    if (b.Type == StatusEffectType.Detection) detects = true;
                }
            }
            if (!detects) continue;

            fp finalSight = defense.ValueRO.SightRange;
            // Floors sight at 1 so a detector with no sight range set still sees what touches it.
            if (finalSight < fp.FromFloat(1.0f)) finalSight = fp.FromFloat(1.0f);

            detectors.Add(new Detector
            {
                Position = simPos.ValueRO.Value,
                SightSq = finalSight * finalSight,
                Team = team.ValueRO.Id
            });
        }

        var unitQuery = SystemAPI.QueryBuilder().WithAll<UnitDefense>().WithAll<SimPosition>().WithAll<UnitTeam>().WithAll<UnitHealth>().Build();
        var units = unitQuery.ToEntityArray(Allocator.Temp);

        for (int i = 0; i < units.Length; i++)
        {
            var entity = units[i];
            var health = SystemAPI.GetComponentRO<UnitHealth>(entity);
            if (health.ValueRO.IsDead) continue;

            var simPos = SystemAPI.GetComponentRO<SimPosition>(entity);
            var team = SystemAPI.GetComponentRO<UnitTeam>(entity);
            var defense = SystemAPI.GetComponentRW<UnitDefense>(entity);
            if (!defense.ValueRO.IsCloaked) continue;

            for (int d = 0; d < detectors.Length; d++)
            {
                var det = detectors[d];

                // A team always knows where its own cloaked units are; only enemies detect.
                if (det.Team == team.ValueRO.Id) continue;

                if (fp2.DistanceSq(det.Position, simPos.ValueRO.Value) <= det.SightSq)
                {
                    defense.ValueRW.DetectedByMask |= (byte)(1 << (int)det.Team);
                }
            }
        }

        detectors.Dispose();
    }

    /// <summary>
    /// Snapshot of one living detector's sight, built once per tick so the visibility pass doesn't
    /// re-read buffers per pair.
    /// </summary>
    private struct Detector
    {
        public fp2 Position;
        public fp SightSq;
        public TeamID Team;
    }
}
