using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Simple deterministic unit-unit separation.
/// Pairwise circle overlap resolve on SimPosition, mirrored to
/// LocalTransform.Position.xz for each resolved pair. No spatial grid; the
/// 2v2's unit counts keep N² tractable.
///
/// Determinism: pairs are processed in ascending SpawnSequence order
/// (matches the rest of the sim). Sort cost is O(n log n); push-out
/// cost is O(n²) per tick — fine for 2v2.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(FlowFieldMovementSystem))]
[BurstCompile]
public partial struct UnitCollisionSystem : ISystem
{
    /// <summary>
    /// Circles may overlap by up to 15% of their combined radii before being pushed apart.
    /// </summary>
    private const float OverlapFactor = 0.85f;

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // Without a MatchState singleton, the system still runs.
        if (SystemAPI.TryGetSingleton<MatchState>(out var match) && match.MatchOver) return;

        var simPosLookup    = SystemAPI.GetComponentLookup<SimPosition>();
        var transformLookup = SystemAPI.GetComponentLookup<Unity.Transforms.LocalTransform>();
        var colliderLookup  = SystemAPI.GetComponentLookup<UnitCollider>(isReadOnly: true);
        var healthLookup    = SystemAPI.GetComponentLookup<UnitHealth>(isReadOnly: true);
        var flightLookup    = SystemAPI.GetComponentLookup<UnitFlight>(isReadOnly: true);
        var combatLookup    = SystemAPI.GetComponentLookup<CombatState>(isReadOnly: true);

        // Build deterministically-ordered list of ground units. Airborne units
        // are skipped — an in-flight unit shouldn't shove infantry around.
        var keys = new NativeList<SimOrderKey>(Allocator.Temp);
        foreach (var (seq, pos, entity) in
            SystemAPI.Query<RefRO<SpawnSequence>, RefRO<SimPosition>>()
                .WithAll<UnitCollider, UnitHealth, UnitFlight, CombatState>()
                .WithNone<Airborne>().WithEntityAccess())
        {
            keys.Add(SimOrderKey.Make(seq.ValueRO.Value, pos.ValueRO.Value, entity));
        }
        keys.Sort();

        for (int i = 0; i < keys.Length; i++)
        {
            var e = keys[i].Entity;
            // Dead units can keep a stale collider briefly before the entity
            // is destroyed — pushing live units away from them is incorrect.
            if (healthLookup[e].IsDead) continue;
            bool eFlying = flightLookup[e].IsFlying;

            for (int j = i + 1; j < keys.Length; j++)
            {
                // Pairs whose later key has a lower sequence are skipped; units sharing a
                // SpawnSequence are still separated from each other.
                if (keys[j].Seq < keys[i].Seq) continue;
                var other = keys[j].Entity;

                if (healthLookup[other].IsDead) continue;

                // Cross-altitude pairs never collide. Same-altitude flying
                // pairs may collide, but only when both are in an active
                // dogfight — not while transiting.
                bool otherFlying = flightLookup[other].IsFlying;
                if (eFlying || otherFlying)
                {
                    if (!eFlying || !otherFlying) continue;
                    // Both flyers must be in attack range, or the pair is skipped.
                    if (!combatLookup[e].InAttackRange || !combatLookup[other].InAttackRange) continue;
                }

                var p1 = simPosLookup[e].Value;
                var p2 = simPosLookup[other].Value;
                var minDist = fp.FromFloat((colliderLookup[e].Radius + colliderLookup[other].Radius) * OverlapFactor);
                var dSq = fp2.DistanceSq(p1, p2);
                // Comparing squared raw values skips the square root for pairs that don't overlap.
                // Units exactly at minDist are left alone.
                if (dSq.Raw >= (minDist * minDist).Raw) continue;

                var d = fp.Sqrt(dSq);
                var diff = p1 - p2;
                // Units at exactly the same point get a fixed +x direction, which avoids dividing
                // by zero and gives the same result on every machine.
                var dir = d.Raw > 0 ? new fp2(diff.x / d, diff.y / d) : new fp2(fp.FromFloat(1f), fp.zero);
                // Each unit moves half the overlap. For example, radii 0.5 and 0.5 give minDist
                // 0.85. At d 0.45 each unit moves 0.2, leaving them 0.85 apart.
                var push = (minDist - d) * fp.FromFloat(0.5f);

                p1 += dir * push;
                p2 -= dir * push;

                // Positions are written back at once, so later pairs in this tick see
                // already-moved units. The result therefore depends on the sorted order.
                simPosLookup[e] = new SimPosition { Value = p1 };
                simPosLookup[other] = new SimPosition { Value = p2 };

                MirrorToTransform(ref transformLookup, e, p1);
                MirrorToTransform(ref transformLookup, other, p2);
            }
        }
    }

    private void MirrorToTransform(ref ComponentLookup<Unity.Transforms.LocalTransform> transforms, Entity entity, fp2 simPos)
    {
        // Units without a LocalTransform are moved only in the sim.
        if (!transforms.HasComponent(entity)) return;
        var transform = transforms[entity];
        float2 pos = simPos.ToFloat2();
        // Only x and z are replaced, and the height is kept.
        transform.Position = new float3(pos.x, transform.Position.y, pos.y);
        transforms[entity] = transform;
    }
}
