using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;
using Unity.Burst;
using Unity.Mathematics;

// Calculates VisibilityMask bits for every unit.

[BurstCompile]
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(CombatSystem))]
[UpdateBefore(typeof(OnDeathSpawnSystem))]
public partial struct DetectionSystem : ISystem
{
    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        var matchQuery = SystemAPI.QueryBuilder().WithAll<MatchState>().WithOptions(EntityQueryOptions.IncludeSystems).Build();
        if (matchQuery.IsEmptyIgnoreFilter) return;
        var matchState = matchQuery.GetSingleton<MatchState>();
        if (matchState.Phase != MatchPhase.Combat) return;

        var detectors = new NativeList<Detector>(128, Allocator.TempJob);

        foreach (var (defense, entity) in SystemAPI.Query<RefRW<UnitDefense>>().WithEntityAccess())
        {
            // Masks are rebuilt from scratch each tick; without this reset, a team would keep
            // seeing a unit after losing sight of it.
            defense.ValueRW.VisibilityMask = 0;
        }

        foreach (var (defense, simPos, team, health, entity) in SystemAPI.Query<RefRO<UnitDefense>, RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>>().WithEntityAccess())
        {
            // Dead units give no sight; the second pass also skips them, so their mask stays zero.
            if (health.ValueRO.CurrentHP <= fp.zero) continue;

            fp baseSight = defense.ValueRO.IsBuilding ? (fp)35 : (fp)22;

            // Height above 10 adds sight and below 10 removes it, e.g. y = 20 gives +3, so a
            // non-building reaches 25.
            fp heightBonus = (simPos.ValueRO.Position.y - (fp)10.0f) * (fp)0.3f;
            fp debuff = (fp)1.0f;

            if (SystemAPI.HasBuffer<ActiveStatusEffect>(entity))
            {
                var buffs = SystemAPI.GetBufferLookup<ActiveStatusEffect>(true)[entity];
                foreach (var b in buffs)
                {
                    // Recon magnitudes add to a multiplier starting at 1, e.g. two effects of 0.5
                    // double the sight.
                    if (b.StatusType == StatusEffectType.Recon) debuff += b.Magnitude;
                }
            }

            fp finalSight = (baseSight + heightBonus) * debuff;
            // Floors sight at 1 so a deep, low unit still has a positive range before squaring.
            if (finalSight < (fp)1.0f) finalSight = (fp)1.0f;

            detectors.Add(new Detector
            {
                Position = simPos.ValueRO.Position.xz,
                SightSq = finalSight * finalSight,
                Team = team.ValueRO.Team
            });
        }

        var unitQuery = SystemAPI.QueryBuilder().WithAll<UnitDefense>().WithAll<SimPosition>().WithAll<UnitTeam>().WithAll<UnitHealth>().Build();
        var units = unitQuery.ToEntityArray(Allocator.Temp);

        for (int i = 0; i < units.Length; i++)
        {
            var entity = units[i];
            var health = SystemAPI.GetComponentRO<UnitHealth>(entity);
            if (health.ValueRO.CurrentHP <= fp.zero) continue;

            var simPos = SystemAPI.GetComponentRO<SimPosition>(entity);
            var team = SystemAPI.GetComponentRO<UnitTeam>(entity);
            var defense = SystemAPI.GetComponentRW<UnitDefense>(entity);

            for (int d = 0; d < detectors.Length; d++)
            {
                var det = detectors[d];

                // Own team units are visible to their own team
                if (det.Team == team.ValueRO.Team)
                {
                    // Team1..Team4 map to bits Team0..Team3; any other team value sets no bit.
                    switch (team.ValueRO.Team)
                    {
                        case TeamID.Team1: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team0; break;
                        case TeamID.Team2: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team1; break;
                        case TeamID.Team3: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team2; break;
                        case TeamID.Team4: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team3; break;
                    }
                    continue;
                }

                // Distance is measured on the ground plane only; height counts only through the
                // sight bonus.
                var dx = det.Position - simPos.ValueRO.Position.xz;
                var distSq = math.dot(dx, dx);

                if (distSq <= det.SightSq)
                {
                    switch (det.Team)
                    {
                        case TeamID.Team1: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team0; break;
                        case TeamID.Team2: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team1; break;
                        case TeamID.Team3: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team2; break;
                        case TeamID.Team4: defense.ValueRW.VisibilityMask |= VisibilityMaskBits.Team3; break;
                    }
                }
            }
        }

        detectors.Dispose();
    }

    /// <summary>
    /// Snapshot of one living unit's sight, built once per tick so the visibility pass doesn't
    /// re-read buffers per pair.
    /// </summary>
    private struct Detector
    {
        public fp2 Position;
        public fp SightSq;
        public TeamID Team;
    }
}
