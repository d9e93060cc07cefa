using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// seeded: when a unit dies with an active Seeded effect, spawns floor(magnitude) copies (at least one, at most one per
/// spawn direction) of the effect's payload catalog unit around the body, on the other team.
/// </summary>
// Must run before DeathSystem, while the dying entity and its position are still available.
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup)), UpdateBefore(typeof(DeathSystem)), UpdateAfter(typeof(OnDeathSpawnSystem))]
public partial struct SeedSpawnSystem : ISystem
{
    // Spawn offsets around the body: the four straight directions first, then the four diagonals, scaled by Spread.
    const float Spread = 0.6f;
    static readonly float[] DirX = { 1f, -1f, 0f, 0f, 0.7071f, -0.7071f, 0.7071f, -0.7071f };
    static readonly float[] DirY = { 0f, 0f, 1f, -1f, 0.7071f, -0.7071f, -0.7071f, 0.7071f };

    public void OnUpdate(ref SystemState state)
    {
        // Nothing spawns once the match is decided. Also wait for unit stats before resolving catalog payloads.
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver) return;
        if (!SystemAPI.HasSingleton<UnitStatOverride>()) return;

        // collect the sim-ordered keys of units that just died with an active Seeded effect, then sort so spawn order is
        // a function of sim data only -- never the raw chunk/entity iteration order.
        var dying = new NativeList<SimOrderKey>(Allocator.Temp);
        foreach (var (health, seq, simPos, buf, entity) in
            SystemAPI.Query<RefRO<UnitHealth>, RefRO<SpawnSequence>, RefRO<SimPosition>, DynamicBuffer<ActiveStatusEffect>>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead)
            {
                bool hasSeed = false;
                for (int i = 0; i < buf.Length; i++)
                    if (buf[i].Type == StatusEffectType.Seeded && buf[i].TimeRemaining.Raw > 0) { hasSeed = true; break; }
                if (hasSeed) dying.Add(SimOrderKey.Make(seq.ValueRO.Value, simPos.ValueRO.Value, entity));
            }
        }
        // Early exit must still dispose the temp list; the catalog and counter singletons are
        // never touched on frames with no seeded deaths.
        if (dying.Length == 0) { dying.Dispose(); return; }
        dying.Sort();

        var catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();
        var catStats = SystemAPI.GetSingletonBuffer<UnitStatOverride>();
        var counterEntity = SystemAPI.GetSingletonEntity<SpawnCounter>();
        var counter = SystemAPI.GetComponent<SpawnCounter>(counterEntity);
        var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);

        // Every seeded death this step and every payload copy draws from one SpawnCounter copy in
        // sorted order, so the ids it hands out depend only on sim order.
        for (int k = 0; k < dying.Length; k++)
        {
            var dyingEntity = dying[k].Entity;
            // Payload always joins the other side: a team 0 body spawns team B, any other id
            // spawns team A.
            TeamID team = SystemAPI.GetComponent<UnitTeam>(dyingEntity).Id == 0 ? TeamID.B : TeamID.A;
            fp2 pos = SystemAPI.GetComponent<SimPosition>(dyingEntity).Value;

            var buf = SystemAPI.GetBuffer<ActiveStatusEffect>(dyingEntity);
            for (int i = 0; i < buf.Length; i++)
            {
                var e = buf[i];
                if (e.Type != StatusEffectType.Seeded || e.TimeRemaining.Raw <= 0) continue;
                // An out-of-range payload index or an entry without an override is skipped rather
                // than spawned, and the effect's remaining entries are still processed.
                if (e.PayloadUnit >= catStats.Length || !catStats[e.PayloadUnit].HasOverride)
                {
                    Debug.LogWarning($"[Seed] skipped -- unit type {e.PayloadUnit} isn't a spawnable catalog unit");
                    continue;
                }
                UnitStatOverride stats = UnitSpawnUtil.WithHealthMult(catStats[e.PayloadUnit], e.PayloadHealthMult);
                // Flying payloads spawn at flight height; ground payloads on the ground.
                float spawnHeight = stats.Flight.IsFlying ? SimulationConstants.FlyingHeight : 0f;
                // Magnitude is floored, so 2.9 yields two copies, and anything below 1 (including
                // zero or negative) still yields one.
                int count = math.max(1, fp.FloorToInt(e.Magnitude));
                // The direction tables cap the copies at eight; a magnitude of 12 spawns only
                // eight, one per offset, in table order.
                for (int z = 0; z < count && z < DirX.Length; z++)
                {
                    fp2 position = pos + new fp2(fp.FromFloat(DirX[z]), fp.FromFloat(DirY[z])) * fp.FromFloat(Spread);
                    UnitSpawnUtil.SpawnUnit(ref ecb, catalog[e.PayloadUnit].Prefab, e.PayloadUnit, true, stats, spawnHeight, team, position, ref counter, stats.Attack, stats.InnateAbility, stats.InnateOnHit);
                }
            }
        }
        // Written back once after all spawns; skipping this would reuse the same counter values on
        // the next step.
        SystemAPI.SetComponent(counterEntity, counter);
        dying.Dispose();
    }
}
