/*
 * Runs seven extra ability types once per fixed step, after AbilitySystem and before
 * FlowFieldMovementSystem: ally blink, a burst that consumes Marked, a status field that grows
 * while the user stands still, bomb drops, grenades, lobbed spawns and fanned spawn throws. Living
 * casters of these types are gathered and sorted into a fixed order. Living, targetable units are
 * snapshotted into a sorted list that every branch scans, so the choice of target does not depend
 * on query iteration order. Position, health, status and cooldown changes are written at once
 * through lookups, while projectiles are only queued on an end-of-step command buffer. A local
 * copy of the spawn counter hands out payload sequence numbers and is written back once at the
 * end.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(AbilitySystem))]
[UpdateBefore(typeof(FlowFieldMovementSystem))]
[BurstCompile]
public partial struct ExtraAbilitySystem : ISystem
{
    /// <summary>
    /// Speed limit below which a GrowingField user counts as standing still. It is squared and
    /// compared with the squared velocity, so no square root is needed.
    /// </summary>
    private const float StillSpeed = 0.35f;
    /// <summary>
    /// Horizontal speed shared by every queued projectile. Flight time is distance divided by this
    /// value: a 6-unit throw takes 0.5 seconds.
    /// </summary>
    private const float ThrowSpeed = 12f;
    /// <summary>
    /// Fixed fall time for a bomb dropped from height 3, whatever the distance.
    /// </summary>
    private const float BombFallSeconds = 0.45f;

    /// <summary>
    /// Per-tick snapshot of one living, targetable unit. Every branch scans these instead of
    /// querying again, and the sort order makes scans and tie-breaks repeatable.
    /// </summary>
    private struct Other : IComparable<Other>
    {
        public Entity Entity;
        public int SpawnSequence;
        public fp2 Position;
        public TeamID Team;
        public bool Flying;
        public bool IsObjective;

        /// <summary>
        /// Orders by spawn sequence, then by raw fixed-point x, then by raw y. Comparing the raw
        /// integers keeps the order exact. Two entries compare equal only when all three values
        /// match.
        /// </summary>
        public int CompareTo(Other other)
        {
            if (SpawnSequence != other.SpawnSequence)
                return SpawnSequence < other.SpawnSequence ? -1 : 1;
            if (Position.x.Raw != other.Position.x.Raw)
                return Position.x.Raw < other.Position.x.Raw ? -1 : 1;
            if (Position.y.Raw != other.Position.y.Raw)
                return Position.y.Raw < other.Position.y.Raw ? -1 : 1;
            return 0;
        }
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // Nothing is cast once the match is over. With no MatchState singleton at all, the system
        // runs normally.
        if (SystemAPI.HasSingleton<MatchState>()
            && SystemAPI.GetSingleton<MatchState>().MatchOver)
        {
            return;
        }

        // Collects only casters whose ability type this system handles. Every other type is left
        // to the other ability systems.
        var acting = new NativeList<SimOrderKey>(Allocator.Temp);
        foreach (var (ability, spawn, pos, health, entity) in
                 SystemAPI.Query<RefRO<UnitAbility>, RefRO<SpawnSequence>, RefRO<SimPosition>, RefRO<UnitHealth>>().WithEntityAccess())
        {
            // Dead casters never act, even if their cooldown is ready.
            if (health.ValueRO.IsDead) continue;
            switch (ability.ValueRO.Type)
            {
                case AbilityType.BlinkAllyBack:
                case AbilityType.PopPulse:
                case AbilityType.GrowingField:
                case AbilityType.BombRun:
                case AbilityType.ThrowSpawn:
                case AbilityType.Grenade:
                case AbilityType.LobSpawn:
                    acting.Add(SimOrderKey.Make(spawn.ValueRO.Value, pos.ValueRO.Value, entity));
                    break;
            }
        }
        // When no caster qualifies, the list is freed and the method returns before any lookups or
        // the snapshot are built.
        if (acting.Length == 0) { acting.Dispose(); return; }
        // Sorting fixes the order in which casters resolve. That order matters because earlier
        // casters change what later ones see: the blinked set, target health, consumed marks and
        // the spawn counter.
        acting.Sort();

        fp dt = SimulationConstants.FixedDeltaTime;

        // The read-only flag is set for components that are only read. AbilityState, UnitHealth
        // and ActiveStatusEffect are writable because the branches write them back.
        var abilityLookup = SystemAPI.GetComponentLookup<UnitAbility>(true);
        var stateLookup = SystemAPI.GetComponentLookup<AbilityState>(false);
        var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(false);
        var defenseLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
        var posLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
        var velocityLookup = SystemAPI.GetComponentLookup<SimVelocity>(true);
        var forcedLookup = SystemAPI.GetComponentLookup<ForcedMove>(true);
        var combatLookup = SystemAPI.GetComponentLookup<CombatState>(true);
        var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
        var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);
        var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
        var healBeamLookup = SystemAPI.GetBufferLookup<HealBeamTarget>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        var attackLookup = SystemAPI.GetComponentLookup<UnitAttackStats>(true);
        var spawnLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);
        // Requires an ArcDetonationEvent buffer singleton to exist. PopPulse appends to it.
        var arcEvents = SystemAPI.GetSingletonBuffer<ArcDetonationEvent>();
        DynamicBuffer<UnitStatCell> stats = default;
        // Unit stat cells are optional. Target counts are recorded only when the buffer exists and
        // the caster has a UnitTypeId.
        bool hasStats = SystemAPI.TryGetSingletonBuffer<UnitStatCell>(out stats);
        var typeIdLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);

        // The "who else is around" list, snapshotted once per tick.
        var others = new NativeList<Other>(Allocator.Temp);
        // Untargetable and dead units are left out. The snapshot is not refreshed during the tick,
        // so later casters still see a blinked ally at its old position.
        foreach (var (pos, team, health, entity) in
                 SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>>()
                          .WithNone<Untargetable>().WithEntityAccess())
        {
            if (health.ValueRO.IsDead) continue;
            others.Add(new Other
            {
                Entity = entity,
                SpawnSequence = spawnLookup.HasComponent(entity) ? spawnLookup[entity].Value : 0,
                Position = pos.ValueRO.Value,
                Team = team.ValueRO.Id,
                Flying = flightLookup.HasComponent(entity) && flightLookup[entity].IsFlying,
                IsObjective = objectiveLookup.HasComponent(entity),
            });
        }
        // Scans that keep the first best match therefore break ties toward the lowest spawn
        // sequence, then the lowest x, then the lowest y.
        others.Sort(); // ascending in (spawn, x, y)

        // Without a SpawnCounter singleton, BombRun, LobSpawn and ThrowSpawn do nothing, because
        // they need fresh sequence numbers.
        bool spawnCountExists = SystemAPI.HasSingleton<SpawnCounter>();
        var counterEntity = spawnCountExists
            ? SystemAPI.GetSingletonEntity<SpawnCounter>()
            : Entity.Null;
        // Works on a local copy so that every spawn this tick draws consecutive numbers from Next.
        // The copy is stored back after the loop.
        SpawnCounter spawnCounter = spawnCountExists
            ? SystemAPI.GetComponent<SpawnCounter>(counterEntity)
            : new SpawnCounter();

        // Projectile entities exist only when this buffer plays back at the end of the fixed step.
        // No later caster in this loop can see them.
        var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
            .CreateCommandBuffer(state.WorldUnmanaged);
        // Allies already moved by a blink this tick, so that two blinkers cannot move the same
        // ally twice.
        var blinked = new NativeHashSet<Entity>(8, Allocator.Temp);

        for (int i = 0; i < acting.Length; i++)
        {
            Entity user = acting[i].Entity;
            UnitAbility ability = abilityLookup[user];
            AbilityState abilityState = stateLookup[user];
            TeamID team = teamLookup[user].Id;
            fp2 userPos = posLookup[user].Value;
            // 0 means the caster has no owner; otherwise the value is the slot plus one (slot 2
            // gives 3).
            byte ownerPlusOne = ownerLookup.HasComponent(user)
                ? (byte)(ownerLookup[user].Slot + 1) : (byte)0;
            bool disarmed = StatusEffects.IsDisarmed(user, ref statusLookup);
            // Team 0 faces +x and every other team faces −x. Blink offsets, lob picks and throw
            // offsets use this sign.
            fp facing = team == 0 ? fp.FromFloat(1f) : fp.FromFloat(-1f);
            // True when the cooldown has reached zero or below and the caster is not disarmed.
            // Every cooldown-based branch casts only when this is true. BombRun ignores it, and
            // GrowingField checks disarmed on its own.
            bool onCooldown = abilityState.CooldownRemaining.Raw <= 0 && !disarmed;

            switch (ability.Type)
            {
                case AbilityType.BlinkAllyBack:
                    {
                        if (!onCooldown) break;
                        fp radiusSq = ability.Radius * ability.Radius;
                        // The starting ratio of 2 is above any full shield ratio, so the StopGap
                        // filter alone decides eligibility.
                        int best = -1; fp bestRatio = fp.FromFloat(2f);
                        for (int j = 0; j < others.Length; j++)
                        {
                            var other = others[j];
                            if (other.Entity == user || other.Team != team
                                || other.IsObjective || blinked.Contains(other.Entity)) continue;
                            if (fp2.DistanceSq(userPos, other.Position) > radiusSq) continue;
                            UnitHealth oh = healthLookup[other.Entity];
                            // Allies without shields are skipped, which also keeps the ratio below
                            // from dividing by zero.
                            if (oh.ShieldMax.Raw <= 0) continue;
                            fp ratio = oh.ShieldCurrent / oh.ShieldMax;
                            // The ally must be at or under StopGap, and only a strictly lower
                            // ratio replaces the current best. On ties the earlier snapshot entry
                            // wins.
                            if (ratio > ability.StopGap || ratio >= bestRatio) continue;
                            best = j; bestRatio = ratio;
                        }
                        if (best < 0) break;
                        Other target = others[best];
                        // Moves the ally Magnitude units against its team's facing, with y
                        // unchanged. For team 0, Magnitude 3 moves an ally at x=10 to x=7.
                        fp2 newPos = target.Position
                                   + new fp2(facing * fp.FromFloat(-1f) * ability.Magnitude, fp.zero);

                        // SimPosition is the source of truth; LocalTransform is a cache for
                        // rendering — written so the change is visible this same tick.
                        SystemAPI.SetComponent(target.Entity, new SimPosition { Value = newPos });
                        // Only x and z of the render transform are replaced; its height is kept.
                        var targetTransform = SystemAPI.GetComponent<LocalTransform>(target.Entity);
                        float2 newPosFloat = newPos.ToFloat2();
                        targetTransform.Position = new float3(newPosFloat.x, targetTransform.Position.y, newPosFloat.y);
                        SystemAPI.SetComponent(target.Entity, targetTransform);

                        blinked.Add(target.Entity);
                        // Records one target for the caster's unit type.
                        if (hasStats && typeIdLookup.HasComponent(user))
                            UnitStatCells.AddTargets(stats, team, typeIdLookup[user].Value, 1);
                        // Cooldown restarts only when an ally was actually moved. With no eligible
                        // ally the branch breaks early and the ability stays ready.
                        abilityState.CooldownRemaining = ability.Cooldown;
                        stateLookup[user] = abilityState;
                    }
                    break;

                case AbilityType.PopPulse:
                    {
                        if (!onCooldown) break;
                        fp radiusSq = ability.Radius * ability.Radius;

                        // The pulse fires only if at least one enemy inside the radius carries
                        // Marked. The loop stops at the first one found.
                        bool anyMarked = false;
                        for (int j = 0; j < others.Length && !anyMarked; j++)
                        {
                            var other = others[j];
                            if (other.Team == team || other.IsObjective
                                || !statusLookup.HasBuffer(other.Entity)) continue;
                            if (fp2.DistanceSq(userPos, other.Position) > radiusSq) continue;
                            var statuses = statusLookup[other.Entity];
                            for (int s = 0; s < statuses.Length; s++)
                            {
                                if (statuses[s].Type != StatusEffectType.Marked) continue;
                                anyMarked = true;
                                break;
                            }
                        }
                        if (!anyMarked) break;

                        // Counts only enemies whose Marked was consumed; base burst hits are not
                        // counted.
                        int damaged = 0;
                        for (int j = 0; j < others.Length; j++)
                        {
                            var other = others[j];
                            if (other.Team == team || other.IsObjective) continue;
                            if (fp2.DistanceSq(userPos, other.Position) > radiusSq) continue;

                            UnitHealth oh = healthLookup[other.Entity];
                            // Armor is computed while Marked is still on the target, before it is
                            // removed below.
                            fp effectiveArmor = StatusEffects.EffectiveArmor(
                                other.Entity, defenseLookup[other.Entity].Armor, ref statusLookup);

                            // Marked consumed first; only its own amount is unmitigated.
                            if (statusLookup.HasBuffer(other.Entity))
                            {
                                var statuses = statusLookup[other.Entity];
                                for (int s = 0; s < statuses.Length; s++)
                                {
                                    if (statuses[s].Type != StatusEffectType.Marked) continue;
                                    ActiveStatusEffect marked = statuses[s];
                                    // Removes one Marked and stops. Breaking right after the
                                    // swap-back removal avoids reading the entry that was moved
                                    // into slot s.
                                    statuses.RemoveAtSwapBack(s);
                                    // The mark's own stored amount is applied with zero armor and
                                    // credited to the mark's applier, not to this caster.
                                    CombatDamage.Apply(ref oh, marked.Magnitude, 1, fp.zero,
                                        marked.OwnerPlusOne, default, DamageCat.Other, default, -1,
                                        marked.PayloadUnit);
                                    damaged++;
                                    break;
                                }
                            }
                            // Base burst (Magnitude 0 => skip).
                            if (ability.Magnitude.Raw > 0)
                                CombatDamage.Apply(ref oh, ability.Magnitude, 1, effectiveArmor,
                                    ownerPlusOne, default, DamageCat.Other);

                            HitRecord.Mark(ref oh, HitKind.Death, default, default);
                            // Health at or below zero marks the unit dead. The value is then
                            // written back through the lookup.
                            if (oh.Current <= fp.zero) oh.IsDead = true;
                            healthLookup[other.Entity] = oh;
                        }

                        if (hasStats && typeIdLookup.HasComponent(user))
                            UnitStatCells.AddTargets(stats, team, typeIdLookup[user].Value, damaged);

                        float2 burstPos = userPos.ToFloat2();
                        // Event at ground level at the caster's position, carrying the pulse
                        // radius.
                        arcEvents.Add(new ArcDetonationEvent
                        {
                            WorldPos = new float3(burstPos.x, 0f, burstPos.y),
                            Radius = ability.Radius.ToFloat(),
                        });

                        abilityState.CooldownRemaining = ability.Cooldown;
                        stateLookup[user] = abilityState;
                    }
                    break;

                case AbilityType.GrowingField:
                    {
                        // This is the squared speed (x² + y²), which matches the squared threshold
                        // below.
                        fp spd = velocityLookup.HasComponent(user)
                            ? velocityLookup[user].Value.x * velocityLookup[user].Value.x
                              + velocityLookup[user].Value.y * velocityLookup[user].Value.y
                            : fp.zero;
                        fp stillSq = fp.FromFloat(StillSpeed) * fp.FromFloat(StillSpeed);
                        // A unit under an active forced move never counts as still, even at low
                        // velocity.
                        bool forced = forcedLookup.HasComponent(user)
                                      && forcedLookup[user].Remaining.Raw > 0;
                        bool isStill = spd <= stillSq && !forced;
                        // Still time grows by the fixed step while still and resets to zero on any
                        // movement. It is capped at Duration.
                        abilityState.StillTime = isStill
                            ? abilityState.StillTime + dt
                            : fp.zero;
                        if (abilityState.StillTime > ability.Duration)
                            abilityState.StillTime = ability.Duration;
                        // Stored before the disarmed check, so still time keeps charging while
                        // disarmed even though nothing is applied.
                        stateLookup[user] = abilityState;

                        if (disarmed) break;
                        // With Duration 0 the field is treated as fully grown at once.
                        fp frac = ability.Duration.Raw > 0
                            ? abilityState.StillTime / ability.Duration : fp.FromFloat(1f);
                        // The width interpolates from Magnitude to StopGap. With Magnitude 1,
                        // StopGap 3, Duration 2 and StillTime 1, frac is 0.5 and the half-width is
                        // 2.
                        fp boxDepth = ability.Magnitude + (ability.StopGap - ability.Magnitude) * frac;

                        fp2 forward = fp2.zero;
                        // The box points toward the combat target when there is one.
                        Entity target = combatLookup.HasComponent(user)
                            ? combatLookup[user].Target : Entity.Null;
                        if (target != Entity.Null && posLookup.HasComponent(target))
                            forward = fp2.Normalize(posLookup[target].Value - userPos);
                        // Falls back to the team facing when there is no target or the direction
                        // comes out zero.
                        if (forward == fp2.zero)
                            forward = new fp2(facing, fp.zero);
                        // A perpendicular to forward. The lateral offset from the centreline is
                        // measured along it.
                        fp2 side = new fp2(fp.zero - forward.y, forward.x);
                        // The box reaches half a unit behind the caster and Radius units ahead.
                        fp boxBack = fp.FromFloat(-0.5f);
                        for (int j = 0; j < others.Length; j++)
                        {
                            var other = others[j];
                            if (other.Team == team || other.IsObjective
                                || other.Flying
                                || !statusLookup.HasBuffer(other.Entity)) continue;
                            fp2 offset = other.Position - userPos;
                            fp along = offset.x * forward.x + offset.y * forward.y;
                            if (along < boxBack || along > ability.Radius) continue;
                            fp lane = offset.x * side.x + offset.y * side.y;
                            // Absolute value, so boxDepth is a half-width on each side.
                            if (lane < fp.zero) lane = fp.zero - lane;
                            if (lane > boxDepth) continue;
                            // Applied every tick to each enemy inside the box; this branch has no
                            // cooldown. Flying units, objectives and units without a status buffer
                            // are skipped.
                            StatusEffects.ApplyApplication(statusLookup[other.Entity], ability.Effect);
                        }
                    }
                    break;

                case AbilityType.BombRun:
                    {
                        // Runs only when the drop flag is set and ignores cooldown and disarm.
                        if (!abilityState.DropPending) break;
                        // Without a counter the flag is left set, so the drop stays pending.
                        if (!spawnCountExists) break;
                        // Clearing the flag before queuing allows one bomb per set flag.
                        abilityState.DropPending = false;
                        stateLookup[user] = abilityState;

                        Entity missile = ecb.CreateEntity();
                        // The bomb falls straight down at DropPos from height 3. It deals
                        // Magnitude as circular area damage with radius StopGap and no falloff,
                        // leaves SpawnUnit behind (stored plus one), and takes the next spawn
                        // sequence.
                        ecb.AddComponent(missile, new InFlightProjectile
                        {
                            Target = Entity.Null,
                            Speed = fp.FromFloat(ThrowSpeed),
                            DamagePerHit = ability.Magnitude,
                            HitCount = 1,
                            Path = FlightPath.Drop,
                            AttackerTeam = team,
                            OwnerPlusOne = ownerPlusOne,
                            Shape = HitShape.Circle,
                            AoeRadius = ability.StopGap,
                            Falloff = DamageFalloff.None,
                            TargetsAir = false,
                            LaunchHeight = 3f,
                            AimHeight = 0f,
                            ElapsedTime = fp.zero,
                            LaunchPos = abilityState.DropPos,
                            AimPos = abilityState.DropPos,
                            TotalFlightTime = fp.FromFloat(BombFallSeconds),
                            LeaveUnitPlusOne = (byte)(ability.SpawnUnit + 1),
                            LeaveSequence = spawnCounter.Next,
                        });
                        spawnCounter.Next++;
                        float2 dropFloat = abilityState.DropPos.ToFloat2();
                        ecb.AddComponent(missile, new SimPosition { Value = abilityState.DropPos });
                        // The starting transform height of 3 matches LaunchHeight.
                        ecb.AddComponent(missile, LocalTransform.FromPosition(dropFloat.x, 3f, dropFloat.y));
                        ecb.AddComponent(missile, new LocalToWorld());
                    }
                    break;

                case AbilityType.Grenade:
                    {
                        if (!onCooldown) break;
                        // Needs combat and attack stats, a target in attack range that has a
                        // position, and a target that is not flying. Otherwise no cast and no
                        // cooldown.
                        if (!combatLookup.HasComponent(user)) break;
                        if (!attackLookup.HasComponent(user)) break;
                        CombatState cs = combatLookup[user];
                        if (cs.Target == Entity.Null || !cs.InAttackRange) break;
                        if (!posLookup.HasComponent(cs.Target)) break;
                        if (flightLookup.HasComponent(cs.Target)
                            && flightLookup[cs.Target].IsFlying) break;

                        fp2 aimPos = posLookup[cs.Target].Value;
                        Entity grenade = ecb.CreateEntity();
                        // Damage is the caster's ground damage scaled by Magnitude: 20 ground
                        // damage with Magnitude 1.5 gives 30. The grenade arcs to the target's
                        // current spot and hits a circle of Radius with diminishing falloff.
                        ecb.AddComponent(grenade, new InFlightProjectile
                        {
                            Target = Entity.Null,
                            Speed = fp.FromFloat(ThrowSpeed),
                            DamagePerHit = attackLookup[user].Ground.Damage * ability.Magnitude,
                            HitCount = 1,
                            Path = FlightPath.Arc,
                            AttackerTeam = team,
                            OwnerPlusOne = ownerPlusOne,
                            Shape = HitShape.Circle,
                            AoeRadius = ability.Radius,
                            Falloff = DamageFalloff.Diminishing,
                            TargetsAir = false,
                            LaunchHeight = 0f,
                            AimHeight = 0f,
                            ElapsedTime = fp.zero,
                            LaunchPos = userPos,
                            AimPos = aimPos,
                            TotalFlightTime = fp2.Length(aimPos - userPos) / fp.FromFloat(ThrowSpeed),
                            OnHit = ability.Effect,
                            Visual = ability.Visual,
                        });
                        float2 grenadeStartFloat = userPos.ToFloat2();
                        ecb.AddComponent(grenade, new SimPosition { Value = userPos });
                        ecb.AddComponent(grenade, LocalTransform.FromPosition(
                            grenadeStartFloat.x, 0f, grenadeStartFloat.y));
                        ecb.AddComponent(grenade, new LocalToWorld());
                        abilityState.CooldownRemaining = ability.Cooldown;
                        stateLookup[user] = abilityState;
                    }
                    break;

                case AbilityType.LobSpawn:
                    {
                        if (!onCooldown) break;
                        if (!spawnCountExists) break;
                        if (!combatLookup.HasComponent(user)) break;
                        CombatState lobCombat = combatLookup[user];
                        if (lobCombat.Target == Entity.Null || !lobCombat.InAttackRange) break;
                        if (!posLookup.HasComponent(lobCombat.Target)) break;

                        // A non-positive Radius means no search: the missile lands at the caster's
                        // own spot with zero flight time.
                        bool noSearch = ability.Radius.Raw <= 0;
                        fp2 aimPos = userPos;

                        // With a search radius, aim at the foremost ground enemy within it
                        // (lower spawn sequence breaks ties).
                        if (ability.Radius.Raw > 0)
                        {
                            fp r2 = ability.Radius * ability.Radius;
                            int best = -1;
                            fp bestX = fp.zero;
                            int bestSeq = 0;
                            for (int j = 0; j < others.Length; j++)
                            {
                                var other = others[j];
                                if (other.Team == team || other.IsObjective || other.Flying) continue;
                                if (fp2.DistanceSq(userPos, other.Position) > r2) continue;
                                // Projects x onto the team facing, so a larger pick is further
                                // ahead for either team.
                                fp pick = other.Position.x * facing;
                                int seq = spawnLookup.HasComponent(other.Entity)
                                    ? spawnLookup[other.Entity].Value : 0;
                                // A strictly further pick wins. On an equal pick, the lower spawn
                                // sequence wins.
                                if (best < 0 || pick.Raw > bestX.Raw
                                    || (pick.Raw == bestX.Raw && seq < bestSeq))
                                {
                                    best = j; bestX = pick; bestSeq = seq;
                                }
                            }
                            if (best < 0) break; // nobody in range: no cast, no cooldown
                            aimPos = others[best].Position;
                        }

                        // The projectile carries no damage. Its payload spawns SpawnUnit on
                        // arrival and uses the next sequence number.
                        Entity missile = ecb.CreateEntity();
                        ecb.AddComponent(missile, new InFlightProjectile
                        {
                            Target = Entity.Null,
                            Speed = fp.FromFloat(ThrowSpeed),
                            DamagePerHit = fp.zero, // no impact damage; the arrival spawns
                            HitCount = 0,
                            Path = FlightPath.Arc,
                            AttackerTeam = team,
                            OwnerPlusOne = ownerPlusOne,
                            Shape = HitShape.Single,
                            AoeRadius = fp.zero,
                            Falloff = DamageFalloff.None,
                            TargetsAir = false,
                            LaunchHeight = 0f,
                            AimHeight = 0f,
                            ElapsedTime = fp.zero,
                            LaunchPos = userPos,
                            AimPos = aimPos,
                            TotalFlightTime = noSearch ? fp.zero
                                : fp2.Length(aimPos - userPos) / fp.FromFloat(ThrowSpeed),
                            HasPayload = true,
                            PayloadUnit = ability.SpawnUnit,
                            PayloadSequence = spawnCounter.Next,
                        });
                        spawnCounter.Next++;
                        float2 lobStart = userPos.ToFloat2();
                        ecb.AddComponent(missile, new SimPosition { Value = userPos });
                        ecb.AddComponent(missile, LocalTransform.FromPosition(
                            lobStart.x, 0f, lobStart.y));
                        ecb.AddComponent(missile, new LocalToWorld());
                        abilityState.CooldownRemaining = ability.Cooldown;
                        stateLookup[user] = abilityState;
                    }
                    break;

                case AbilityType.ThrowSpawn:
                    {
                        if (!onCooldown) break;
                        if (!spawnCountExists) break;

                        fp2 aimPos;
                        // The caster counts as healing when its heal-beam buffer holds at least
                        // one target.
                        bool healing = healBeamLookup.HasBuffer(user) && healBeamLookup[user].Length > 0;
                        // While healing, aim just ahead of the heal target.
                        if (healing)
                        {
                            // Only the first heal target is used. If it has no position, the cast
                            // and cooldown are skipped.
                            Entity healTarget = healBeamLookup[user][0].Target;
                            if (!posLookup.HasComponent(healTarget)) break;
                            // Aims Radius units past the heal target in the team's facing
                            // direction.
                            aimPos = posLookup[healTarget].Value
                                   + new fp2(facing * ability.Radius, fp.zero);
                        }
                        else
                        {
                            // Idle Nurse (no heal beam this tick): aim at the nearest
                            // enemy within trigger range, capped to throw range
                            // (no target → no cast, no cooldown).
                            if (ability.TriggerRange.Raw <= 0) break;
                            fp trigSq = ability.TriggerRange * ability.TriggerRange;
                            int best = -1;
                            // The search starts at the trigger range, so an enemy exactly at that
                            // distance still qualifies. Only strictly closer enemies replace the
                            // best, so ties keep the earlier snapshot entry.
                            fp bestSq = trigSq;
                            for (int j = 0; j < others.Length; j++)
                            {
                                var other = others[j];
                                if (other.Team == team || other.IsObjective) continue;
                                fp d2 = fp2.DistanceSq(userPos, other.Position);
                                if (d2.Raw > trigSq.Raw) continue;
                                if (best < 0 || d2.Raw < bestSq.Raw) { best = j; bestSq = d2; }
                            }
                            if (best < 0) break;
                            fp2 toTarget = others[best].Position - userPos;
                            fp length = fp2.Length(toTarget);
                            // The throw distance is capped at Radius: an enemy 8 away with Radius
                            // 5 gives an aim 5 units along the same direction.
                            fp captured = length < ability.Radius
                                ? length : ability.Radius;
                            // An enemy on the caster's own spot gives a zero vector, so the aim
                            // falls back to the caster's position and avoids dividing by zero.
                            aimPos = length.Raw > 0
                                ? userPos + toTarget * (captured / length) : userPos;
                        }

                        // Fan: Count throws marines in one shot — first along the
                        // aim, each further one rotated by ArcCos/ArcSin (precomputed,
                        // so sin/cos stay out of the sim) so the fan spreads on the
                        // ground. Count 1 (Nurse) = the single throw, no offset.
                        int throws = ability.Count > 1 ? ability.Count : 1;
                        fp2 direction = aimPos - userPos;
                        for (int n = 0; n < throws; n++)
                        {
                            // Each rotation is applied to the previous direction, so throw n is
                            // turned n steps. With Count 3 the throws are at 0, θ and 2θ, all on
                            // one side of the aim.
                            if (n > 0)
                                direction = new fp2(
                                    direction.x * ability.ArcCos - direction.y * ability.ArcSin,
                                    direction.x * ability.ArcSin + direction.y * ability.ArcCos);
                            fp2 throwAim = userPos + direction;
                            Entity missile = ecb.CreateEntity();
                            ecb.AddComponent(missile, new InFlightProjectile
                            {
                                Target = Entity.Null,
                                Speed = fp.FromFloat(ThrowSpeed),
                                DamagePerHit = fp.zero,
                                HitCount = 0,
                                Path = FlightPath.Arc,
                                AttackerTeam = team,
                                OwnerPlusOne = ownerPlusOne,
                                Shape = HitShape.Single,
                                AoeRadius = fp.zero,
                                Falloff = DamageFalloff.None,
                                TargetsAir = false,
                                LaunchHeight = 0f,
                                AimHeight = 0f,
                                ElapsedTime = fp.zero,
                                LaunchPos = userPos,
                                AimPos = throwAim,
                                TotalFlightTime = fp2.Length(throwAim - userPos) / fp.FromFloat(ThrowSpeed),
                                HasPayload = true,
                                PayloadUnit = ability.SpawnUnit,
                                PayloadSequence = spawnCounter.Next,
                            });
                            // Each throw in the fan takes its own sequence number.
                            spawnCounter.Next++;
                            float2 throwStart = userPos.ToFloat2();
                            ecb.AddComponent(missile, new SimPosition { Value = userPos });
                            ecb.AddComponent(missile, LocalTransform.FromPosition(
                                throwStart.x, 0f, throwStart.y));
                            ecb.AddComponent(missile, new LocalToWorld());
                        }
                        // The cooldown restarts once for the whole fan, not once per throw.
                        abilityState.CooldownRemaining = ability.Cooldown;
                        stateLookup[user] = abilityState;
                    }
                    break;
            }
        }

        // Stores the advanced counter so the next tick continues from the last number handed out.
        if (spawnCountExists)
        {
            SystemAPI.SetComponent(counterEntity, spawnCounter);
        }
        // All temporary collections are freed here; the early return at the top frees only the one
        // it created.
        blinked.Dispose();
        others.Dispose();
        acting.Dispose();
    }
}
