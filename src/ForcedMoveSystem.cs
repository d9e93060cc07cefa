/*
 * Slides units that have forced-move distance left each fixed step, after abilities run and before
 * flow-field movement. OnUpdate limits each step to the remaining distance and to a battlefield
 * rectangle taken from the flow field. It writes both the fixed-point SimPosition and the drawn
 * LocalTransform, and it records pounces that finish this tick. Once every unit has moved, the
 * landing blasts are sorted and applied to nearby enemies, and then the surviving pouncers get
 * their impact charges refreshed.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// Forced moves: knockbacks, pulls and pounces slide their unit while FlowFieldMovementSystem
/// leaves it alone.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(AbilitySystem))]
[UpdateBefore(typeof(FlowFieldMovementSystem))]
public partial struct ForcedMoveSystem : ISystem
{
    /// <summary>
    /// World units trimmed off each edge of the flow-field grid, so forced moves stop short of the
    /// border.
    /// </summary>
    private const float EdgeMargin = 0.5f;
    /// <summary>
    /// Extra drawn height at the middle of a pounce, where the arc peaks.
    /// </summary>
    private const float PounceHeight = 1.4f;

    private struct Blast : System.IComparable<Blast>
    {
        /// <summary>
        /// Units without a SpawnSequence get 0 here, so their blasts tie with each other in the
        /// sort.
        /// </summary>
        public int Seq;
        public fp2 Position;
        public TeamID Team;
        public fp Damage;
        public fp Radius;
        /// <summary>
        /// Owner slot plus one, or 0 when the unit has no UnitOwner, so slot 0 is stored as 1. It
        /// is passed straight to CombatDamage.Apply.
        /// </summary>
        public byte OwnerPlusOne;

        public int CompareTo(Blast other)
        {
            return Seq.CompareTo(other.Seq);
        }
    }

    /// <summary>
    /// Moves every unit with forced-move distance left along its Direction at its Speed (kept
    /// inside the battlefield by EdgeMargin), lifting pounces on an arc. A pounce that lands
    /// deals its ability's landing damage around the landing point (Blast, resolved in Seq order)
    /// and refreshes the pouncer's impact charges.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        // After the match is over, forced moves stop advancing and their remaining distance stays
        // frozen.
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        fp dt = SimulationConstants.FixedDeltaTime;

        // The battlefield's extent, from the flow field when there is one.
        bool bounded = false;
        fp2 min = fp2.zero, max = fp2.zero;
        // Without a created blob of positive size, bounded stays false and positions are not
        // clamped.
        if (SystemAPI.TryGetSingleton(out FlowFieldSingleton field) && field.Blob.IsCreated)
        {
            ref FlowFieldBlob blob = ref field.Blob.Value;
            if (blob.GridWidth > 0 && blob.GridHeight > 0 && blob.CellSize > 0f)
            {
                float2 lo = blob.Origin + EdgeMargin;
                // For example, origin (0,0) with 20×10 cells of size 2 gives bounds from (0.5,0.5)
                // to (39.5,19.5).
                float2 hi = blob.Origin + new float2(blob.GridWidth, blob.GridHeight) * blob.CellSize - EdgeMargin;
                min = fp2.FromFloat2(lo);
                max = fp2.FromFloat2(hi);
                bounded = true;
            }
        }

        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(true);
        var abilityLookup = SystemAPI.GetComponentLookup<UnitAbility>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
        var seqLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);
        var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
        var landed = new NativeList<Entity>(Allocator.Temp);
        var blasts = new NativeList<Blast>(Allocator.Temp);

        foreach (var (forced, position, transform, entity) in
                 SystemAPI.Query<RefRW<ForcedMove>, RefRW<SimPosition>, RefRW<LocalTransform>>().WithEntityAccess())
        {
            ForcedMove move = forced.ValueRO;
            if (move.Remaining.Raw <= 0) continue;
            // A dead unit's move is cancelled here, so it neither lands nor makes a blast.
            if (healthLookup.HasComponent(entity) && healthLookup[entity].IsDead)
            {
                move.Remaining = fp.zero;
                forced.ValueRW = move;
                continue;
            }

            // A speed of zero or less covers the whole remaining distance in one tick. With Speed
            // 10 and a dt of 0.02 the step is 0.2, and if Remaining is 0.15 it is cut to 0.15 and
            // the move ends this tick.
            fp step = move.Speed.Raw > 0 ? move.Speed * dt : move.Remaining;
            if (step > move.Remaining) step = move.Remaining;
            fp2 pos = position.ValueRO.Value + move.Direction * step;
            if (bounded)
            {
                if (pos.x < min.x) pos.x = min.x;
                if (pos.y < min.y) pos.y = min.y;
                if (pos.x > max.x) pos.x = max.x;
                if (pos.y > max.y) pos.y = max.y;
            }
            // Remaining drops by the full step even when clamping shortened the travel, so a unit
            // pushed against the edge waits there until the move runs out.
            move.Remaining -= step;
            position.ValueRW.Value = pos;

            // Height is only drawn: flyers stay at their height, a pounce arcs above the ground.
            float baseHeight = flightLookup.HasComponent(entity) && flightLookup[entity].IsFlying
                ? SimulationConstants.FlyingHeight : 0f;
            // Moves that are not pounces keep the height already drawn.
            float height = transform.ValueRO.Position.y;
            if (move.Kind == ForcedMoveKind.Pounce)
            {
                float total = move.Total.Raw > 0 ? move.Total.ToFloat() : 0f;
                // p is the fraction of the move travelled so far. Without a positive Total it
                // counts as 1, which puts the unit on its base height.
                float p = total > 0f ? math.saturate(1f - move.Remaining.ToFloat() / total) : 1f;
                // 4p(1−p) is 0 at the start and end and 1 at p = 0.5. At p = 0.25 it gives 0.75,
                // which is 1.05 above the base.
                height = baseHeight + PounceHeight * 4f * p * (1f - p);
            }
            float2 xz = pos.ToFloat2();
            LocalTransform local = transform.ValueRO;
            local.Position = new float3(xz.x, height, xz.y);
            transform.ValueRW = local;

            // A pounce lands only on the tick Remaining reaches zero. After that the check at the
            // top of the loop skips the unit, so each pounce lands once.
            if (move.Remaining.Raw <= 0)
            {
                move.Remaining = fp.zero;
                if (move.Kind == ForcedMoveKind.Pounce)
                {
                    landed.Add(entity);
                    // A landing blast needs positive damage, a positive radius and a team. Without
                    // them the pouncer still counts as landed and still gets its charges.
                    if (abilityLookup.HasComponent(entity) && abilityLookup[entity].LandingDamage.Raw > 0
                        && abilityLookup[entity].LandingRadius.Raw > 0 && teamLookup.HasComponent(entity))
                    {
                        blasts.Add(new Blast
                        {
                            Seq = seqLookup.HasComponent(entity) ? seqLookup[entity].Value : 0,
                            Position = pos,
                            Team = teamLookup[entity].Id,
                            Damage = abilityLookup[entity].LandingDamage,
                            Radius = abilityLookup[entity].LandingRadius,
                            OwnerPlusOne = ownerLookup.HasComponent(entity) ? (byte)(ownerLookup[entity].Slot + 1) : (byte)0,
                        });
                    }
                }
            }
            forced.ValueRW = move;
        }

        if (blasts.Length > 0)
        {
            // Sorting by Seq makes the blasts hit in the same order regardless of query order.
            blasts.Sort();
            ResolveBlasts(ref state, blasts);
        }
        GrantImpactCharges(ref state, landed);
        blasts.Dispose();
        landed.Dispose();
    }

    /// <summary>Landing blasts: every living ground enemy within a blast's radius takes its
    /// damage through armor. Victims are visited in query order (ascending entity index).</summary>
    private void ResolveBlasts(ref SystemState state, NativeList<Blast> blasts)
    {
        var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        for (int b = 0; b < blasts.Length; b++)
        {
            Blast blast = blasts[b];
            // Squared distances are compared on their raw values, so no square root is needed. A
            // target exactly at the radius is hit.
            fp radiusSq = blast.Radius * blast.Radius;
            foreach (var (health, team, position, defense, entity) in
                     SystemAPI.Query<RefRW<UnitHealth>, RefRO<UnitTeam>, RefRO<SimPosition>, RefRO<UnitDefense>>()
                         .WithNone<Untargetable>().WithEntityAccess())
            {
                // IsDead is written back below, so a unit killed by an earlier blast in this tick
                // is skipped by later ones.
                if (team.ValueRO.Id == blast.Team || health.ValueRO.IsDead) continue;
                // Flying units are out of reach unless a status effect grounds them.
                if (flightLookup.HasComponent(entity) && flightLookup[entity].IsFlying
                    && !StatusEffects.IsGrounded(entity, ref statusLookup)) continue;
                if (fp2.DistanceSq(position.ValueRO.Value, blast.Position).Raw > radiusSq.Raw) continue;
                UnitHealth h = health.ValueRO;
                CombatDamage.Apply(ref h, blast.Damage, 1,
                    StatusEffects.EffectiveArmor(entity, defense.ValueRO.Armor, ref statusLookup), blast.OwnerPlusOne);
                HitRecord.Mark(ref h, HitKind.Blast, blast.Position.ToFloat2(), position.ValueRO.Value.ToFloat2());
                // Death is set here once health is at or below zero.
                if (h.Current <= fp.zero) h.IsDead = true;
                health.ValueRW = h;
            }
        }
    }

    // A pouncer that lands alive gets its impact attack charges and window refreshed.
    private void GrantImpactCharges(ref SystemState state, NativeList<Entity> landed)
    {
        for (int i = 0; i < landed.Length; i++)
        {
            Entity unit = landed[i];
            if (!SystemAPI.HasComponent<UnitAbility>(unit) || !SystemAPI.HasComponent<AbilityState>(unit))
                continue;
            // Blasts resolve before this runs, so a pouncer killed by an enemy's landing blast in
            // the same tick gets no charges.
            if (SystemAPI.HasComponent<UnitHealth>(unit) && SystemAPI.GetComponent<UnitHealth>(unit).IsDead)
                continue;

            UnitAbility ability = SystemAPI.GetComponent<UnitAbility>(unit);
            if (ability.Type != AbilityType.Pounce || ability.ImpactAttacks == 0)
                continue;

            AbilityState abilityState = SystemAPI.GetComponent<AbilityState>(unit);
            // The charges and time are set back to full, not added to what is left.
            abilityState.ImpactAttacksLeft = ability.ImpactAttacks;
            abilityState.ImpactTimeLeft = ability.ImpactSeconds;
            SystemAPI.SetComponent(unit, abilityState);
        }
    }
}
