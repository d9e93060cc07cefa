/*
 * Runs one fixed-step combat pass for every armed unit. Each step it snapshots living, targetable
 * units into a temporary list, indexes them in a hashed grid and sorts the attackers by
 * SimOrderKey. Each attacker then settles its target, range flag and cooldown, and when ready it
 * either queues an InFlightProjectile through the end-of-fixed-step command buffer or applies
 * damage at once. Instant damage goes through ApplyInstantShape for circles, cones and lines, or
 * through a direct hit followed by ApplyBounceChain. Every hit path shares TryApplyOnHitEffect,
 * Lifesteal and Knock. The snapshot and grid stay fixed for the step while health is read and
 * written live, so hits from earlier attackers are visible to later ones.
 */
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;

    /// <summary>
    /// One step of combat, in FixedStepSimulationSystemGroup.
    ///
    /// Applies aimed area attacks (circle, cone, line) and lightning bounce chains. It also
    /// applies on-hit status effects, thorns and knockback, and runs the spatial-grid target
    /// searches used to pick what to shoot.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [BurstCompile]
    public partial struct CombatSystem : ISystem
    {
        /// <summary>
        /// Side of one square grid cell in world units. The searches scan floor(reach / this) + 1
        /// rings of cells around the searcher, so a reach of 25 gives 2 rings, which is a 5×5 block
        /// of cells.
        /// </summary>
        internal const float GridCellWorldSize = 20f;
        /// <summary>
        /// Caps how far ahead a leading projectile aims. For a target 45 units away and a shot
        /// speed of 15, the raw lead is 3 seconds, which is clamped to 1.5.
        /// </summary>
        const float MaxLeadSeconds = 1.5f;

        /// <summary>Speed of the victim's knockback slide.</summary>
        const float KnockbackSpeed = 20f;

        /// <summary>
        /// Creates one entity that holds all three event buffers, which makes each buffer a
        /// singleton. OnUpdate fetches them with GetSingletonBuffer, which needs exactly one such
        /// buffer to exist.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            Entity entity = state.EntityManager.CreateEntity();
            state.EntityManager.AddBuffer<AttackFiredEvent>(entity);
            state.EntityManager.AddBuffer<ConeLineEffectEvent>(entity);
            state.EntityManager.AddBuffer<LaserTracerEvent>(entity);
        }

        /// <summary>
        /// One combat step. Clears last step's shot events, snapshots every living targetable
        /// unit into a spatial grid, then lets each armed unit (in SimOrderKey order) keep or pick
        /// a target, set CombatState.InAttackRange, count down its cooldown and, when ready, fire:
        /// instant weapons resolve here (single hit, bounce chain, circle, cone, line), flying
        /// weapons launch an InFlightProjectile that ProjectileSystem lands.
        /// </summary>
        public void OnUpdate(ref SystemState state)
        {
            // The buffers are fetched before the match-over check, so the shot events are still
            // cleared on steps where the match has already ended.
            DynamicBuffer<AttackFiredEvent> firedEvents = SystemAPI.GetSingletonBuffer<AttackFiredEvent>();
            DynamicBuffer<ConeLineEffectEvent> coneEvents = SystemAPI.GetSingletonBuffer<ConeLineEffectEvent>();
            DynamicBuffer<LaserTracerEvent> laserEvents = SystemAPI.GetSingletonBuffer<LaserTracerEvent>();
            // The shot events are cleared each step: in batch mode (no listener) they would
            // otherwise grow for the whole match. The tracer and cone events are left to their
            // visual systems, which drain them once a frame, so every step of the frame is drawn.
            firedEvents.Clear();

            // With no MatchState singleton the match counts as ongoing and combat runs.
            if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

            // Fixed-point constants shared by the whole step. cellSize must equal the value used
            // to build the grid below, or the searches would look in the wrong cells.
            fp dt = SimulationConstants.FixedDeltaTime;
            fp one = fp.FromFloat(1f);
            fp cellSize = fp.FromFloat(GridCellWorldSize);

            // Writable because on-hit effects and thorns add entries to status buffers during the
            // step.
            var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
            var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);
            var colliderLookup = SystemAPI.GetComponentLookup<UnitCollider>(true);

            // Snapshot of every living, targetable unit (bases included), in query order.
            var candidates = new NativeList<UnitSnapshot>(Allocator.Temp);
            // Maps an entity to its index in candidates. Any entity missing here was dead or
            // untargetable at snapshot time, and that is how later checks reject it.
            var indexOf = new NativeHashMap<Entity, int>(64, Allocator.Temp);
            // Only the last main base found for each team is kept. These are the fallback
            // objectives when no ObjectiveProgress target is set.
            Entity mainBaseA = Entity.Null, mainBaseB = Entity.Null;
            foreach (var (pos, team, health, seq, flight, defense, entity) in
                     SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>,
                         RefRO<SpawnSequence>, RefRO<UnitFlight>, RefRO<UnitDefense>>()
                     .WithNone<Untargetable>().WithEntityAccess())
            {
                // Dead units never enter the snapshot, but a unit killed later in this step stays
                // in it. That is why later code re-reads live health before dealing damage.
                if (health.ValueRO.IsDead) continue;
                // A grounded flyer can be hit by ground weapons too, as if it were both.
                bool grounded = flight.ValueRO.IsFlying && StatusEffects.IsGrounded(entity, ref statusLookup);
                // The index is taken before Add, so it equals the position the new snapshot takes
                // in the list.
                indexOf[entity] = candidates.Length;
                candidates.Add(new UnitSnapshot
                {
                    Entity = entity,
                    Position = pos.ValueRO.Value,
                    Team = team.ValueRO.Id,
                    SpawnSequence = seq.ValueRO.Value,
                    IsFlying = flight.ValueRO.IsFlying,
                    IsBoth = flight.ValueRO.HitByBoth || grounded,
                    IsCloaked = defense.ValueRO.IsCloaked,
                    DetectedMask = defense.ValueRO.DetectedByMask,
                });
                if (objectiveLookup.HasComponent(entity) && objectiveLookup[entity].IsMainBase)
                {
                    // Any team other than A is stored in the B slot.
                    if (team.ValueRO.Id == TeamID.A) mainBaseA = entity; else mainBaseB = entity;
                }
            }
            // Capacity is at least 1, so a step with no candidates still allocates a valid map.
            var grid = new NativeParallelMultiHashMap<int, int>(math.max(candidates.Length, 1), Allocator.Temp);
            // Each candidate is filed under its hashed cell key. Two cells can share a key, but
            // that only adds extra candidates, which the searches' distance checks then filter
            // out.
            for (int i = 0; i < candidates.Length; i++)
                grid.Add(HashCell(WorldToCell(candidates[i].Position, cellSize)), i);

            // Attackers act in SimOrderKey order, so kills and marks resolve the same everywhere.
            var order = new NativeList<SimOrderKey>(Allocator.Temp);
            // The attackers are every entity with attack stats, a spawn sequence, a position and a
            // CombatState, dead or alive. Dead ones are skipped in the main loop.
            foreach (var (attack, seq, pos, entity) in
                     SystemAPI.Query<RefRO<UnitAttackStats>, RefRO<SpawnSequence>, RefRO<SimPosition>>()
                     .WithAll<CombatState>().WithEntityAccess())
            {
                order.Add(SimOrderKey.Make(seq.ValueRO.Value, pos.ValueRO.Value, entity));
            }
            // Sorting by the key built from spawn sequence, position and entity fixes the
            // resolution order, so who kills first does not depend on query order.
            order.Sort();

            // A missing ObjectiveProgress yields default, whose Initialized is false, so every
            // team falls back to the enemy main base.
            ObjectiveProgress progress = SystemAPI.TryGetSingleton(out ObjectiveProgress p) ? p : default;
            // Writable because each attacker's CombatState is copied out, changed and written back
            // on every exit path of the loop.
            var combatLookup = SystemAPI.GetComponentLookup<CombatState>(false);
            var attackLookup = SystemAPI.GetComponentLookup<UnitAttackStats>(true);
            var posLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
            var velocityLookup = SystemAPI.GetComponentLookup<SimVelocity>(true);
            var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
            // Writable because damage, lifesteal, thorns and suicide all change health in place.
            var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(false);
            var defenseLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
            var tagsLookup = SystemAPI.GetComponentLookup<UnitTags>(true);
            var onHitLookup = SystemAPI.GetComponentLookup<OnHitEffectSource>(true);
            var thornsLookup = SystemAPI.GetComponentLookup<ThornsSource>(true);
            // Writable because Knock overwrites the victim's ForcedMove.
            var forcedLookup = SystemAPI.GetComponentLookup<ForcedMove>(false);
            var siegeLookup = SystemAPI.GetComponentLookup<SiegeState>(true);
            var abilityLookup = SystemAPI.GetComponentLookup<UnitAbility>(true);
            // Writable because a pounce's impact charge spends one attack per shot.
            var abilityStateLookup = SystemAPI.GetComponentLookup<AbilityState>(false);
            var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
            var popperLookup = SystemAPI.GetComponentLookup<MarkPopper>(true);
            var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
            var ownerLookup = SystemAPI.GetComponentLookup<UnitOwner>(true);
            // Bundles the lookups that MarkAndPop needs into one value passed by ref through every
            // hit path. Source is the only writable one.
            var marks = new MarkLookups
            {
                Source = SystemAPI.GetComponentLookup<MarkSource>(false),
                Popper = popperLookup,
                Owner = ownerLookup,
                UnitType = typeLookup,
            };

            // The counter is copied here and advanced by LeaveSequence and SpawnLeftUnit. The copy
            // is written back once at the end of the step.
            bool haveCounter = SystemAPI.TryGetSingletonEntity<SpawnCounter>(out Entity counterEntity);
            SpawnCounter counter = haveCounter ? SystemAPI.GetComponent<SpawnCounter>(counterEntity) : default;
            // The single & makes both calls run, so both out buffers are assigned. haveCatalog is
            // true only when both singletons exist.
            bool haveCatalog = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitCatalogEntry> catalog)
                               & SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitStatOverride> overrides);
            // Commands play back at the end of the fixed-step group, so projectiles created here
            // do not exist until after this system's queries have run.
            var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
                .CreateCommandBuffer(state.WorldUnmanaged);

            for (int k = 0; k < order.Length; k++)
            {
                Entity self = order[k].Entity;
                // An attacker without health or team is skipped with no CombatState write.
                if (!healthLookup.HasComponent(self) || !teamLookup.HasComponent(self)) continue;
                // A unit killed earlier in this same step by an attacker ahead of it in the order
                // also stops here, and its CombatState is left unchanged.
                if (healthLookup[self].IsDead) continue;

                // cs is a copy, and every path below ends with combatLookup[self] = cs so the
                // changes persist.
                CombatState cs = combatLookup[self];
                UnitAttackStats stats = attackLookup[self];
                TeamID team = teamLookup[self].Id;
                fp2 myPos = posLookup[self].Value;
                // A unit with no collider counts as radius 0, so gaps are then measured to its
                // centre.
                fp myRadius = colliderLookup.HasComponent(self) ? fp.FromFloat(colliderLookup[self].Radius) : fp.zero;
                bool selfFlying = flightLookup.HasComponent(self) && flightLookup[self].IsFlying;

                // Status changes to the weapon: percentages summed, then applied once.
                fp rangeMult = one, speedMult = one, damageMult = one;
                bool disarmed = false;
                if (statusLookup.HasBuffer(self))
                {
                    DynamicBuffer<ActiveStatusEffect> effects = statusLookup[self];
                    // Each multiplier is 1 plus the summed percentages. For example, RangePct
                    // effects of -0.3 and -0.2 give a multiplier of 0.5.
                    rangeMult = one + StatusEffects.Sum(effects, StatusEffectType.RangePct);
                    speedMult = one + StatusEffects.Sum(effects, StatusEffectType.AttackSpeedPct);
                    damageMult = one + StatusEffects.Sum(effects, StatusEffectType.DamageDealtPct);
                    disarmed = StatusEffects.IsDisarmed(effects);
                }
                // Range and attack speed are floored at 0.1, which keeps the cooldown division
                // below finite and limits slowing to ten times the base cooldown. Damage is only
                // kept non-negative.
                fp tenth = fp.FromFloat(0.1f);
                if (rangeMult < tenth) rangeMult = tenth;
                if (speedMult < tenth) speedMult = tenth;
                if (damageMult < fp.zero) damageMult = fp.zero;

                // A siege unit only fires once deployed; while mobile it counts as in range at
                // DeployRangeFraction of its reach, so it stops there and SiegeSystem deploys it.
                bool siege = siegeLookup.HasComponent(self);
                // A unit without SiegeState always counts as deployed.
                bool deployed = !siege || siegeLookup[self].Phase == SiegePhase.Deployed;

                // The countdown runs only while positive, so it can end slightly below zero. That
                // overshoot is kept when the next cooldown is added.
                if (cs.CooldownRemaining.Raw > 0) cs.CooldownRemaining -= dt;

                // The team's current objective from ObjectiveProgress is preferred, and the enemy
                // main base is used when progress is uninitialized or unset.
                Entity allowedObjective = team == TeamID.A ? progress.CurrentForTeamA : progress.CurrentForTeamB;
                if (!progress.Initialized || allowedObjective == Entity.Null)
                    allowedObjective = team == TeamID.A ? mainBaseB : mainBaseA;

                // Only the weapon ranges are scaled by the status multiplier; AggroRange keeps its
                // base value in every search.
                UnitAttackStats search = stats;
                search.Ground.Range = stats.Ground.Range * rangeMult;
                search.Air.Range = stats.Air.Range * rangeMult;

                // Target choice: "first in range" preferences, then the held target while it stays
                // valid (an objective is re-searched so units win over buildings), then the search.
                Entity target = Entity.Null;
                // Air-first is checked before ground-first. Both take the search range plus this
                // unit's radius, compared to the target's centre.
                if (stats.AirFirstInRange && stats.Air.CanAttack)
                    target = FindNearestInReach(myPos, team, search.Air.Range + myRadius, true,
                        ref candidates, ref grid, cellSize, ref objectiveLookup);
                if (target == Entity.Null && stats.GroundFirstInRange && stats.Ground.CanAttack)
                    target = FindNearestInReach(myPos, team, search.Ground.Range + myRadius, false,
                        ref candidates, ref grid, cellSize, ref objectiveLookup);
                // The held target survives only if IsStillValid passes. Objectives always fail
                // there, so they are chosen fresh every step.
                if (target == Entity.Null && cs.Target != Entity.Null
                    && IsStillValid(cs.Target, myPos, myRadius, team, search, allowedObjective,
                        ref candidates, ref indexOf, ref healthLookup, ref objectiveLookup, ref colliderLookup))
                    target = cs.Target;
                // The general search runs when no preference hit and the held target was dropped.
                if (target == Entity.Null)
                    target = FindNearestEnemy(myPos, team, search, ref candidates, ref grid, cellSize,
                        ref objectiveLookup, allowedObjective);

                cs.Target = target;
                cs.BaseLocked = target != Entity.Null && objectiveLookup.HasComponent(target);
                // TryGetValue also yields the snapshot index used below. With no target, the range
                // flag and focus ramp reset.
                if (target == Entity.Null || !indexOf.TryGetValue(target, out int targetIdx))
                {
                    cs.Target = Entity.Null;
                    cs.InAttackRange = false;
                    cs.RampTarget = Entity.Null;
                    cs.FocusTime = fp.zero;
                    // A negative cooldown is zeroed while idle, so overshoot is not banked during
                    // a pause.
                    if (cs.CooldownRemaining.Raw < 0) cs.CooldownRemaining = fp.zero;
                    combatLookup[self] = cs;
                    continue;
                }

                UnitSnapshot t = candidates[targetIdx];
                // The weapon follows the target's domain. A unit hit by both, or a grounded flyer,
                // switches to the other weapon when the matching one cannot attack.
                bool useAir = t.IsFlying;
                AttackProfile profile = useAir ? stats.Air : stats.Ground;
                if (t.IsBoth && !profile.CanAttack)
                {
                    useAir = !useAir;
                    profile = useAir ? stats.Air : stats.Ground;
                }
                // The firing range is scaled by status. A siege unit that is not deployed counts
                // as in range at DeployRangeFraction of it.
                fp range = profile.Range * rangeMult;
                fp reach = deployed ? range : range * SiegeRules.DeployRangeFraction;
                fp targetRadius = colliderLookup.HasComponent(target) ? fp.FromFloat(colliderLookup[target].Radius) : fp.zero;
                // This is edge-to-edge distance. With centres 10 apart and radii 1 and 2, the gap
                // is 7, so the unit is in range when reach is at least 7.
                fp gap = fp2.Length(t.Position - myPos) - myRadius - targetRadius;
                cs.InAttackRange = profile.CanAttack && gap <= reach;

                // Focus ramp: time spent on the same target while in reach.
                if (cs.RampTarget != target)
                {
                    cs.RampTarget = target;
                    cs.FocusTime = fp.zero;
                }
                else if (cs.InAttackRange)
                {
                    cs.FocusTime += dt;
                }

                // The cooldown can be ready while out of range; firing then waits until the unit
                // is in range and deployed.
                bool fire = cs.InAttackRange && deployed && !disarmed && cs.CooldownRemaining.Raw <= 0
                            && !healthLookup[target].IsDead;
                if (!fire)
                {
                    // When not firing, a negative cooldown is zeroed and the state is stored
                    // before moving on.
                    if (cs.CooldownRemaining.Raw < 0) cs.CooldownRemaining = fp.zero;
                    combatLookup[self] = cs;
                    continue;
                }

                // The shot's damage: status percentage, focus ramp, and a pounce's impact charge.
                fp damage = profile.Damage * damageMult;
                if (profile.FocusRampPerSecond.Raw > 0)
                {
                    fp ramp = cs.FocusTime * profile.FocusRampPerSecond;
                    if (profile.FocusRampMax.Raw > 0 && ramp > profile.FocusRampMax) ramp = profile.FocusRampMax;
                    damage = damage * (one + ramp);
                }
                // Each shot during the impact window spends one charge, even when ImpactMult is
                // not positive and leaves the damage unchanged.
                if (abilityStateLookup.HasComponent(self) && abilityLookup.HasComponent(self))
                {
                    AbilityState abilityState = abilityStateLookup[self];
                    if (abilityState.ImpactAttacksLeft > 0 && abilityState.ImpactTimeLeft.Raw > 0)
                    {
                        fp impact = abilityLookup[self].ImpactMult;
                        if (impact.Raw > 0) damage = damage * impact;
                        abilityState.ImpactAttacksLeft--;
                        abilityStateLookup[self] = abilityState;
                    }
                }
                // profile is a local copy. Storing the scaled values makes the shape, bounce and
                // projectile paths below use the modified damage and range.
                profile.Damage = damage;
                profile.Range = range;

                // The cooldown keeps its overshoot, so the average rate is exactly the weapon's.
                cs.CooldownRemaining += profile.Cooldown / speedMult;
                if (cs.CooldownRemaining.Raw < 0) cs.CooldownRemaining = fp.zero;

                // One-based unit type; 0 means the shooter has no UnitTypeId.
                byte typePlusOne = typeLookup.HasComponent(self) ? (byte)(typeLookup[self].Value + 1) : (byte)0;
                float shooterHeight = selfFlying ? SimulationConstants.FlyingHeight : 0f;
                // The muzzle uses the shooter's snapshotted position and a flying height when it
                // is airborne.
                float3 muzzle = MuzzlePoint(myPos.ToFloat2(), shooterHeight, myPos, t.Position, profile);
                float2 targetXZ = t.Position.ToFloat2();
                // Ground targets and grounded flyers are aimed at a height of 0.5.
                float targetHeight = t.IsFlying && !StatusEffects.IsGrounded(target, ref statusLookup)
                    ? SimulationConstants.FlyingHeight : 0.5f;
                // A non-instant path with zero speed resolves instantly instead.
                bool flies = profile.Path != FlightPath.Instant && profile.ProjectileSpeed.Raw > 0;

                // A muzzle event goes out for every shot. The matching hit event is added further
                // down only for instant circle, single and bounce hits.
                firedEvents.Add(new AttackFiredEvent
                {
                    WorldPos = muzzle,
                    IsHit = false,
                    Style = profile.TracerStyle,
                    Shape = (byte)profile.Shape,
                    Team = (byte)team,
                    UnitTypePlusOne = typePlusOne,
                    Shot = true,
                    Air = useAir,
                    Weapon = profile.Name,
                });

                // Every LeaveEvery-th shot of a weapon that leaves a unit behind drops one where it
                // lands. SweepIndex counts the shots of weapons that do not sweep.
                bool leave = false;
                // With every = 3, the first two shots raise SweepIndex to 1 and 2, and the third
                // reaches 3, resets it and leaves a unit. Sweeping weapons use SweepIndex for
                // their turns, so they never leave one here.
                if (profile.LeaveUnitPlusOne != 0 && profile.SweepSteps == 0)
                {
                    int every = profile.LeaveEvery > 0 ? profile.LeaveEvery : 1;
                    cs.SweepIndex++;
                    if (cs.SweepIndex >= every)
                    {
                        cs.SweepIndex = 0;
                        leave = true;
                    }
                }
                // The owner seat comes from UnitOwner when present, otherwise from the profile's
                // baked value.
                byte ownerPlusOne = ownerLookup.HasComponent(self) ? (byte)(ownerLookup[self].Slot + 1) : profile.OwnerPlusOne;

                if (flies)
                {
                    // Shots that do not home aim where the target will be, up to MaxLeadSeconds.
                    fp2 aim = t.Position;
                    fp speed = profile.ProjectileSpeed;
                    // Straight shots and targets without velocity aim at the current position.
                    // Otherwise the lead is distance / speed, capped, and the aim point is
                    // advanced by velocity × lead.
                    if (profile.Path != FlightPath.Straight && velocityLookup.HasComponent(target))
                    {
                        fp lead = fp2.Length(t.Position - myPos) / speed;
                        fp maxLead = fp.FromFloat(MaxLeadSeconds);
                        if (lead > maxLead) lead = maxLead;
                        aim = t.Position + velocityLookup[target].Value * lead;
                    }
                    // The on-hit effect is captured at launch. An AirOnly effect is kept only for
                    // air shots.
                    StatusEffectApplication onHit = default;
                    if (onHitLookup.HasComponent(self) && (!onHitLookup[self].AirOnly | useAir))
                        onHit = onHitLookup[self].Effect;
                    // Created through the command buffer, so the shot appears only at playback.
                    Entity shot = ecb.CreateEntity();
                    ecb.AddComponent(shot, new InFlightProjectile
                    {
                        Target = target,
                        Speed = speed,
                        DamagePerHit = damage,
                        HitCount = profile.HitCount,
                        Path = profile.Path,
                        AttackerTeam = team,
                        Shape = profile.Shape,
                        AoeRadius = profile.AoeRadius,
                        Falloff = profile.Falloff,
                        Bonuses = profile.Bonuses,
                        TargetsAir = useAir,
                        LaunchHeight = muzzle.y,
                        AimHeight = targetHeight,
                        MuzzleOffset = muzzle - new float3(myPos.ToFloat2().x, 0f, myPos.ToFloat2().y),
                        ElapsedTime = fp.zero,
                        LaunchPos = myPos,
                        AimPos = aim,
                        TotalFlightTime = fp2.Length(aim - myPos) / speed,
                        LeaveUnitPlusOne = leave ? profile.LeaveUnitPlusOne : (byte)0,
                        LeaveSequence = leave && haveCounter ? counter.Next++ : 0,
                        OnHit = onHit,
                        BounceCount = profile.BounceCount,
                        BounceRange = profile.BounceRange,
                        BounceDamagePct = profile.BounceDamagePct,
                        SkipBlastRadius = profile.SkipBlastRadius,
                        OwnerPlusOne = ownerPlusOne,
                        PopsMarks = popperLookup.HasComponent(self),
                        ShieldDamageMult = profile.ShieldDamageMult,
                        Visual = profile.TracerStyle,
                        UnitTypePlusOne = typePlusOne,
                        Color = profile.TracerColor,
                        WingOffset = profile.WingOffset,
                        WingHeight = profile.WingHeight,
                        PathWidth = profile.PathWidth,
                        PathCycle = profile.PathCycle,
                        ShotPath = profile.ShotPath,
                        Attacker = self,
                    });
                    // The simulation position starts at the shooter's centre while the visual
                    // transform starts at the muzzle. LocalToWorld is added with no value.
                    ecb.AddComponent(shot, new SimPosition { Value = myPos });
                    ecb.AddComponent(shot, LocalTransform.FromPosition(muzzle));
                    ecb.AddComponent(shot, new LocalToWorld());
                }
                else
                {
                    switch (profile.Shape)
                    {
                        case HitShape.Circle:
                            // Circle hits are centred on the target's position, not the shooter's.
                            ApplyInstantShape(myPos, t.Position, profile, team, useAir, self, ref candidates,
                                ref healthLookup, ref defenseLookup, ref tagsLookup, ref onHitLookup, ref statusLookup,
                                ref thornsLookup, ref marks, ref forcedLookup);
                            break;

                        case HitShape.Cone:
                        case HitShape.Line:
                        {
                            // A sweeping weapon turns its aim by the next of its baked turns each shot.
                            fp2 turn = default, nextTurn = default;
                            // With 4 turns and SweepIndex 5, at = 1: turn[1] is used now, turn[2]
                            // is the next, and SweepIndex becomes 2. Negative indices fall back to
                            // 0.
                            if (profile.SweepSteps > 0 && profile.SweepTurns.Length > 0)
                            {
                                int count = profile.SweepTurns.Length;
                                int at = cs.SweepIndex % count;
                                if (at < 0) at = 0;
                                turn = profile.SweepTurns[at];
                                nextTurn = profile.SweepTurns[(at + 1) % count];
                                cs.SweepIndex = (at + 1) % count;
                            }
                            ApplyInstantShape(myPos, t.Position, profile, team, useAir, self, ref candidates,
                                ref healthLookup, ref defenseLookup, ref tagsLookup, ref onHitLookup, ref statusLookup,
                                ref thornsLookup, ref marks, ref forcedLookup, turn);
                            // When the target sits on the shooter, the direction falls back to +X,
                            // matching the fallback in ApplyInstantShape.
                            fp2 aimDir = fp2.Normalize(t.Position - myPos);
                            if (aimDir == fp2.zero) aimDir = new fp2(one, fp.zero);
                            float2 dirNow = RotateBy(aimDir, turn).ToFloat2();
                            float2 dirNext = RotateBy(aimDir, profile.SweepSteps > 0 ? nextTurn : turn).ToFloat2();
                            bool cone = profile.Shape == HitShape.Cone;
                            // The visual gets both the current and the next sweep direction, plus
                            // the effective cooldown as its interval. Range adds LineExtra for
                            // cones and lines alike.
                            coneEvents.Add(new ConeLineEffectEvent
                            {
                                Origin = new float3(myPos.ToFloat2().x, shooterHeight, myPos.ToFloat2().y),
                                Direction = new float3(dirNow.x, 0f, dirNow.y),
                                NextDirection = new float3(dirNext.x, 0f, dirNext.y),
                                Interval = (profile.Cooldown / speedMult).ToFloat(),
                                Range = (profile.Range + profile.LineExtra).ToFloat(),
                                AngleOrWidth = cone ? profile.ShapeAngle.ToFloat() : profile.ShapeWidth.ToFloat(),
                                IsCone = cone,
                                Style = profile.TracerStyle,
                                Drop = 0f,
                                Team = team,
                                Color = profile.TracerColor,
                                Tint = ConeTint(self, ref onHitLookup),
                            });
                            break;
                        }

                        default: // Single and Bounce: one direct hit, then the bounce chain
                        {
                            // A direct hit passes the tag bonus separately as effective minus base
                            // damage, together with the attacker's resolved owner seat.
                            UnitHealth th = healthLookup[target];
                            fp effective = profile.Bonuses.Against(target, damage, ref tagsLookup);
                            // The pool is sampled before and after, so lifesteal heals on what the
                            // hit actually removed.
                            fp preHp = CombatDamage.Pool(th);
                            CombatDamage.Apply(ref th, effective, profile.HitCount,
                                StatusEffects.EffectiveArmor(target, defenseLookup[target].Armor, ref statusLookup),
                                ownerPlusOne, profile.ShieldDamageMult, 0, default, -1, profile.UnitPlusOne, effective - damage);
                            // The hit is recorded as melee when the edge gap is within
                            // HitRecord.MeleeRange, and as direct otherwise.
                            HitRecord.Mark(ref th, gap <= fp.FromFloat(HitRecord.MeleeRange) ? HitKind.Melee : HitKind.Direct,
                                myPos.ToFloat2(), targetXZ);
                            // Death is flagged here when health reaches zero or below, so later
                            // attackers in this step skip the unit.
                            if (th.Current <= fp.zero) th.IsDead = true;
                            healthLookup[target] = th;

                            Lifesteal(self, preHp - CombatDamage.Pool(th), profile.LifestealPct, ref healthLookup);

                            // Direct hits may be pricked by thorns, subject to the 2.5-unit
                            // centre-distance check inside TryApplyOnHitEffect.
                            TryApplyOnHitEffect(self, target, ref onHitLookup, ref statusLookup, ref thornsLookup,
                                ref marks, ref healthLookup, ref defenseLookup, myPos, t.Position,
                                thornsCanPrick: true, targetIsFlying: t.IsFlying, ownerPlusOne, profile.UnitPlusOne);
                            Knock(target, myPos, t.Position, self, profile.Knockback, ref forcedLookup);

                            // A beam is drawn when the weapon has a tracer style, and always for
                            // bounce weapons.
                            if (profile.TracerStyle != 0 || profile.Shape == HitShape.Bounce)
                            {
                                laserEvents.Add(new LaserTracerEvent
                                {
                                    From = muzzle,
                                    To = new float3(targetXZ.x, targetHeight, targetXZ.y),
                                    Team = team,
                                    Style = profile.TracerStyle,
                                    ShotPath = profile.ShotPath,
                                    PathWidth = profile.PathWidth,
                                    PathCycle = profile.PathCycle,
                                    Rhythm = profile.Rhythm,
                                    Color = profile.TracerColor,
                                });
                            }
                            // The chain starts from the primary target's snapshot position, with
                            // the already-scaled damage.
                            if (profile.Shape == HitShape.Bounce && profile.BounceCount > 0)
                            {
                                ApplyBounceChain(self, target, t.Position, team, useAir, profile, ref candidates,
                                    ref healthLookup, ref defenseLookup, ref tagsLookup, ref onHitLookup, ref statusLookup,
                                    ref thornsLookup, ref marks, ref forcedLookup, laserEvents);
                            }
                            break;
                        }
                    }

                    // A hit at the target; a cone or a line has only its muzzle event.
                    if (profile.Shape != HitShape.Cone && profile.Shape != HitShape.Line)
                    {
                        // The hit event is placed at the target's point at its aim height.
                        firedEvents.Add(new AttackFiredEvent
                        {
                            WorldPos = new float3(targetXZ.x, targetHeight, targetXZ.y),
                            IsHit = true,
                            Style = profile.TracerStyle,
                            Shape = (byte)profile.Shape,
                            Team = (byte)team,
                            UnitTypePlusOne = typePlusOne,
                            Air = useAir,
                            Weapon = profile.Name,
                        });
                    }

                    // A left unit is spawned only when the catalog, overrides and counter all
                    // exist. LeaveUnitPlusOne - 1 gives the catalog index.
                    if (leave && haveCatalog && haveCounter)
                        SpawnLeftUnit(ref ecb, catalog, overrides, (byte)(profile.LeaveUnitPlusOne - 1), team,
                            t.Position, ownerPlusOne, ref counter);
                }

                // A weapon that retargets after each hit drops its target, so the next step searches.
                if (profile.RetargetAfterHit) cs.Target = Entity.Null;
                // The state is written back before the suicide check, so the cooldown and target
                // persist on the dead wielder.
                combatLookup[self] = cs;

                // A suicide weapon spends its wielder.
                if (profile.SuicideOnAttack)
                {
                    // Death applies at once through the live lookup, so later attackers in this
                    // step treat the wielder as dead.
                    UnitHealth mine = healthLookup[self];
                    mine.Current = fp.zero;
                    mine.IsDead = true;
                    mine.LastHitKind = (byte)HitKind.Death;
                    healthLookup[self] = mine;
                }
            }

            // Left-unit spawns advanced the counter copy, and without this write-back their
            // sequence numbers would repeat next step.
            if (haveCounter) SystemAPI.SetComponent(counterEntity, counter);
            // All four containers use Allocator.Temp and are released at the end of the step.
            order.Dispose();
            grid.Dispose();
            indexOf.Dispose();
            candidates.Dispose();
        }

        /// <summary>True while a held target is still worth keeping: alive and targetable this step,
        /// not an objective (those are re-searched every step so units win over buildings unless
        /// it is the allowed one and nothing else is near), and within reach of a weapon that can
        /// hit it.</summary>
        static bool IsStillValid(Entity target, fp2 myPos, fp myRadius, TeamID team, UnitAttackStats stats,
                                 Entity allowedObjective, ref NativeList<UnitSnapshot> candidates,
                                 ref NativeHashMap<Entity, int> indexOf, ref ComponentLookup<UnitHealth> healthLookup,
                                 ref ComponentLookup<Objective> objectiveLookup, ref ComponentLookup<UnitCollider> colliderLookup)
        {
            // A target missing from the snapshot was dead or untargetable when the step began.
            if (!indexOf.TryGetValue(target, out int idx)) return false;
            if (healthLookup[target].IsDead) return false;
            UnitSnapshot c = candidates[idx];
            if (c.Team == team) return false;
            // Held objectives always fail, which forces FindNearestEnemy to re-rank them against
            // units every step.
            if (objectiveLookup.HasComponent(target)) return false;
            // Cloaked units stay valid only if their detected mask has the bit for this team's
            // numeric value.
            if (c.IsCloaked && (c.DetectedMask & (1 << (byte)team)) == 0) return false;
            AttackProfile profile = c.IsFlying ? stats.Air : stats.Ground;
            if (c.IsBoth && !profile.CanAttack) profile = c.IsFlying ? stats.Ground : stats.Air;
            if (!profile.CanAttack) return false;
            // The keep range is the larger of aggro range and the weapon's range, and the weapon
            // range passed in is already status-scaled.
            fp reach = stats.AggroRange > profile.Range ? stats.AggroRange : profile.Range;
            fp targetRadius = colliderLookup.HasComponent(target) ? fp.FromFloat(colliderLookup[target].Radius) : fp.zero;
            // Edge-to-edge gap against reach, the same measure the main loop uses for
            // InAttackRange.
            return fp2.Length(c.Position - myPos) - myRadius - targetRadius <= reach;
        }

        /// <summary>Spawns the unit a weapon leaves behind (catalog index unitType) at position.</summary>
        static void SpawnLeftUnit(ref EntityCommandBuffer ecb, DynamicBuffer<UnitCatalogEntry> catalog,
                                  DynamicBuffer<UnitStatOverride> overrides, byte unitType, TeamID team, fp2 position,
                                  byte ownerPlusOne, ref SpawnCounter counter)
        {
            // An index outside either buffer, or an entry without an override, spawns nothing.
            if (unitType >= catalog.Length || unitType >= overrides.Length) return;
            UnitStatOverride ov = overrides[unitType];
            if (!ov.HasOverride) return;
            // The spawn goes through the command buffer and advances the shared counter by ref.
            UnitSpawnUtil.SpawnUnit(ref ecb, catalog[unitType].Prefab, unitType, true, ov,
                ov.Flight.IsFlying ? SimulationConstants.FlyingHeight : 0f, team, position, ref counter,
                ov.Attack, default(UnitAbility), default(StatusEffectApplication), default(fp), ownerPlusOne, true);
        }

        /// <summary>One round of an aimed area attack. A circle is centred on targetPos. For a
        /// cone or a line, the direction is the attacker→target line turned by the spray offset,
        /// and reach is measured from the origin. For a line, CloseRadius also opens a disc at the
        /// firer's own feet. Damage scales with the profile's falloff.</summary>
        static void ApplyInstantShape(fp2 attackerPos, fp2 targetPos, AttackProfile profile,
                                      TeamID attackerTeam, bool targetsAir, Entity attacker,
                                      ref NativeList<UnitSnapshot> candidates,
                                      ref ComponentLookup<UnitHealth> healthLookup,
                                      ref ComponentLookup<UnitDefense> defenseLookup,
                                      ref ComponentLookup<UnitTags> tagsLookup,
                                      ref ComponentLookup<OnHitEffectSource> onHitLookup,
                                      ref BufferLookup<ActiveStatusEffect> statusLookup,
                                      ref ComponentLookup<ThornsSource> thornsLookup,
                                      ref MarkLookups marks,
                                      ref ComponentLookup<ForcedMove> forcedLookup,
                                      fp2 turn = default)
        {
            // aim runs from the firer to the target; its length decides whether a direction
            // exists.
            fp2 aim = targetPos - attackerPos;
            fp aimLen = fp2.Length(aim);
            // When the aim point sits on the origin, the direction falls back to +X.
            fp2 dir = aimLen.Raw > 0 ? new fp2(aim.x / aimLen, aim.y / aimLen) : new fp2(fp.FromFloat(1f), fp.zero);
            // The default turn of (0,0) leaves dir unchanged.
            dir = RotateBy(dir, turn);
            // A cone's reach includes LineExtra here, while a line adds LineExtra in its own test
            // below.
            fp coneLimit = profile.Range + (profile.Shape == HitShape.Cone ? profile.LineExtra : fp.zero);
            fp maxDistSq = coneLimit * coneLimit;
            fp aoeRadiusSq = profile.AoeRadius * profile.AoeRadius;
            // Half the line width, squared in the lateral test so no square root is taken.
            fp halfWidth = profile.ShapeWidth * fp.FromFloat(0.5f);    // compared squared, without sqrt
            bool anyMark = false;

            // A linear scan over every candidate rather than the grid, so the shape's size is not
            // limited by the cell rings.
            for (int i = 0; i < candidates.Length; i++)
            {
                UnitSnapshot c = candidates[i];
                if (c.Team == attackerTeam) continue;
                // The domain must match unless the candidate is hit by both.
                if (c.IsFlying != targetsAir && !c.IsBoth) continue;
                fp2 toTgt = c.Position - attackerPos;
                fp distSq, baseRange;
                switch (profile.Shape)
                {
                    case HitShape.Circle:
                        // Centred on the aim point.
                        distSq = fp2.DistanceSq(c.Position, targetPos);
                        // Squared distances are compared on raw values, so no square root is
                        // needed for circles.
                        if (distSq.Raw > aoeRadiusSq.Raw) continue;
                        baseRange = profile.AoeRadius; break;
                    case HitShape.Cone:
                        distSq = fp2.DistanceSq(c.Position, attackerPos);
                        if (distSq.Raw > maxDistSq.Raw) continue;
                        // A unit standing exactly on the origin skips the angle test and is always
                        // inside the cone.
                        fp coneDist = fp.Sqrt(distSq);
                        if (coneDist.Raw > 0)
                        {
                            fp2 towards = new fp2(toTgt.x / coneDist, toTgt.y / coneDist);
                            // This compares the cosine of the angle off the aim with the cosine of
                            // the half-angle. With a 30° half-angle (cos ≈ 0.866), a unit 45° off
                            // (≈ 0.707) is excluded.
                            if ((towards.x * dir.x + towards.y * dir.y).Raw < profile.ConeCosHalfAngle.Raw) continue;
                        }
                        baseRange = coneLimit; break;
                    default: // HitShape.Line
                        // Along/perpendicular decomposition against the aim direction.
                        fp along = toTgt.x * dir.x + toTgt.y * dir.y;
                        // Inside CloseRadius a unit is hit regardless of direction, even behind
                        // the firer. Outside it, the unit must lie ahead within length and within
                        // half-width sideways.
                        if (!(profile.CloseRadius.Raw > 0 &&
                              fp2.DistanceSq(c.Position, attackerPos).Raw <= (profile.CloseRadius * profile.CloseRadius).Raw))
                        {
                            if (along.Raw < 0 || along.Raw > (profile.Range + profile.LineExtra).Raw) continue;
                            fp2 lateral = toTgt - dir * along;
                            if ((lateral.x * lateral.x + lateral.y * lateral.y).Raw > (halfWidth * halfWidth).Raw) continue;
                        }
                        // Falloff for lines uses distance along the aim. Squaring keeps a unit
                        // behind the firer inside the close disc positive.
                        distSq = along * along;
                        baseRange = profile.Range + profile.LineExtra; break;
                }

                // Candidates killed earlier in this step or this round are skipped.
                UnitHealth health = healthLookup[c.Entity];
                if (health.IsDead) continue;
                // For example, base 20 raised to 30 by tags at falloff 0.5 deals 15, of which 5 is
                // reported as bonus.
                fp effectiveBase = profile.Bonuses.Against(c.Entity, profile.Damage, ref tagsLookup);

                fp damageMult = CombatDamage.FalloffMultiplier(distSq, baseRange, profile.Falloff);
                fp finalDamage = effectiveBase * damageMult;
                fp bonusDmg = (effectiveBase - profile.Damage) * damageMult;

                // Area hits use the profile's baked owner seat.
                CombatDamage.Apply(ref health, finalDamage, profile.HitCount, StatusEffects.EffectiveArmor(c.Entity, defenseLookup[c.Entity].Armor, ref statusLookup), profile.OwnerPlusOne, profile.ShieldDamageMult, 0, default, -1, profile.UnitPlusOne, bonusDmg);
                HitRecord.Mark(ref health, profile.Shape == HitShape.Circle ? HitKind.Blast : profile.Shape == HitShape.Cone ? HitKind.Cone : HitKind.Line,
                    attackerPos.ToFloat2(), c.Position.ToFloat2());
                if (health.Current <= fp.zero) health.IsDead = true;
                healthLookup[c.Entity] = health;

                // MarksAll is passed as holdMarkCooldown, and any hit that counted for marks is
                // remembered.
                if (TryApplyOnHitEffect(attacker, c.Entity, ref onHitLookup, ref statusLookup, ref thornsLookup,
                        ref marks, ref healthLookup, ref defenseLookup, attackerPos, c.Position,
                        thornsCanPrick: true, targetIsFlying: c.IsFlying, profile.OwnerPlusOne, profile.UnitPlusOne, profile.MarksAll)) anyMark = true;
                Knock(c.Entity, attackerPos, c.Position, attacker, profile.Knockback, ref forcedLookup);
            }

            // The mark wait starts once after the whole round, not for every unit hit.
            if (profile.MarksAll && anyMark)
                MarkAndPop.StartMarkWait(attacker, ref marks);
        }

        /// <summary>A unit vector turned by a sine/cosine pair (the per-round spray offset).</summary>
        static fp2 RotateBy(fp2 v, fp2 turn)
        {
            // A zero pair means no turn, which keeps default arguments from collapsing the vector.
            if (turn.x.Raw == 0 && turn.y.Raw == 0) return v;
            // This is complex multiplication with turn.x as cosine and turn.y as sine. A turn of
            // (0,1) rotates (1,0) to (0,1).
            return new fp2(v.x * turn.x - v.y * turn.y, v.x * turn.y + v.y * turn.x);
        }

        /// <summary>Sends the victim sliding AWAY from the point it was hit, `distance` of travel.
        /// Ignored when the distance is not positive or the victim has no ForcedMove.</summary>
        static void Knock(Entity victim, fp2 from, fp2 victimPos, Entity source, fp distance,
                          ref ComponentLookup<ForcedMove> forcedLookup)
        {
            // A victim without ForcedMove, or a non-positive distance, is left untouched.
            if (distance.Raw <= 0 || !forcedLookup.HasComponent(victim)) return;
            fp2 diff = victimPos - from;
            fp len = fp2.Length(diff);
            // Coincident positions push along +X so the direction is never zero.
            fp2 dir = len.Raw > 0 ? new fp2(diff.x / len, diff.y / len) : new fp2(fp.FromFloat(1f), fp.zero);
            // Any existing forced move on the victim is replaced, not combined.
            forcedLookup[victim] = new ForcedMove
            {
                Direction = dir,
                Remaining = distance,
                Speed = fp.FromFloat(KnockbackSpeed),
                Source = source,
                Kind = ForcedMoveKind.Push     // knockback
            };
        }

        /// <summary>Tint for a cone/line effect, taken from the attacker's on-hit status:
        /// 1 for Derez, 2 for Poison, otherwise 0.</summary>
        static byte ConeTint(Entity attacker, ref ComponentLookup<OnHitEffectSource> onHitLookup)
        {
            // Derez is checked first, so an attacker carrying both Derez and Poison gives 1.
            if (!onHitLookup.HasComponent(attacker)) return 0;
            StatusEffectApplication effect = onHitLookup[attacker].Effect;
            if (effect.Type1 == StatusEffectType.Derez || effect.Type2 == StatusEffectType.Derez) return 1;
            if (effect.Type1 == StatusEffectType.Poison || effect.Type2 == StatusEffectType.Poison) return 2;
            return 0;
        }

        /// <summary>Applies the attacker's on-hit status effect (as its seat ownerPlusOne and unit type
        /// unitPlusOne, one-based) and the target's thorns. Returns
        /// whether the hit counted toward the attacker's mark. thornsCanPrick: only hits from
        /// within 2.5 units can be pricked by melee thorns.</summary>
        static bool TryApplyOnHitEffect(Entity attacker, Entity target,
                                        ref ComponentLookup<OnHitEffectSource> onHitLookup, ref BufferLookup<ActiveStatusEffect> statusLookup,
                                        ref ComponentLookup<ThornsSource> thornsLookup, ref MarkLookups marks, ref ComponentLookup<UnitHealth> healthLookup, ref ComponentLookup<UnitDefense> defenseLookup,
                                        fp2 attackerPos, fp2 targetPos, bool thornsCanPrick, bool targetIsFlying,
                                        byte ownerPlusOne, byte unitPlusOne, bool holdMarkCooldown = false)
        {
            // The hit charging the attacker's Mark & Pop meter fires on every hit, status-bearing or not.
            bool markHit = MarkAndPop.OnHit(attacker, target, ref marks, ref statusLookup, ref healthLookup, ref defenseLookup, holdMarkCooldown);

            // The status applies only if the target has a status buffer.
            if (onHitLookup.HasComponent(attacker) && statusLookup.HasBuffer(target))
            {
                OnHitEffectSource src = onHitLookup[attacker];
                // The non-short-circuit | keeps an AirOnly effect from landing on non-flying
                // targets.
                if (!src.AirOnly | targetIsFlying)
                    StatusEffects.ApplyApplication(statusLookup[target], src.Effect, ownerPlusOne, unitPlusOne);
            }

            // Thorns status: lands on any hit, or only on melee hits when the unit is flagged so.
            if (thornsLookup.HasComponent(target) && statusLookup.HasBuffer(attacker)
                && (!thornsLookup[target].EffectMeleeOnly
                    || (thornsCanPrick && !(fp2.DistanceSq(attackerPos, targetPos).Raw > (fp.FromFloat(2.5f) * fp.FromFloat(2.5f)).Raw))))
            {
                // The 2.5-unit limit applies only to melee-only thorns, and thornsCanPrick false
                // blocks those entirely.
                StatusEffects.ApplyApplication(statusLookup[attacker], thornsLookup[target].Effect);
            }
            // Damage thorns: a melee hit from within reach takes flat damage back, through the
            // attacker's armor.
            if (thornsCanPrick && thornsLookup.HasComponent(target) && thornsLookup[target].Damage.Raw > 0
                && healthLookup.HasComponent(attacker)
                && fp2.DistanceSq(attackerPos, targetPos).Raw <= (fp.FromFloat(2.5f) * fp.FromFloat(2.5f)).Raw)
            {
                // Damage thorns need thornsCanPrick, a positive damage value, attacker health and
                // centres within 2.5 units.
                UnitHealth attackerHealth = healthLookup[attacker];
                if (!attackerHealth.IsDead)
                {
                    // The attacker takes a single hit of thorn damage through its own effective
                    // armor.
                    CombatDamage.Apply(ref attackerHealth, thornsLookup[target].Damage, 1,
                        StatusEffects.EffectiveArmor(attacker, defenseLookup[attacker].Armor, ref statusLookup),
                        0, default, 4);
                    // The retaliation is recorded as coming from the thorned target toward the
                    // attacker.
                    HitRecord.Mark(ref attackerHealth, HitKind.Retaliation, targetPos.ToFloat2(), attackerPos.ToFloat2());
                    if (attackerHealth.Current <= fp.zero) attackerHealth.IsDead = true;
                    healthLookup[attacker] = attackerHealth;
                }
            }
            // The mark result is returned whether or not any status or thorns applied.
            return markHit;
        }

        /// <summary>Heals a living attacker by pct of what its hit took (the pool's real loss), never above its maximum.</summary>
        static void Lifesteal(Entity attacker, fp dealt, fp pct, ref ComponentLookup<UnitHealth> healthLookup)
        {
            // For example, a pool falling from 100 to 70 with pct 0.2 heals 6, capped at Max.
            if (pct.Raw <= 0 || dealt <= fp.zero || !healthLookup.HasComponent(attacker)) return;
            UnitHealth aHealth = healthLookup[attacker];
            if (aHealth.IsDead) return;
            aHealth.Current += dealt * pct;
            if (aHealth.Current > aHealth.Max) aHealth.Current = aHealth.Max;
            healthLookup[attacker] = aHealth;
        }

        /// <summary>Lightning rebound after the primary strike: up to BounceCount more hops. Each
        /// hop goes to the nearest unvisited enemy within BounceRange of the previous hop. Damage
        /// decays by BounceDamagePct per hop, and no target is hit twice. Every hop emits a
        /// matching laser; the caller emits the primary beam (attacker→first).</summary>
        static void ApplyBounceChain(Entity attacker, Entity firstHit, fp2 fromPos, TeamID attackerTeam,
                                      bool targetsAir, AttackProfile profile,
                                      ref NativeList<UnitSnapshot> candidates,
                                      ref ComponentLookup<UnitHealth> healthLookup, ref ComponentLookup<UnitDefense> defenseLookup, ref ComponentLookup<UnitTags> tagsLookup,
                                      ref ComponentLookup<OnHitEffectSource> onHitLookup,
                                      ref BufferLookup<ActiveStatusEffect> statusLookup,
                                      ref ComponentLookup<ThornsSource> thornsLookup,
                                      ref MarkLookups marks,
                                      ref ComponentLookup<ForcedMove> forcedLookup,
                                      DynamicBuffer<LaserTracerEvent> laserEvents)
        {
            // visited holds the first hit plus at most BounceCount hops, so it never needs to
            // grow.
            NativeList<Entity> visited = new NativeList<Entity>(profile.BounceCount + 1, Allocator.Temp);
            visited.Add(firstHit);
            fp2 prevPos = fromPos;
            fp currentDmg = profile.Damage;                                              // full, not bonus-inclusive
            fp bounceRangeSq = profile.BounceRange * profile.BounceRange;
            // The chain's tracers use a fixed height, 3 for air and 0 for ground, rather than the
            // muzzle height.
            float tracerY = targetsAir ? 3f : 0f;

            for (int b = 1; b <= profile.BounceCount; b++)
            {
                // Decay is applied before the first hop. With Damage 40 and pct 0.5, the hops deal
                // 20, 10, then 5.
                currentDmg *= profile.BounceDamagePct;

                // Nearest unvisited target within BounceRange of prevPos; lowest SpawnSequence wins ties (== FindNearestInReach).
                int bestIdx = -1;
                fp bestDistSq = fp.zero;
                int bestSeq = int.MaxValue;
                // Linear scans over candidates and visited keep the choice independent of grid
                // order.
                for (int i = 0; i < candidates.Length; i++)
                {
                    UnitSnapshot c = candidates[i];
                    if (c.Team == attackerTeam) continue;
                    if (c.IsFlying != targetsAir && !c.IsBoth) continue;
                    bool isVisited = false;
                    for (int v = 0; v < visited.Length; v++)
                    {
                        if (visited[v] == c.Entity) { isVisited = true; break; }
                    }
                    if (isVisited) continue;
                    fp distSq = fp2.DistanceSq(c.Position, prevPos);
                    if (distSq.Raw > bounceRangeSq.Raw) continue;
                    if (bestIdx < 0 || distSq.Raw < bestDistSq.Raw
                        || (distSq.Raw == bestDistSq.Raw && c.SpawnSequence < bestSeq))
                    {
                        bestIdx = i; bestDistSq = distSq; bestSeq = c.SpawnSequence;
                    }
                }
                // With no eligible unit in range the chain ends early.
                if (bestIdx < 0) break;

                UnitSnapshot target = candidates[bestIdx];

                UnitHealth targetHealth = healthLookup[target.Entity];
                // A target already dead still consumes the hop, draws a beam and becomes the next
                // jump point.
                if (!targetHealth.IsDead)
                {
                    // Per-target bonus on the decayed damage.
                    fp effectiveBase = profile.Bonuses.Against(target.Entity, currentDmg, ref tagsLookup);
                    fp bonusDmg = effectiveBase - currentDmg;
                    fp preHp = CombatDamage.Pool(targetHealth);
                    CombatDamage.Apply(ref targetHealth, effectiveBase, profile.HitCount, StatusEffects.EffectiveArmor(target.Entity, defenseLookup[target.Entity].Armor, ref statusLookup), profile.OwnerPlusOne, profile.ShieldDamageMult, 0, default, -1, profile.UnitPlusOne, bonusDmg);
                    HitRecord.Mark(ref targetHealth, HitKind.Bounce, prevPos.ToFloat2(), target.Position.ToFloat2());
                    if (targetHealth.Current <= fp.zero)
                        targetHealth.IsDead = true;
                    healthLookup[target.Entity] = targetHealth;

                    Lifesteal(attacker, preHp - CombatDamage.Pool(targetHealth), profile.LifestealPct, ref healthLookup);

                    // Zero positions and thornsCanPrick false mean bounce hops never take thorn
                    // damage. Thorns status not limited to melee still lands on the attacker.
                    TryApplyOnHitEffect(attacker, target.Entity, ref onHitLookup, ref statusLookup, ref thornsLookup, ref marks, ref healthLookup, ref defenseLookup, fp2.zero, fp2.zero,
                        thornsCanPrick: false, targetIsFlying: targetsAir, profile.OwnerPlusOne, profile.UnitPlusOne);
                    // Knockback is directed away from the previous hop's position.
                    Knock(target.Entity, prevPos, target.Position, attacker, profile.Knockback, ref forcedLookup);
                }

                float2 fromV2 = prevPos.ToFloat2();
                float2 toV2 = target.Position.ToFloat2();
                laserEvents.Add(new LaserTracerEvent
                {
                    From = new float3(fromV2.x, tracerY, fromV2.y),
                    To = new float3(toV2.x, tracerY, toV2.y),
                    Team = attackerTeam,
                    Style = profile.TracerStyle,
                    Color = profile.TracerColor
                });

                visited.Add(target.Entity);
                // The next hop measures from this target, so the chain walks across the field.
                prevPos = target.Position;
            }
            visited.Dispose();
        }

        /// <summary>Muzzle point: the bounding-box centre plus the profile's offsets laid along
        /// the aim direction (the perpendicular lands to the unit's right). The offsets are PER
        /// UNIT (profile-driven).</summary>
        static float3 MuzzlePoint(float2 centreXZ, float centreHeight, fp2 origin, fp2 target,
                                  in AttackProfile profile)
        {
            // Too short an aim vector falls back to forward (0,1).
            float2 toTarget = (target - origin).ToFloat2();
            float dist = math.length(toTarget);
            float2 forward = dist > 0.0001f ? toTarget / dist : new float2(0f, 1f);
            // For a forward of (0,1), right is (1,0).
            float2 right = new float2(forward.y, -forward.x);   // perpendicular to the aim
            float2 muzzleXZ = centreXZ + forward * profile.MuzzleForward + right * profile.MuzzleSide;
            // MuzzleHeight is added to the shooter's centre height.
            return new float3(muzzleXZ.x, centreHeight + profile.MuzzleHeight, muzzleXZ.y);
        }

        // ===== Spatial grid helpers =====

        internal static int2 WorldToCell(fp2 position, fp cellSize)
            => new int2(fp.FloorToInt(position.x / cellSize), fp.FloorToInt(position.y / cellSize));

        /// <summary>
        /// Large multipliers combined by XOR spread the cells; for example, cell (1,0) hashes to
        /// 73856093. Colliding cells only add candidates that the distance checks filter out.
        /// </summary>
        internal static int HashCell(int2 cell) => cell.x * 73856093 ^ cell.y * 19349663;

        /// <summary>Nearest opposite-team unit of the matching domain within `reach`, searching
        /// reach / cellSize + 1 rings of grid cells around this unit's cell.</summary>
        internal static Entity FindNearestInReach(fp2 position, TeamID myTeam, fp reach, bool wantFlying,
                                                  ref NativeList<UnitSnapshot> candidates,
                                                  ref NativeParallelMultiHashMap<int, int> grid, fp cellSize,
                                                  ref ComponentLookup<Objective> objectiveLookup)
        {
            Entity nearest = Entity.Null;
            fp nearestDistSq = fp.zero;
            int nearestSeq = int.MaxValue;
            fp reachSq = reach * reach;
            // One extra ring covers reach that crosses cell borders. A reach of 8 with 20-unit
            // cells gives 1 ring, a 3×3 block.
            int cellRing = fp.FloorToInt(reach / cellSize) + 1;
            int2 myCell = WorldToCell(position, cellSize);

            for (int dy = -cellRing; dy <= cellRing; dy++)
            {
                for (int dx = -cellRing; dx <= cellRing; dx++)
                {
                    int key = HashCell(myCell + new int2(dx, dy));
                    // Cells with no entry are skipped.
                    if (!grid.TryGetFirstValue(key, out int idx, out NativeParallelMultiHashMapIterator<int> iter)) continue;
                    do
                    {
                        UnitSnapshot c = candidates[idx];
                        // Only the exact domain matches here; units hit by both are not treated as
                        // the other domain.
                        if (c.Team == myTeam || c.IsFlying != wantFlying) continue;
                        // Objectives are never picked here.
                        if (objectiveLookup.HasComponent(c.Entity)) continue;
                        if (c.IsCloaked && (c.DetectedMask & (1 << (byte)myTeam)) == 0) continue;
                        fp d = fp2.DistanceSq(position, c.Position);
                        // Reach is compared against centre distance, and the caller has already
                        // added its own radius.
                        if (d > reachSq) continue;
                        // True distance tie-break (low SpawnSequence wins) — deterministic
                        // regardless of the grid/candidate ordering.
                        if (nearest == Entity.Null || d < nearestDistSq
                            || (d == nearestDistSq && c.SpawnSequence < nearestSeq))
                        { nearest = c.Entity; nearestDistSq = d; nearestSeq = c.SpawnSequence; }
                    } while (grid.TryGetNextValue(out idx, ref iter));
                }
            }

            // Returns Entity.Null when nothing qualified.
            return nearest;
        }

        /// <summary>Best opposite-team unit this unit can attack, searched over the grid cells
        /// covering its acquisition range.</summary>
        internal static Entity FindNearestEnemy(fp2 position, TeamID myTeam, UnitAttackStats myStats,
                                                 ref NativeList<UnitSnapshot> candidates,
                                                 ref NativeParallelMultiHashMap<int, int> grid, fp cellSize,
                                                 ref ComponentLookup<Objective> objectiveLookup,
                                                 Entity allowedObjective)
        {
            Entity nearest = Entity.Null;
            fp nearestDistSq = fp.zero;
            int nearestSeq = int.MaxValue;
            // the highest tier wins, then the nearest within it
            int nearestTier = 0;       // 0 objective / 1 other / 2 preferred aircraft
            bool hasNearest = false;

            // The search radius is the largest of aggro range, ground range and air range, so one
            // grid sweep covers both weapons.
            fp acquisitionRange = myStats.AggroRange > myStats.Ground.Range ? myStats.AggroRange : myStats.Ground.Range;
            fp air = myStats.AggroRange > myStats.Air.Range ? myStats.AggroRange : myStats.Air.Range;
            if (air > acquisitionRange) acquisitionRange = air;
            int cellRing = fp.FloorToInt(acquisitionRange / cellSize) + 1;
            int2 myCell = WorldToCell(position, cellSize);

            for (int dy = -cellRing; dy <= cellRing; dy++)
            {
                for (int dx = -cellRing; dx <= cellRing; dx++)
                {
                    int key = HashCell(myCell + new int2(dx, dy));
                    if (!grid.TryGetFirstValue(key, out int idx, out NativeParallelMultiHashMapIterator<int> iter)) continue;
                    do
                    {
                        UnitSnapshot c = candidates[idx];
                        if (c.Team == myTeam) continue;
                        bool objective = objectiveLookup.HasComponent(c.Entity);
                        // Objectives other than the allowed one are never chosen.
                        if (objective && c.Entity != allowedObjective) continue;
                        var cStats = c.IsFlying ? myStats.Air : myStats.Ground;
                        // A unit hit by both is judged by the other weapon when the matching one
                        // cannot attack.
                        if (c.IsBoth && !cStats.CanAttack) cStats = c.IsFlying ? myStats.Ground : myStats.Air;
                        if (!cStats.CanAttack) continue;
                        fp d = fp2.DistanceSq(position, c.Position);
                        // Undetected cloaked units are skipped for this team.
                        if (c.IsCloaked && (c.DetectedMask & (1 << (byte)myTeam)) == 0) continue;
                        // Each candidate is checked against the larger of aggro range and the
                        // range of the weapon that would hit it.
                        fp reach = myStats.AggroRange > cStats.Range ? myStats.AggroRange : cStats.Range;
                        fp reachSq = reach * reach;
                        if (d > reachSq) continue;

                        // preferred aircraft → everything else → objectives
                        int tier = objective ? 0 : (myStats.PreferAir && c.IsFlying ? 2 : 1);
                        bool better;
                        // The higher tier decides first, then the smaller distance, then the lower
                        // spawn sequence.
                        if (!hasNearest)                                             better = true;
                        else if (tier != nearestTier)                                better = tier > nearestTier;
                        else if (d < nearestDistSq)                                  better = true;
                        else if (d == nearestDistSq && c.SpawnSequence < nearestSeq) better = true;   // deterministic tie
                        else                                                         better = false;
                        if (better)
                        { nearest = c.Entity; nearestDistSq = d; nearestSeq = c.SpawnSequence; nearestTier = tier; hasNearest = true; }
                    } while (grid.TryGetNextValue(out idx, ref iter));
                }
            }

            // Returns Entity.Null when no enemy is in reach.
            return nearest;
        }
    }
