/*
 * Runs one fixed step of unit abilities. It counts down every unit's ability timers, then gathers
 * the living casters of the types it handles and sorts them by SimOrderKey. Each caster in that
 * order decides whether to act. Status effects go straight onto buffers, while locks, blinks,
 * forced moves, spawns and health costs are queued in temporary lists. Those lists are resolved in
 * fixed phases after all casters have chosen, each phase sorted by caster sequence, so the outcome
 * does not depend on entity query order. OnCreate makes the single entity holding the
 * WindGustEvent buffer, and each step clears it before push cones refill it.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(CombatSystem))]
[UpdateBefore(typeof(FlowFieldMovementSystem))]
[BurstCompile]
public partial struct AbilitySystem : ISystem
{
    /// <summary>
    /// Incremented once per step, only after the match-over check passes.
    /// </summary>
    int lockTick;

    /// <summary>
    /// World distance behind the caster, along its facing, where SpawnBehind centres its spawns; it
    /// is converted to fp at each use.
    /// </summary>
    const float MetastasisBehindDistance = 1.2f;

    public void OnCreate(ref SystemState state)
    {
        // OnUpdate fetches this buffer with GetSingletonBuffer, so exactly one entity carrying
        // WindGustEvent must exist.
        var gusts = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<WindGustEvent>(gusts);
    }

    /// <summary>DebuffId of the move-speed boost EngageSprint gives its caster.</summary>
    const int SprintDebuffId = -990101;

    /// <summary>DebuffId of the Grounded effect a pulled flyer gets.</summary>
    const int PullGroundDebuffId = -990102;

    /// <summary>
    /// One ability step. Runs every unit's ability timers down (cooldown, active time, pounce
    /// impact window; ExtraAbilitySystem casts on the same cooldowns after this), then lets the
    /// casters of the types handled here act in SimOrderKey order: sprint, status pulses, blinks,
    /// targeted status, pulls, push cones (with a WindGustEvent), spawns behind, slow fields, self
    /// status and the pounce launch. Their outcomes are queued as requests and resolved after all
    /// casters chose, in the requests' own order.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        DynamicBuffer<WindGustEvent> gusts = SystemAPI.GetSingletonBuffer<WindGustEvent>();
        // Cleared before the match-over return, so a finished match shows no gusts left over from
        // its last live step.
        gusts.Clear();
        // Once the match is over, timers freeze and no ability acts.
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;
        lockTick++;

        fp dt = SimulationConstants.FixedDeltaTime;
        fp one = fp.FromFloat(1f);

        // Timers of every ability, whoever casts it.
        var casters = new NativeList<SimOrderKey>(Allocator.Temp);
        // Only units with all five components are ticked here. A unit missing any of them neither
        // counts down nor casts.
        foreach (var (ability, abilityState, seq, pos, health, entity) in
                 SystemAPI.Query<RefRO<UnitAbility>, RefRW<AbilityState>, RefRO<SpawnSequence>, RefRO<SimPosition>, RefRO<UnitHealth>>()
                     .WithEntityAccess())
        {
            AbilityState s = abilityState.ValueRO;
            if (s.CooldownRemaining.Raw > 0)
            {
                // Clamped so an overshoot becomes exactly zero. The ready test (Raw <= 0) and
                // later starts from Cooldown then begin from a clean zero.
                s.CooldownRemaining -= dt;
                if (s.CooldownRemaining.Raw < 0) s.CooldownRemaining = fp.zero;
            }
            if (s.ActiveRemaining.Raw > 0)
            {
                s.ActiveRemaining -= dt;
                if (s.ActiveRemaining.Raw < 0) s.ActiveRemaining = fp.zero;
            }
            if (s.ImpactTimeLeft.Raw > 0)
            {
                s.ImpactTimeLeft -= dt;
                // When the impact window closes, its remaining attack count is dropped too, so it
                // cannot carry into a later window.
                if (s.ImpactTimeLeft.Raw <= 0)
                {
                    s.ImpactTimeLeft = fp.zero;
                    s.ImpactAttacksLeft = 0;
                }
            }
            abilityState.ValueRW = s;
            // Dead units and types cast elsewhere still have their timers run down above; they are
            // only kept out of the caster list.
            if (health.ValueRO.IsDead || !HandledHere(ability.ValueRO.Type)) continue;
            casters.Add(SimOrderKey.Make(seq.ValueRO.Value, pos.ValueRO.Value, entity));
        }
        // Nothing to cast: the gust buffer is already cleared, so returning here leaves no stale
        // state.
        if (casters.Length == 0)
        {
            casters.Dispose();
            return;
        }
        // Sorting fixes the order in which casters act, which decides who claims a lock victim
        // first and whose requests sort first.
        casters.Sort();

        var abilityLookup = SystemAPI.GetComponentLookup<UnitAbility>(true);
        // Writable lookups are the ones this step changes: ability state, positions (blinks),
        // transforms, health (costs), forced moves and status buffers.
        var stateLookup = SystemAPI.GetComponentLookup<AbilityState>(false);
        var combatLookup = SystemAPI.GetComponentLookup<CombatState>(true);
        var posLookup = SystemAPI.GetComponentLookup<SimPosition>(false);
        var transformLookup = SystemAPI.GetComponentLookup<LocalTransform>(false);
        var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(false);
        var defenseLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        var seqLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);
        var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var colliderLookup = SystemAPI.GetComponentLookup<UnitCollider>(true);
        var forcedLookup = SystemAPI.GetComponentLookup<ForcedMove>(false);
        var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
        // Targets are counted into the stats cells only when that singleton buffer exists.
        bool hasStats = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitStatCell> stats);

        // Every living, targetable unit but the bases, in (sequence, x, y) order.
        var others = new NativeList<LockCandidate>(Allocator.Temp);
        var otherKeys = new NativeList<SimOrderKey>(Allocator.Temp);
        foreach (var (pos, team, health, entity) in
                 SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>>()
                     .WithNone<Untargetable, Objective>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead) continue;
            // A unit without SpawnSequence sorts with sequence 0.
            otherKeys.Add(SimOrderKey.Make(seqLookup.HasComponent(entity) ? seqLookup[entity].Value : 0, pos.ValueRO.Value, entity));
        }
        otherKeys.Sort();
        // others is filled in sorted-key order. PickLockVictim's strict comparisons rely on that
        // order to break distance ties.
        for (int i = 0; i < otherKeys.Length; i++)
        {
            Entity e = otherKeys[i].Entity;
            // Positions are captured here, before any blink this step, so every later range test
            // sees start-of-step positions.
            others.Add(new LockCandidate
            {
                Entity = e,
                Position = posLookup[e].Value,
                Team = teamLookup[e].Id,
                Flying = flightLookup.HasComponent(e) && flightLookup[e].IsFlying,
                Seq = otherKeys[i].Seq,
            });
        }

        var locks = new NativeList<LockIntent>(Allocator.Temp);
        var displaces = new NativeList<DisplaceRequest>(Allocator.Temp);
        var blinks = new NativeList<BlinkRequest>(Allocator.Temp);
        var spawns = new NativeList<SpawnRequest>(Allocator.Temp);
        var costs = new NativeList<SelfCostRequest>(Allocator.Temp);

        for (int c = 0; c < casters.Length; c++)
        {
            Entity caster = casters[c].Entity;
            int casterSeq = casters[c].Seq;
            UnitAbility ability = abilityLookup[caster];
            AbilityState abilityState = stateLookup[caster];
            TeamID team = teamLookup[caster].Id;
            fp2 myPos = posLookup[caster].Value;
            // A caster without UnitCollider is treated as a point.
            fp myRadius = colliderLookup.HasComponent(caster) ? fp.FromFloat(colliderLookup[caster].Radius) : fp.zero;
            CombatState combat = combatLookup.HasComponent(caster) ? combatLookup[caster] : default;
            // A target counts only if it still exists with a position and health and is not dead.
            // Otherwise targetPos falls back to the caster's own position.
            bool hasTarget = combat.Target != Entity.Null && posLookup.HasComponent(combat.Target)
                             && healthLookup.HasComponent(combat.Target) && !healthLookup[combat.Target].IsDead;
            fp2 targetPos = hasTarget ? posLookup[combat.Target].Value : myPos;
            // Edge-to-edge gap: for centres 5 apart and radii 0.5 each, the gap is 4. It goes
            // negative when the colliders overlap.
            fp targetGap = hasTarget
                ? fp2.Length(targetPos - myPos) - myRadius
                  - (colliderLookup.HasComponent(combat.Target) ? fp.FromFloat(colliderLookup[combat.Target].Radius) : fp.zero)
                : fp.zero;
            bool disarmed = StatusEffects.IsDisarmed(caster, ref statusLookup);
            // Disarm blocks every ability. Only SlowField also ignores the cooldown.
            bool ready = abilityState.CooldownRemaining.Raw <= 0 && !disarmed;
            // Facing: toward the target, else the team's marching direction (A faces +x).
            fp2 facing = hasTarget ? fp2.Normalize(targetPos - myPos) : fp2.zero;
            // Normalize of a zero vector yields zero, so a target standing on the caster also
            // falls back to the team heading.
            if (facing == fp2.zero) facing = new fp2(team == TeamID.A ? one : -one, fp.zero);
            bool cast = false;
            int targets = 0;
            // Recorded every step for each caster, whether or not it casts.
            abilityState.HadTarget = hasTarget;

            switch (ability.Type)
            {
                case AbilityType.EngageSprint:
                    // Closing in on a target not yet in reach: a burst of speed.
                    if (!ready || !hasTarget || combat.InAttackRange) break;
                    // A TriggerRange of zero or less removes the distance limit, leaving only the
                    // attack-range test.
                    if (ability.TriggerRange.Raw > 0 && targetGap > ability.TriggerRange) break;
                    if (statusLookup.HasBuffer(caster))
                    {
                        // A Magnitude above one is read as a multiplier: 1.3 becomes +0.3 speed. A
                        // Magnitude of 0.3 is used as-is. Reset/Overwrite make a recast refresh
                        // the boost rather than stack it.
                        fp pct = ability.Magnitude > one ? ability.Magnitude - one : ability.Magnitude;
                        DynamicBuffer<ActiveStatusEffect> own = statusLookup[caster];
                        StatusEffects.Apply(own, StatusEffectType.MoveSpeedPct, SprintDebuffId, pct, ability.Duration,
                            DurationStackRule.Reset, MagnitudeStackRule.Overwrite);
                        StatusEffects.ApplyApplication(own, ability.Effect);
                    }
                    // The cast counts even when the caster has no status buffer, so the cooldown
                    // still rolls.
                    cast = true;
                    targets = 1;
                    break;

                case AbilityType.AoeStatusPulse:
                    // In a fight: the effect on every unit of the targeted side within Radius.
                    if (!ready || !hasTarget) break;
                    // A zero facing disables the cone test, so the pulse covers the full circle of
                    // Radius.
                    targets = ApplyAround(caster, myPos, team, ability, fp2.zero, ref others, ref statusLookup, ref defenseLookup);
                    cast = true;
                    break;

                case AbilityType.SelfStatus:
                    if (!ready || !hasTarget || !combat.InAttackRange) break;
                    if (statusLookup.HasBuffer(caster)) StatusEffects.ApplyApplication(statusLookup[caster], ability.Effect);
                    cast = true;
                    targets = 1;
                    break;

                case AbilityType.SlowField:
                    // A standing field in front of the unit: renewed every step on enemies inside.
                    if (disarmed) break;
                    // No cooldown, cost or stat count is charged, because cast stays false.
                    ApplyAround(caster, myPos, team, ability, facing, ref others, ref statusLookup, ref defenseLookup);
                    break;

                case AbilityType.BlinkToTarget:
                    if (!ready || !hasTarget || combat.InAttackRange) break;
                    // Blinking is pointless once the gap is already within StopGap, so no cooldown
                    // is spent.
                    if (targetGap <= ability.StopGap) break;
                    blinks.Add(new BlinkRequest { Caster = caster, Target = combat.Target, Fraction = ability.Magnitude, StopGap = ability.StopGap });
                    cast = true;
                    targets = 1;
                    break;

                case AbilityType.BlinkBack:
                {
                    // An enemy too close: jump Magnitude away from it.
                    if (!ready || !hasTarget) break;
                    // Without a TriggerRange, the threat distance is twice StopGap: a StopGap of
                    // 1.5 reacts to enemies within 3.
                    fp threat = ability.TriggerRange.Raw > 0 ? ability.TriggerRange : ability.StopGap * fp.FromFloat(2f);
                    if (targetGap > threat) break;
                    blinks.Add(new BlinkRequest { Caster = caster, Target = combat.Target, Back = true, Distance = ability.Magnitude });
                    cast = true;
                    targets = 1;
                    break;
                }

                case AbilityType.TargetedStatus:
                case AbilityType.PullFarthest:
                    if (!ready || !hasTarget) break;
                    // Deferred so that victims are chosen after all casters in caster-sequence
                    // order. The cooldown rolls only if a victim is actually found.
                    locks.Add(new LockIntent
                    {
                        CasterSeq = casterSeq,
                        Caster = caster,
                        Position = myPos,
                        Team = team,
                        Radius = ability.Radius,
                        Kind = (byte)ability.Type,
                        Preferred = combat.Target,
                        Effect = ability.Effect,
                        StopGap = ability.StopGap,
                        Magnitude = ability.Magnitude,
                        ForceSpeed = ability.ForceSpeed,
                    });
                    break;

                case AbilityType.PushCone:
                {
                    // The target in reach: every enemy in the cone is shoved Magnitude away.
                    if (!ready || !hasTarget || !combat.InAttackRange) break;
                    // Squared radius avoids a square root per candidate.
                    fp radiusSq = ability.Radius * ability.Radius;
                    for (int j = 0; j < others.Length; j++)
                    {
                        LockCandidate o = others[j];
                        if (o.Team == team || !Visible(o.Entity, team, ref defenseLookup)) continue;
                        fp2 to = o.Position - myPos;
                        if (fp2.DistanceSq(o.Position, myPos) > radiusSq) continue;
                        fp2 dir = fp2.Normalize(to);
                        // An enemy on the caster's exact spot is pushed along the facing, which
                        // also lets it pass the cone test.
                        if (dir == fp2.zero) dir = facing;
                        // Dot product against the cone's half-angle cosine: a ConeHalfCos of 0.5
                        // admits units within 60° either side of facing.
                        if (dir.x * facing.x + dir.y * facing.y < ability.ConeHalfCos) continue;
                        displaces.Add(new DisplaceRequest
                        {
                            CasterSeq = casterSeq, VictimSeq = o.Seq, Victim = o.Entity, Direction = dir,
                            Distance = ability.Magnitude, Speed = ability.ForceSpeed, Source = caster, Kind = ForcedMoveKind.Push,
                        });
                        // The effect lands now. The shove itself waits for the sorted displacement
                        // phase.
                        if (statusLookup.HasBuffer(o.Entity)) StatusEffects.ApplyApplication(statusLookup[o.Entity], ability.Effect);
                        targets++;
                    }
                    float2 at = myPos.ToFloat2();
                    float2 heading = facing.ToFloat2();
                    // A gust is published for every push cast, even one that hits nobody.
                    gusts.Add(new WindGustEvent
                    {
                        Origin = new float3(at.x, 0f, at.y),
                        Direction = new float3(heading.x, 0f, heading.y),
                        AngleDegrees = math.degrees(2f * math.acos(math.clamp(ability.ConeHalfCos.ToFloat(), -1f, 1f))),
                        Range = ability.Radius.ToFloat(),
                    });
                    // cast is set even with zero targets, so the cooldown rolls on an empty cone
                    // too.
                    cast = true;
                    break;
                }

                case AbilityType.SpawnBehind:
                {
                    // Needs no target; without one, facing is the team heading, so spawns appear
                    // behind the march direction.
                    if (!ready) break;
                    // A Count of zero or less spawns one unit.
                    int count = ability.Count > 0 ? ability.Count : 1;
                    fp2 behind = myPos - facing * fp.FromFloat(MetastasisBehindDistance);
                    // The facing rotated 90°, used as the sideways axis for spreading spawns.
                    fp2 side = new fp2(-facing.y, facing.x);
                    for (int n = 0; n < count; n++)
                    {
                        // Several spawns spread sideways, half a unit apart, centred behind.
                        fp offset = fp.FromFloat((n - (count - 1) * 0.5f) * 0.5f);
                        spawns.Add(new SpawnRequest { CasterSeq = casterSeq, Position = behind + side * offset, Team = team, Unit = ability.SpawnUnit });
                    }
                    cast = true;
                    targets = count;
                    break;
                }

                case AbilityType.Pounce:
                {
                    // A target within leaping distance but not yet in reach: leap at it.
                    if (!ready || !hasTarget || combat.InAttackRange) break;
                    // No new leap while the caster is still being carried by a forced move.
                    if (forcedLookup.HasComponent(caster) && forcedLookup[caster].Remaining.Raw > 0) break;
                    // Without a TriggerRange, the leap triggers within Magnitude.
                    fp trigger = ability.TriggerRange.Raw > 0 ? ability.TriggerRange : ability.Magnitude;
                    if (targetGap > trigger) break;
                    // Uses centre distance, not the edge gap. For centres 6 apart, StopGap 1 and
                    // Magnitude 4, the leap is 5, capped to 4.
                    fp distance = fp2.Length(targetPos - myPos) - ability.StopGap;
                    if (ability.Magnitude.Raw > 0 && distance > ability.Magnitude) distance = ability.Magnitude;
                    if (distance.Raw <= 0) break;
                    // The caster is its own victim, so its VictimSeq equals its CasterSeq in the
                    // displacement sort.
                    displaces.Add(new DisplaceRequest
                    {
                        CasterSeq = casterSeq, VictimSeq = casterSeq, Victim = caster, Direction = facing,
                        Distance = distance, Speed = ability.ForceSpeed, Source = caster, Kind = ForcedMoveKind.Pounce,
                    });
                    cast = true;
                    targets = 1;
                    break;
                }
            }

            if (cast) Casted(caster, ability, ref abilityState, targets, team, ref costs, hasStats, stats, ref typeLookup);
            // Written back for every caster, not only on a cast, so HadTarget and any cast state
            // persist.
            stateLookup[caster] = abilityState;
        }

        // Locks: each caster takes its victim in caster order; a victim already claimed for the
        // same debuff this step goes to the next candidate.
        locks.Sort();
        // Claims persist across all intents this step. One victim can take each DebuffId at most
        // once, but can take different debuffs.
        var claims = new NativeList<LockClaim>(Allocator.Temp);
        for (int l = 0; l < locks.Length; l++)
        {
            LockIntent intent = locks[l];
            bool pull = intent.Kind == (byte)AbilityType.PullFarthest;
            UnitAbility ability = abilityLookup[intent.Caster];
            // Only a pull with Count above one takes several victims; everything else takes one.
            int victims = pull && ability.Count > 1 ? ability.Count : 1;
            int taken = 0;
            for (int v = 0; v < victims; v++)
            {
                int pick = PickLockVictim(intent, pull, ref others, ref claims, ref statusLookup, ref defenseLookup);
                // A negative index means no eligible candidate is left. The caster stops with
                // whatever it has taken.
                if (pick < 0) break;
                LockCandidate victim = others[pick];
                // Recorded before the next pick, so a multi-victim pull cannot choose the same
                // unit twice.
                claims.Add(new LockClaim { Entity = victim.Entity, DebuffId = intent.Effect.DebuffId });
                if (statusLookup.HasBuffer(victim.Entity))
                {
                    DynamicBuffer<ActiveStatusEffect> effects = statusLookup[victim.Entity];
                    StatusEffects.ApplyApplication(effects, intent.Effect);
                    // A flyer dragged down is grounded while the pull's effect lasts.
                    if (pull && victim.Flying)
                    {
                        // A pull effect with no positive duration still grounds the flyer for one
                        // unit of time.
                        fp lasts = intent.Effect.Duration.Raw > 0 ? intent.Effect.Duration : one;
                        StatusEffects.Apply(effects, StatusEffectType.Grounded, PullGroundDebuffId, one, lasts,
                            DurationStackRule.Reset, MagnitudeStackRule.Overwrite);
                    }
                }
                if (pull)
                {
                    fp2 toCaster = intent.Position - victim.Position;
                    // Pulls toward the caster's start-of-step position, stopping StopGap short and
                    // capped by Magnitude: a victim 8 away with StopGap 1 and Magnitude 5 is
                    // dragged 5.
                    fp distance = fp2.Length(toCaster) - intent.StopGap;
                    if (intent.Magnitude.Raw > 0 && distance > intent.Magnitude) distance = intent.Magnitude;
                    if (distance.Raw > 0)
                        displaces.Add(new DisplaceRequest
                        {
                            CasterSeq = intent.CasterSeq, VictimSeq = victim.Seq, Victim = victim.Entity,
                            Direction = fp2.Normalize(toCaster), Distance = distance, Speed = intent.ForceSpeed,
                            Source = intent.Caster, Kind = ForcedMoveKind.Pull,
                        });
                }
                taken++;
            }
            // With no victim taken, the cooldown does not roll, and the caster retries on the next
            // step.
            if (taken > 0)
            {
                // Re-read because the caster loop already wrote this caster's state.
                AbilityState abilityState = stateLookup[intent.Caster];
                Casted(intent.Caster, ability, ref abilityState, taken, intent.Team, ref costs, hasStats, stats, ref typeLookup);
                stateLookup[intent.Caster] = abilityState;
            }
        }

        // Blinks move at once (SimPosition is the truth, LocalTransform follows).
        for (int b = 0; b < blinks.Length; b++)
        {
            BlinkRequest blink = blinks[b];
            // Skips a target entity that no longer has a position.
            if (!posLookup.HasComponent(blink.Target)) continue;
            // Reads live positions. A blink earlier in caster order has already moved its caster,
            // and a later blink at that unit aims at the new spot.
            fp2 from = posLookup[blink.Caster].Value;
            fp2 toTarget = posLookup[blink.Target].Value - from;
            fp dist = fp2.Length(toTarget);
            fp2 dir = fp2.Normalize(toTarget);
            // Caster and target on the same point give no direction, so the blink is dropped.
            if (dir == fp2.zero) continue;
            fp2 to;
            if (blink.Back)
            {
                // The backward jump is the full Distance, with no StopGap or other cap.
                to = from - dir * blink.Distance;
            }
            else
            {
                // A Fraction up to one is a share of the distance, above one it is absolute. At
                // distance 10, 0.5 travels 5 and 3 travels 3. A StopGap of 2 caps either at 8.
                fp travel = blink.Fraction <= one ? dist * blink.Fraction : blink.Fraction;
                if (travel > dist - blink.StopGap) travel = dist - blink.StopGap;
                if (travel.Raw <= 0) continue;
                to = from + dir * travel;
            }
            posLookup[blink.Caster] = new SimPosition { Value = to };
            if (transformLookup.HasComponent(blink.Caster))
            {
                LocalTransform local = transformLookup[blink.Caster];
                float2 xz = to.ToFloat2();
                // Only x and z follow the new position; the height stays as it was.
                local.Position = new float3(xz.x, local.Position.y, xz.y);
                transformLookup[blink.Caster] = local;
            }
        }

        // Forced moves: later requests (by caster, then victim) win on the same victim.
        displaces.Sort();
        for (int d = 0; d < displaces.Length; d++)
        {
            DisplaceRequest r = displaces[d];
            // Units without a ForcedMove component cannot be displaced and are skipped.
            if (!forcedLookup.HasComponent(r.Victim)) continue;
            // The whole component is overwritten, so the last request in sort order for a victim
            // replaces any earlier one, including a move still in progress. Total keeps the
            // starting distance alongside the shrinking Remaining.
            forcedLookup[r.Victim] = new ForcedMove
            {
                Direction = r.Direction,
                Remaining = r.Distance,
                Speed = r.Speed,
                Source = r.Source,
                Kind = r.Kind,
                Total = r.Distance,
            };
        }

        // Spawns, in caster order, each taking the next spawn sequence.
        spawns.Sort();
        // If any required singleton is missing, every spawn request this step is dropped.
        if (spawns.Length > 0
            && SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitCatalogEntry> catalog)
            && SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitStatOverride> overrides)
            && SystemAPI.TryGetSingletonEntity<SpawnCounter>(out Entity counterEntity))
        {
            // Copied out and written back after the loop, so each SpawnUnit call advances the same
            // counter in sequence.
            SpawnCounter counter = SystemAPI.GetComponent<SpawnCounter>(counterEntity);
            // Spawned entities exist only once the end-of-fixed-step command buffer plays back, so
            // nothing later in this step sees them.
            var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
                .CreateCommandBuffer(state.WorldUnmanaged);
            for (int s = 0; s < spawns.Length; s++)
            {
                SpawnRequest r = spawns[s];
                // Skips unit ids outside the catalog or override tables, and units without an
                // override.
                if (r.Unit >= catalog.Length || r.Unit >= overrides.Length || !overrides[r.Unit].HasOverride) continue;
                UnitStatOverride ov = overrides[r.Unit];
                // Spawns carry a default ability and effect and take their height from the
                // override's flight flag. Their owner is the caster's.
                UnitSpawnUtil.SpawnUnit(ref ecb, catalog[r.Unit].Prefab, r.Unit, true, ov,
                    ov.Flight.IsFlying ? SimulationConstants.FlyingHeight : 0f, r.Team, r.Position, ref counter,
                    ov.Attack, default(UnitAbility), default(StatusEffectApplication), default(fp), OwnerOf(spawns[s], ref casters, ref ownerLookup), true);
            }
            SystemAPI.SetComponent(counterEntity, counter);
        }

        // Health costs last, never below the caster's floor.
        for (int i = 0; i < costs.Length; i++)
        {
            SelfCostRequest r = costs[i];
            if (!healthLookup.HasComponent(r.Caster)) continue;
            UnitHealth h = healthLookup[r.Caster];
            fp floor = abilityLookup[r.Caster].SelfMinHealth;
            // A caster already at or below its floor pays nothing.
            if (h.IsDead || h.Current <= floor) continue;
            // With Current 50, Cost 30 and a floor of 25, health drops to 20 and is raised back to
            // 25.
            h.Current -= r.Cost;
            if (h.Current < floor) h.Current = floor;
            // Death from a cost is possible only when the floor itself is zero or below.
            if (h.Current.Raw <= 0) h.IsDead = true;
            healthLookup[r.Caster] = h;
        }

        // All Temp lists are released before returning; the early return above disposes the only
        // list allocated by then.
        claims.Dispose();
        costs.Dispose();
        spawns.Dispose();
        blinks.Dispose();
        displaces.Dispose();
        locks.Dispose();
        others.Dispose();
        otherKeys.Dispose();
        casters.Dispose();
    }

    /// <summary>The ability types this system casts (ExtraAbilitySystem casts the others).</summary>
    static bool HandledHere(AbilityType type)
    {
        // This list must match the cases in OnUpdate's switch. A type accepted here but not cased
        // there is queued every step and never acts.
        switch (type)
        {
            case AbilityType.EngageSprint:
            case AbilityType.AoeStatusPulse:
            case AbilityType.BlinkToTarget:
            case AbilityType.TargetedStatus:
            case AbilityType.PullFarthest:
            case AbilityType.PushCone:
            case AbilityType.SpawnBehind:
            case AbilityType.BlinkBack:
            case AbilityType.SlowField:
            case AbilityType.SelfStatus:
            case AbilityType.Pounce:
                return true;
            default:
                return false;
        }
    }

    /// <summary>A cast: the cooldown rolls, the active time starts, the health cost is queued and
    /// the targets are counted in the caster type's stats.</summary>
    static void Casted(Entity caster, UnitAbility ability, ref AbilityState abilityState, int targets, TeamID team,
                       ref NativeList<SelfCostRequest> costs, bool hasStats, DynamicBuffer<UnitStatCell> stats,
                       ref ComponentLookup<UnitTypeId> typeLookup)
    {
        // The cooldown starts at its full value. Timers run before casting each step, so it first
        // decreases on the next step.
        abilityState.CooldownRemaining = ability.Cooldown;
        abilityState.ActiveRemaining = ability.Duration;
        // Only a positive cost is queued. It is paid after all other phases.
        if (ability.SelfCost.Raw > 0) costs.Add(new SelfCostRequest { Caster = caster, Cost = ability.SelfCost });
        if (hasStats && typeLookup.HasComponent(caster))
            UnitStatCells.AddTargets(stats, team, typeLookup[caster].Value, targets);
    }

    /// <summary>Applies the ability's effect to the side it targets within Radius (allies include
    /// the caster; Self is the caster alone). A non-zero facing limits it to the cone
    /// ConeHalfCos around that heading. Returns how many units it reached.</summary>
    static int ApplyAround(Entity caster, fp2 center, TeamID team, UnitAbility ability, fp2 facing,
                           ref NativeList<LockCandidate> others, ref BufferLookup<ActiveStatusEffect> statusLookup,
                           ref ComponentLookup<UnitDefense> defenseLookup)
    {
        // Self targeting ignores Radius and facing entirely.
        if (ability.Targeting == AbilityTargeting.Self)
        {
            if (!statusLookup.HasBuffer(caster)) return 0;
            StatusEffects.ApplyApplication(statusLookup[caster], ability.Effect);
            return 1;
        }
        bool allies = ability.Targeting == AbilityTargeting.Allies;
        fp radiusSq = ability.Radius * ability.Radius;
        int reached = 0;
        for (int j = 0; j < others.Length; j++)
        {
            LockCandidate o = others[j];
            // Allies means units of the caster's own team, including the caster. Every other
            // Targeting value selects the other teams.
            if ((o.Team == team) != allies) continue;
            // Cloak only hides units from enemies; allies are always reached.
            if (!allies && !Visible(o.Entity, team, ref defenseLookup)) continue;
            if (fp2.DistanceSq(o.Position, center) > radiusSq) continue;
            // The caster itself is never excluded by the cone.
            if (facing != fp2.zero && o.Entity != caster)
            {
                fp2 dir = fp2.Normalize(o.Position - center);
                // A unit on the centre point has no direction and passes the cone test.
                if (dir != fp2.zero && dir.x * facing.x + dir.y * facing.y < ability.ConeHalfCos) continue;
            }
            // Units without a status buffer are skipped and not counted in the result.
            if (!statusLookup.HasBuffer(o.Entity)) continue;
            StatusEffects.ApplyApplication(statusLookup[o.Entity], ability.Effect);
            reached++;
        }
        return reached;
    }

    /// <summary>False for a cloaked unit the team has not detected.</summary>
    static bool Visible(Entity unit, TeamID team, ref ComponentLookup<UnitDefense> defenseLookup)
    {
        // A unit without UnitDefense is treated as uncloaked.
        if (!defenseLookup.HasComponent(unit)) return true;
        UnitDefense d = defenseLookup[unit];
        // DetectedByMask holds one bit per team id: team 1 tests bit value 2.
        return !d.IsCloaked || (d.DetectedByMask & (1 << (byte)team)) != 0;
    }

    /// <summary>The victim of a lock: for a pull the farthest enemy within Radius, otherwise the
    /// caster's own target when it is within Radius, else the nearest. Units already claimed for
    /// the same debuff this step, and (targeted status only) units already carrying a
    /// non-stacking effect, are passed over. Returns an index into others, or -1.</summary>
    static int PickLockVictim(LockIntent intent, bool pull, ref NativeList<LockCandidate> others,
                              ref NativeList<LockClaim> claims, ref BufferLookup<ActiveStatusEffect> statusLookup,
                              ref ComponentLookup<UnitDefense> defenseLookup)
    {
        // Compared squared against DistanceSq, so no square roots are taken.
        fp radiusSq = intent.Radius * intent.Radius;
        int best = -1;
        fp bestD = fp.zero;
        for (int j = 0; j < others.Length; j++)
        {
            LockCandidate o = others[j];
            if (o.Team == intent.Team || !Visible(o.Entity, intent.Team, ref defenseLookup)) continue;
            fp d = fp2.DistanceSq(o.Position, intent.Position);
            if (d > radiusSq) continue;
            bool claimed = false;
            for (int c = 0; c < claims.Length; c++)
            {
                // Linear scan; the claims list holds only this step's picks.
                if (claims[c].Entity == o.Entity && claims[c].DebuffId == intent.Effect.DebuffId) { claimed = true; break; }
            }
            if (claimed) continue;
            // A pull ignores existing effects and may drag a unit that already has the debuff.
            if (!pull && !StatusEffects.IsStackable(intent.Effect) && StatusEffects.HasEffect(o.Entity, intent.Effect, ref statusLookup))
                continue;
            // The caster's own target wins as soon as it is reached and eligible, even if a nearer
            // unit came earlier.
            if (!pull && o.Entity == intent.Preferred) return j;
            // Strict comparisons keep the earliest unit in (sequence, x, y) order on ties.
            if (best < 0 || (pull ? d > bestD : d < bestD))
            {
                best = j;
                bestD = d;
            }
        }
        return best;
    }

    /// <summary>Owner (slot + 1) of the caster that queued a spawn, found by its sequence.</summary>
    static byte OwnerOf(SpawnRequest request, ref NativeList<SimOrderKey> casters, ref ComponentLookup<UnitOwner> ownerLookup)
    {
        // Linear search by sequence; the first caster with a matching Seq decides the owner.
        for (int i = 0; i < casters.Length; i++)
        {
            if (casters[i].Seq != request.CasterSeq) continue;
            Entity caster = casters[i].Entity;
            // Slot is stored plus one, so 0 means no caster was found or it has no UnitOwner.
            return ownerLookup.HasComponent(caster) ? (byte)(ownerLookup[caster].Slot + 1) : (byte)0;
        }
        return 0;
    }

    /// <summary>
    /// Ordered only by caster sequence, so spawns are created and numbered in caster order.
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

    /// <summary>
    /// Kind holds the AbilityType as a byte, to tell pulls from targeted status. Effect.DebuffId is
    /// the key for claims.
    /// </summary>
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

    /// <summary>
    /// Sorted by caster, then by victim sequence, which sets which request lands last on a shared
    /// victim.
    /// </summary>
    struct DisplaceRequest : IComparable<DisplaceRequest>
    {
        public int CasterSeq, VictimSeq;
        public Entity Victim;
        public fp2 Direction;
        public fp Distance, Speed;
        public Entity Source;
        public byte Kind;

        public int CompareTo(DisplaceRequest other) =>
            CasterSeq != other.CasterSeq
                ? CasterSeq.CompareTo(other.CasterSeq)
                : VictimSeq.CompareTo(other.VictimSeq);
    }

    /// <summary>
    /// A forward blink uses Fraction and StopGap; a back blink uses Distance.
    /// </summary>
    struct BlinkRequest
    {
        public Entity Caster, Target;
        public fp Fraction, StopGap;
        public bool Back, Behind;
        public fp Distance;
    }

    /// <summary>
    /// A snapshot taken before any ability acts. Its Position is not updated by blinks during the
    /// step.
    /// </summary>
    struct LockCandidate
    {
        public Entity Entity;
        public fp2 Position;
        public TeamID Team;
        public bool Flying;
        public int Seq;
    }

    /// <summary>
    /// One victim taken for one DebuffId during the current step.
    /// </summary>
    struct LockClaim
    {
        public Entity Entity;
        public int DebuffId;
    }

    /// <summary>
    /// A health cost queued by a cast and paid in the final phase.
    /// </summary>
    struct SelfCostRequest
    {
        public Entity Caster;
        public fp Cost;
    }
}
