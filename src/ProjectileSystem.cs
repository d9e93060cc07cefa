/*
 * Advances every in-flight projectile by one fixed simulation step and resolves the ones that
 * arrive. The first pass moves each shot, mirrors its position into the LocalTransform and
 * collects arrivals as ShotOrderKey values. These are sorted so resolution does not depend on
 * query iteration order. The second pass snapshots every living, targetable unit once as a sorted
 * AoeCandidate list, which ApplySplash, ApplyBounce and ApplyBounceBlast all scan; damage goes
 * through DamageCandidate or CombatDamage.Apply into the shared health lookup. Unit spawns and
 * shot destruction are queued on the end-of-fixed-step command buffer, so they take effect only
 * after this update.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[BurstCompile]
public partial struct ProjectileSystem : ISystem
{
    /// <summary>
    /// A homing straight shot counts as arrived once its remaining distance is no more than one
    /// step plus this radius.
    /// </summary>
    private const float ImpactRadius = 0.3f;
    /// <summary>
    /// Fixed-path shots with a positive flight time shorter than this are stretched to it; for
    /// example, 0.1 seconds becomes 0.15, while a zero flight time is left alone.
    /// </summary>
    private const float MinFlightSeconds = 0.15f;
    /// <summary>
    /// Missile speed rises linearly over this span; at 0.25 seconds the multiplier is 0.35 + 0.65 *
    /// 0.5 = 0.675 of full speed.
    /// </summary>
    private const float RampUpSeconds = 0.5f;
    /// <summary>
    /// The fraction of full speed a missile has at launch, the start of the RampUpSeconds ramp.
    /// </summary>
    private const float StartSpeedFraction = 0.35f;
    private const float StraightLaunchKick = 0.3f;
    private const byte MissileStyle = 2;
    private const float FlyingShooterHeight = 1.5f;
    private const float MissileAirDrop = 0.6f;
    private const float MissileGroundLift = 0.22f;
    private const float MissileGroundLiftMin = 0.8f;
    private const float MissileGroundLiftMax = 2.2f;
    /// <summary>
    /// Caps the arc peak, computed as min(4, 1 + span / 4); an 8-unit throw peaks 3 above the
    /// straight line, and throws of 12 or more peak at 4.
    /// </summary>
    private const float ArcMaxHeight = 4f;
    /// <summary>
    /// Both the distance the target may sit from the landing point and still take a single-target
    /// hit, and the search radius for the fallback; it is compared squared as 2.25.
    /// </summary>
    private const float SingleTargetTolerance = 1.5f;

    // Per-owner shooting accounting: charge a shot to its owner's PlayerMatchStat as landed or wasted.
    private static void CountShot(bool have, ref DynamicBuffer<PlayerMatchStat> stats, byte ownerPlusOne, bool wasted)
    {
        // Owners are one-based so that zero means no owner; owner 3 maps to stats[2]. A missing
        // buffer or an index past its length drops the count silently.
        if (!have || ownerPlusOne == 0 || ownerPlusOne > stats.Length) return;
        // The element is a struct copy, so the modified value must be written back below or the
        // count is lost.
        PlayerMatchStat s = stats[ownerPlusOne - 1];
        if (wasted) s.ShotsWasted += 1; else s.ShotsLanded += 1;
        stats[ownerPlusOne - 1] = s;
    }

    /// <summary>
    /// A per-step snapshot of one living, targetable unit that every area, nearest and bounce scan
    /// reads instead of querying components again.
    /// </summary>
    private struct AoeCandidate : System.IComparable<AoeCandidate>
    {
        public Entity Entity;
        public int SpawnSequence;
        public fp2 Position;
        public TeamID Team;
        public bool IsFlying;
        public bool IsBoth;

        /// <summary>
        /// Orders by spawn sequence, then by raw x, then by raw y; the entity is not compared, so
        /// two units with equal sequence and position compare equal.
        /// </summary>
        public int CompareTo(AoeCandidate other)
        {
            if (SpawnSequence != other.SpawnSequence) return SpawnSequence < other.SpawnSequence ? -1 : 1;
            if (Position.x.Raw != other.Position.x.Raw) return Position.x.Raw < other.Position.x.Raw ? -1 : 1;
            if (Position.y.Raw != other.Position.y.Raw) return Position.y.Raw < other.Position.y.Raw ? -1 : 1;
            return 0;
        }
    }

    /// <summary>
    /// A sort key for shots arriving in the same step; Entity is carried only to find the shot
    /// again and takes no part in the comparison.
    /// </summary>
    private struct ShotOrderKey : System.IComparable<ShotOrderKey>
    {
        public int TargetSeq;
        public int AimX, AimY, X, Y, Elapsed, Owner, Kind, Damage;
        public Entity Entity;

        /// <summary>
        /// TargetSeq is 0 when the shot has no target or the target lacks SpawnSequence, so such
        /// shots sort together, ahead of targets with positive sequences.
        /// </summary>
        public static ShotOrderKey Make(InFlightProjectile shot, fp2 position, ComponentLookup<SpawnSequence> seqLookup, Entity entity)
        {
            return new ShotOrderKey
            {
                TargetSeq = shot.Target != Entity.Null && seqLookup.HasComponent(shot.Target) ? seqLookup[shot.Target].Value : 0,
                AimX = shot.AimPos.x.Raw,
                AimY = shot.AimPos.y.Raw,
                X = position.x.Raw,
                Y = position.y.Raw,
                Elapsed = shot.ElapsedTime.Raw,
                Owner = shot.OwnerPlusOne,
                Kind = shot.UnitTypePlusOne,
                Damage = shot.DamagePerHit.Raw,
                Entity = entity
            };
        }

        /// <summary>
        /// Compares field by field on raw integer values, from target sequence down to damage, so
        /// the order comes only from shot data.
        /// </summary>
        public int CompareTo(ShotOrderKey o)
        {
            if (TargetSeq != o.TargetSeq) return TargetSeq < o.TargetSeq ? -1 : 1;
            if (AimX != o.AimX) return AimX < o.AimX ? -1 : 1;
            if (AimY != o.AimY) return AimY < o.AimY ? -1 : 1;
            if (X != o.X) return X < o.X ? -1 : 1;
            if (Y != o.Y) return Y < o.Y ? -1 : 1;
            if (Elapsed != o.Elapsed) return Elapsed < o.Elapsed ? -1 : 1;
            if (Owner != o.Owner) return Owner < o.Owner ? -1 : 1;
            if (Kind != o.Kind) return Kind < o.Kind ? -1 : 1;
            if (Damage != o.Damage) return Damage < o.Damage ? -1 : 1;
            return 0;
        }
    }

    /// <summary>
    /// Creates the one entity holding the ArcDetonationEvent buffer; OnUpdate fetches it with
    /// GetSingletonBuffer, which needs exactly one such entity to exist.
    /// </summary>
    public void OnCreate(ref SystemState state)
    {
        Entity arcEventsEntity = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<ArcDetonationEvent>(arcEventsEntity);
    }

    /// <summary>
    /// Moves every shot one step along its path (homing on a live target for Straight shots,
    /// otherwise from LaunchPos to AimPos over TotalFlightTime), then resolves the shots that
    /// arrived in ShotOrderKey order: direct hits, splashes, bounces, payload and left-behind
    /// units, the shot counted as landed or wasted, and the shot destroyed.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        // Without a MatchState singleton the system still runs; only a match flagged over freezes
        // every shot.
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        // The same step size drives both elapsed time and straight-shot travel.
        fp dt = SimulationConstants.FixedDeltaTime;
        var posLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
        // Writable because resolution writes damage; the movement pass only reads it to check
        // whether a homing target is dead.
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(false);
        var seqLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);

        // Move every shot; the ones that arrive this step are resolved below.
        var arrived = new NativeList<ShotOrderKey>(Allocator.Temp);
        // Only entities with an InFlightProjectile, a SimPosition and a LocalTransform move; all
        // three are written back each step.
        foreach (var (shotRef, simPos, transform, entity) in
                 SystemAPI.Query<RefRW<InFlightProjectile>, RefRW<SimPosition>, RefRW<LocalTransform>>().WithEntityAccess())
        {
            // Local copies are edited and then stored in one write per component further down.
            InFlightProjectile shot = shotRef.ValueRO;
            fp2 pos = simPos.ValueRO.Value;
            // Elapsed time advances before movement, so the first step already counts as dt of
            // flight.
            shot.ElapsedTime += dt;
            bool done;
            float height;

            // A Straight shot with zero or negative speed falls through to the fixed-path branch
            // and flies by TotalFlightTime instead.
            if (shot.Path == FlightPath.Straight && shot.Speed.Raw > 0)
            {
                // A straight shot homes on its target's current position while the target lives,
                // then flies on to the last place it saw it. Missiles start slow and reach full
                // speed after RampUpSeconds.
                if (shot.Target != Entity.Null && posLookup.HasComponent(shot.Target)
                    && healthLookup.HasComponent(shot.Target) && !healthLookup[shot.Target].IsDead)
                    shot.AimPos = posLookup[shot.Target].Value;
                // Once the target dies or loses its components, AimPos keeps the last position
                // written, so the shot finishes at that spot.
                fp2 goal = shot.AimPos;
                fp speed = shot.Speed;
                if (shot.Visual == MissileStyle && shot.ElapsedTime < fp.FromFloat(RampUpSeconds))
                {
                    fp start = fp.FromFloat(StartSpeedFraction);
                    // Linear ramp from StartSpeedFraction to 1 as ElapsedTime goes from 0 to
                    // RampUpSeconds; after that the full Speed is used.
                    speed = speed * (start + (fp.FromFloat(1f) - start) * (shot.ElapsedTime / fp.FromFloat(RampUpSeconds)));
                }
                fp step = speed * dt;
                fp2 toGoal = goal - pos;
                fp dist = fp2.Length(toGoal);
                // On arrival the shot snaps to the goal; otherwise dist exceeds step plus
                // ImpactRadius, so it is positive and the division below is defined.
                done = dist <= step + fp.FromFloat(ImpactRadius);
                pos = done ? goal : pos + toGoal * (step / dist);
                // Height follows the share of the path already covered, counted from launch: 6
                // units travelled with 2 still to go gives p = 0.75.
                fp travelled = fp2.Length(pos - shot.LaunchPos);
                fp total = travelled + (done ? fp.zero : dist - step);
                // On arrival the remaining term is zero, so p is 1; a shot that never left its
                // launch point also gets p = 1.
                float p = total.Raw > 0 ? math.saturate(travelled.ToFloat() / total.ToFloat()) : 1f;
                height = math.lerp(shot.LaunchHeight, shot.AimHeight, p);
            }
            else
            {
                // Fixed path from LaunchPos to AimPos; a shot in flight at least MinFlightSeconds
                // unless it was launched with no flight time at all (it lands at once).
                fp total = shot.TotalFlightTime;
                // A TotalFlightTime of zero or less is left as is, so the next line lands such a
                // shot on its first step.
                if (total.Raw > 0 && total < fp.FromFloat(MinFlightSeconds)) total = fp.FromFloat(MinFlightSeconds);
                done = total.Raw <= 0 || shot.ElapsedTime >= total;
                fp t = done ? fp.FromFloat(1f) : shot.ElapsedTime / total;
                // A Drop whose launch and aim points are equal sits at the aim point; every other
                // fixed path moves linearly from LaunchPos to AimPos by t.
                pos = shot.Path == FlightPath.Drop && shot.LaunchPos == shot.AimPos
                    ? shot.AimPos
                    : shot.LaunchPos + (shot.AimPos - shot.LaunchPos) * t;
                float p = t.ToFloat();
                height = math.lerp(shot.LaunchHeight, shot.AimHeight, p);
                if (shot.Path == FlightPath.Arc)
                {
                    // A parabola that peaks mid-flight; short throws arc lower.
                    float span = fp2.Length(shot.AimPos - shot.LaunchPos).ToFloat();
                    float peak = math.min(ArcMaxHeight, 1f + span * 0.25f);
                    // 4 * peak * p * (1 - p) is zero at both ends and equals peak at p = 0.5; with
                    // peak 3, p = 0.25 adds 2.25.
                    height += 4f * peak * p * (1f - p);
                }
            }

            // The updated ElapsedTime and, for homing shots, AimPos are stored before arrival, so
            // the resolution pass reads them from the component.
            shotRef.ValueRW = shot;
            simPos.ValueRW.Value = pos;
            LocalTransform local = transform.ValueRO;
            // Simulation x and y map to world x and z, with the computed height as world y.
            float2 xz = pos.ToFloat2();
            float3 next = new float3(xz.x, height, xz.y);
            float3 moved = next - local.Position;
            // Facing changes only when the shot moved noticeably, so a stalled shot keeps its
            // previous rotation.
            if (math.lengthsq(moved) > 1e-8f)
                local.Rotation = quaternion.LookRotationSafe(moved, math.up());
            local.Position = next;
            transform.ValueRW = local;

            // The key captures the final position, which the resolution pass rebuilds as the
            // impact point.
            if (done) arrived.Add(ShotOrderKey.Make(shot, pos, seqLookup, entity));
        }

        // With nothing arriving, the unit scan and every lookup below are skipped for this step.
        if (arrived.Length == 0)
        {
            arrived.Dispose();
            return;
        }
        // Sorting makes resolution order, and so which shot kills or spends a target first,
        // independent of query order.
        arrived.Sort();

        // Every living, targetable unit, sorted so area scans break ties the same everywhere.
        var statusLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(false);
        // Built once per step, after all movement and before any shot resolves; every resolving
        // shot scans this same list.
        var candidates = new NativeList<AoeCandidate>(Allocator.Temp);
        foreach (var (pos, team, health, flight, entity) in
                 SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>, RefRO<UnitFlight>>()
                 .WithAll<UnitDefense>().WithNone<Untargetable>().WithEntityAccess())
        {
            // Units already dead at this point never enter the list.
            if (health.ValueRO.IsDead) continue;
            // Grounding is checked only for flying units; a grounded flier counts as IsBoth, so
            // shots meant for either ground or air can hit it.
            bool grounded = flight.ValueRO.IsFlying && StatusEffects.IsGrounded(entity, ref statusLookup);
            candidates.Add(new AoeCandidate
            {
                Entity = entity,
                SpawnSequence = seqLookup.HasComponent(entity) ? seqLookup[entity].Value : 0,
                Position = pos.ValueRO.Value,
                Team = team.ValueRO.Id,
                IsFlying = flight.ValueRO.IsFlying,
                IsBoth = flight.ValueRO.HitByBoth || grounded,
            });
        }
        // Candidates sort by spawn sequence, so scans meet units in the same order on every run;
        // the nearest-target ties below rely on this.
        candidates.Sort();

        var shotLookup = SystemAPI.GetComponentLookup<InFlightProjectile>(true);
        var defenseLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
        var tagsLookup = SystemAPI.GetComponentLookup<UnitTags>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        // This buffer comes from the entity created in OnCreate.
        var detonations = SystemAPI.GetSingletonBuffer<ArcDetonationEvent>();
        // Both buffers are optional: without them no fired events are sent and no shot statistics
        // are kept.
        bool haveFired = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<AttackFiredEvent> fired);
        bool haveStats = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<PlayerMatchStat> playerStats);
        // The non-short-circuit & runs both lookups, so both out values are assigned; haveCatalog
        // is true only when both buffers exist.
        bool haveCatalog = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitCatalogEntry> catalog)
                           & SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitStatOverride> overrides);
        // Commands play back at the end of the fixed step, so destroyed shots still exist for the
        // rest of this loop and spawned units are not candidates this step.
        var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
            .CreateCommandBuffer(state.WorldUnmanaged);

        for (int s = 0; s < arrived.Length; s++)
        {
            Entity shotEntity = arrived[s].Entity;
            // The component already holds this step's ElapsedTime and AimPos, written during
            // movement.
            InFlightProjectile shot = shotLookup[shotEntity];
            // Rebuilt from the raw values in the key, so the impact is the exact position the shot
            // reached this step.
            fp2 impact = new fp2(new fp(arrived[s].X), new fp(arrived[s].Y));
            float2 impactXZ = impact.ToFloat2();

            // A payload shot deals no damage and is neither counted nor reported as fired; the
            // left-behind step below still runs for it.
            if (shot.HasPayload)
            {
                // A payload lands as its unit, with the sequence reserved at launch.
                if (haveCatalog && shot.PayloadUnit < catalog.Length && shot.PayloadUnit < overrides.Length
                    && overrides[shot.PayloadUnit].HasOverride)
                {
                    UnitStatOverride ov = UnitSpawnUtil.WithHealthMult(overrides[shot.PayloadUnit], shot.PayloadHealthMult);
                    // A throwaway counter starting at the reserved value gives the spawned unit
                    // that sequence, without drawing from a shared counter.
                    SpawnCounter reserved = new SpawnCounter { Next = shot.PayloadSequence };
                    // Flying units spawn at the flying height and others at ground level, on the
                    // shooter's team at the impact point.
                    UnitSpawnUtil.SpawnUnit(ref ecb, catalog[shot.PayloadUnit].Prefab, shot.PayloadUnit, true, ov,
                        ov.Flight.IsFlying ? SimulationConstants.FlyingHeight : 0f, shot.AttackerTeam, impact,
                        ref reserved, ov.Attack, default(UnitAbility), shot.PayloadOnHit, default(fp), shot.OwnerPlusOne, true);
                }
            }
            else if (shot.DamagePerHit.Raw > 0 && shot.HitCount > 0)
            {
                // landed decides whether the shot is charged as landed or wasted; firstHit and
                // firstPos seed a bounce chain.
                bool landed = false;
                Entity firstHit = Entity.Null;
                fp2 firstPos = impact;
                // A defense component is also required because DamageCandidate reads the target's
                // armor from it.
                bool targetAlive = shot.Target != Entity.Null && healthLookup.HasComponent(shot.Target)
                                   && posLookup.HasComponent(shot.Target) && !healthLookup[shot.Target].IsDead
                                   && defenseLookup.HasComponent(shot.Target);
                switch (shot.Shape)
                {
                    // A circle hits every eligible enemy in AoeRadius with the shot's falloff and
                    // always queues a detonation, even when nothing was hit.
                    case HitShape.Circle:
                        landed = ApplySplash(impact, shot.AoeRadius, shot.AttackerTeam, shot.TargetsAir, shot.DamagePerHit,
                            shot.HitCount, shot.Falloff, false, shot.Bonuses, ref candidates, ref healthLookup,
                            ref defenseLookup, ref tagsLookup, shot.OnHit, ref statusLookup, shot.OwnerPlusOne,
                            shot.ShieldDamageMult, shot.PopsMarks, shot.UnitTypePlusOne, out _, out _);
                        detonations.Add(new ArcDetonationEvent
                        {
                            WorldPos = new float3(impactXZ.x, shot.AimHeight, impactXZ.y),
                            Radius = shot.AoeRadius.ToFloat(),
                        });
                        break;

                    // This branch handles Single, Bounce and any other shape that is not Circle.
                    default:
                    {
                        // Single (and the first strike of a bounce): the target takes it when it is
                        // still where the shot lands; otherwise the nearest enemy at the landing
                        // point does, or nobody.
                        if (targetAlive && fp2.DistanceSq(posLookup[shot.Target].Value, impact).Raw
                            <= (fp.FromFloat(SingleTargetTolerance) * fp.FromFloat(SingleTargetTolerance)).Raw)
                        {
                            firstHit = shot.Target;
                            firstPos = posLookup[shot.Target].Value;
                            // Only the extra from bonuses, withBonus minus base, is passed as the
                            // bonus part of the hit.
                            fp withBonus = shot.Bonuses.Against(firstHit, shot.DamagePerHit, ref tagsLookup);
                            landed = DamageCandidate(firstHit, withBonus, shot.HitCount, ref healthLookup, ref defenseLookup,
                                shot.OnHit, ref statusLookup, HitKind.Projectile, shot.LaunchPos.ToFloat2(), firstPos.ToFloat2(),
                                shot.OwnerPlusOne, shot.ShieldDamageMult, shot.UnitTypePlusOne, withBonus - shot.DamagePerHit);
                            if (shot.PopsMarks) MarkAndPop.Pop(firstHit, ref statusLookup, ref healthLookup);
                        }
                        else
                        {
                            // The fallback runs ApplySplash in nearest-only mode with no falloff,
                            // and its out values become the start of any bounce.
                            landed = ApplySplash(impact, fp.FromFloat(SingleTargetTolerance), shot.AttackerTeam, shot.TargetsAir,
                                shot.DamagePerHit, shot.HitCount, DamageFalloff.None, true, shot.Bonuses, ref candidates,
                                ref healthLookup, ref defenseLookup, ref tagsLookup, shot.OnHit, ref statusLookup,
                                shot.OwnerPlusOne, shot.ShieldDamageMult, shot.PopsMarks, shot.UnitTypePlusOne,
                                out firstHit, out firstPos);
                        }

                        // A bounce chain starts only after the first strike landed, and it starts
                        // from the unit actually struck.
                        if (landed && shot.Shape == HitShape.Bounce && shot.BounceCount > 0)
                        {
                            // A positive SkipBlastRadius turns each hop into an area blast instead
                            // of a single-target strike.
                            if (shot.SkipBlastRadius.Raw > 0)
                                ApplyBounceBlast(firstPos, shot, shot.AimHeight, ref candidates, ref healthLookup,
                                    ref defenseLookup, ref tagsLookup, ref statusLookup, ref detonations);
                            else
                                ApplyBounce(firstHit, firstPos, shot, ref candidates, ref healthLookup,
                                    ref defenseLookup, ref tagsLookup, ref statusLookup);
                        }
                        break;
                    }
                }

                // The shot is charged as wasted when no unit was struck.
                CountShot(haveStats, ref playerStats, shot.OwnerPlusOne, !landed);
                // IsHit is always true here, whether or not the shot struck anyone.
                if (haveFired)
                {
                    fired.Add(new AttackFiredEvent
                    {
                        WorldPos = new float3(impactXZ.x, shot.AimHeight, impactXZ.y),
                        IsHit = true,
                        Style = shot.Visual,
                        Shape = (byte)shot.Shape,
                        Team = (byte)shot.AttackerTeam,
                        UnitTypePlusOne = shot.UnitTypePlusOne,
                        Air = shot.TargetsAir,
                    });
                }
            }

            // A shot that leaves a unit behind drops it where it lands.
            if (shot.LeaveUnitPlusOne != 0 && haveCatalog)
            {
                // LeaveUnitPlusOne is one-based, so 0 means no unit to leave behind and 1 maps to
                // catalog index 0.
                byte unit = (byte)(shot.LeaveUnitPlusOne - 1);
                if (unit < catalog.Length && unit < overrides.Length && overrides[unit].HasOverride)
                {
                    // Unlike a payload, a left-behind unit spawns with no health multiplier and no
                    // on-hit application.
                    UnitStatOverride ov = overrides[unit];
                    SpawnCounter reserved = new SpawnCounter { Next = shot.LeaveSequence };
                    UnitSpawnUtil.SpawnUnit(ref ecb, catalog[unit].Prefab, unit, true, ov,
                        ov.Flight.IsFlying ? SimulationConstants.FlyingHeight : 0f, shot.AttackerTeam, impact,
                        ref reserved, ov.Attack, default(UnitAbility), default(StatusEffectApplication), default(fp),
                        shot.OwnerPlusOne, true);
                }
            }

            // Every shot that arrived is destroyed, including payload shots and shots that dealt
            // no damage.
            ecb.DestroyEntity(shotEntity);
        }

        // Both temporary lists are freed here on the path where shots arrived; the early return
        // frees arrived on its own.
        candidates.Dispose();
        arrived.Dispose();
    }

    /// <summary>
    /// Returns whether any unit was struck, either in nearest-only mode or by damaging every
    /// eligible enemy in range with falloff.
    /// </summary>
    private static bool ApplySplash(
        fp2 center,
        fp radius,
        TeamID attackerTeam,
        bool targetsAir,
        fp damagePerHit,
        int hitCount,
        DamageFalloff falloff,
        // Magic attack: the blast hits ONLY the one enemy nearest the impact point.
        bool singleOnly,
        DamageBonuses bonuses,
        ref NativeList<AoeCandidate> candidates,
        ref ComponentLookup<UnitHealth> healthLookup,
        ref ComponentLookup<UnitDefense> defenseLookup,
        ref ComponentLookup<UnitTags> tagsLookup,
        StatusEffectApplication onHit,
        ref BufferLookup<ActiveStatusEffect> statusLookup,
        byte ownerPlusOne,
        fp shieldMult,
        bool popsMarks,
        byte unitPlusOne,
        out Entity singleHit,
        out fp2 singleHitPos)
    {
        // The out values default to no entity at the origin, so callers can tell when nothing was
        // picked.
        bool hit = false;
        singleHit = Entity.Null;
        singleHitPos = fp2.zero;
        fp radiusSq = radius * radius;

        if (singleOnly)
        {
            int bestIdx = -1;
            fp bestD = fp.zero;
            for (int i = 0; i < candidates.Length; i++)
            {
                AoeCandidate c = candidates[i];
                // Allies are skipped, and so are units whose air or ground layer differs from the
                // shot unless they are IsBoth.
                if (c.Team == attackerTeam) continue;
                if (c.IsFlying != targetsAir && !c.IsBoth) continue;
                fp d = fp2.DistanceSq(c.Position, center);
                // A squared distance equal to the squared radius still counts, so the edge is
                // inclusive.
                if (d.Raw > radiusSq.Raw) continue;
                // Nearest wins, ties go to smaller x and then smaller y, and exact ties keep the
                // earlier candidate, the one with the lower spawn sequence.
                if (bestIdx < 0 || d.Raw < bestD.Raw
                    || (d.Raw == bestD.Raw && (c.Position.x.Raw < candidates[bestIdx].Position.x.Raw
                        || (c.Position.x.Raw == candidates[bestIdx].Position.x.Raw && c.Position.y.Raw < candidates[bestIdx].Position.y.Raw))))
                {
                    bestIdx = i;
                    bestD = d;
                }
            }

            if (bestIdx >= 0)
            {
                Entity pick = candidates[bestIdx].Entity;
                singleHit = pick;
                singleHitPos = candidates[bestIdx].Position;
                fp bonusPerHit = bonuses.Against(pick, damagePerHit, ref tagsLookup);
                // A nearest-only hit is recorded as Magic, drawn from the impact center to the
                // unit.
                hit = DamageCandidate(pick, bonusPerHit, hitCount,
                    ref healthLookup, ref defenseLookup, onHit, ref statusLookup,
                    HitKind.Magic, center.ToFloat2(), candidates[bestIdx].Position.ToFloat2(),
                    ownerPlusOne, shieldMult, unitPlusOne, bonusPerHit - damagePerHit);
                if (hit && popsMarks) MarkAndPop.Pop(pick, ref statusLookup, ref healthLookup);
            }

            return hit;
        }
        // In full-splash mode every eligible enemy within the radius is struck, in candidate
        // order.
        for (int i = 0; i < candidates.Length; i++)
        {
            AoeCandidate c = candidates[i];
            if (c.Team == attackerTeam) continue;
            if (c.IsFlying != targetsAir && !c.IsBoth) continue;
            fp d = fp2.DistanceSq(c.Position, center);
            if (d.Raw > radiusSq.Raw) continue;

            fp bonusPerHit = bonuses.Against(c.Entity, damagePerHit, ref tagsLookup);
            // Falloff comes from the squared distance, and the bonus part is scaled by the same
            // multiplier so it stays in proportion to the damage dealt.
            fp mult = CombatDamage.FalloffMultiplier(d, radius, falloff);
            fp dealt = bonusPerHit * mult;
            fp bonus = (bonusPerHit - damagePerHit) * mult;
            bool h = DamageCandidate(c.Entity, dealt, hitCount, ref healthLookup, ref defenseLookup,
                onHit, ref statusLookup, HitKind.Blast, center.ToFloat2(), c.Position.ToFloat2(),
                ownerPlusOne, shieldMult, unitPlusOne, bonus);
            // Collects a true from any struck unit; since DamageCandidate returns true, one
            // eligible unit is enough.
            hit |= h;
            if (h && popsMarks) MarkAndPop.Pop(c.Entity, ref statusLookup, ref healthLookup);
        }
        return hit;
    }

    /// <summary>
    /// Hops up to BounceCount times from the first struck unit, each time to the nearest enemy
    /// within BounceRange of the last one struck that has not been hit yet.
    /// </summary>
    private static void ApplyBounce(
        Entity firstHit,
        fp2 fromPos,
        InFlightProjectile shot,
        ref NativeList<AoeCandidate> candidates,
        ref ComponentLookup<UnitHealth> healthLookup,
        ref ComponentLookup<UnitDefense> defenseLookup,
        ref ComponentLookup<UnitTags> tagsLookup,
        ref BufferLookup<ActiveStatusEffect> statusLookup)
    {
        // Seeding the set with the first target keeps the chain from ever returning to it.
        var hitSet = new NativeList<Entity>(shot.BounceCount + 1, Allocator.Temp);
        hitSet.Add(firstHit);

        fp2 currentFrom = fromPos;
        fp dmg = shot.DamagePerHit;
        fp bounceRadiusSq = shot.BounceRange * shot.BounceRange;
        for (int b = 0; b < shot.BounceCount; b++)
        {
            // Damage falls before each hop; at 0.5, a 100-damage shot deals 50 and then 25.
            dmg *= shot.BounceDamagePct;
            int bestIdx = -1;
            fp bestDistSq = fp.zero;
            for (int i = 0; i < candidates.Length; i++)
            {
                AoeCandidate c = candidates[i];
                if (c.Team == shot.AttackerTeam) continue;
                if (c.IsFlying != shot.TargetsAir && !c.IsBoth) continue;
                bool alreadyHit = false;
                for (int h = 0; h < hitSet.Length; h++)
                {
                    if (hitSet[h] == c.Entity)
                    {
                        alreadyHit = true;
                        break;
                    }
                }
                // Units already in the chain are skipped; the set holds at most BounceCount + 1
                // entries, so the linear search stays short.
                if (alreadyHit) continue;
                fp ds = fp2.DistanceSq(c.Position, currentFrom);
                if (ds.Raw > bounceRadiusSq.Raw) continue;
                if (bestIdx < 0 || ds.Raw < bestDistSq.Raw
                    || (ds.Raw == bestDistSq.Raw && (c.Position.x.Raw < candidates[bestIdx].Position.x.Raw
                        || (c.Position.x.Raw == candidates[bestIdx].Position.x.Raw && c.Position.y.Raw < candidates[bestIdx].Position.y.Raw))))
                {
                    bestIdx = i;
                    bestDistSq = ds;
                }
            }
            // The chain ends early when no eligible, unhit enemy is within range.
            if (bestIdx < 0) break;

            Entity target = candidates[bestIdx].Entity;
            UnitHealth health = healthLookup[target];
            // A bounce is a second, independent impact: it draws the same per-segment bonus, straight.
            fp bonusPerHit = shot.Bonuses.Against(target, dmg, ref tagsLookup);
            fp bonusExtra = bonusPerHit - dmg;

            // This applies the same steps as DamageCandidate, recorded as a Bounce drawn from the
            // previous position.
            CombatDamage.Apply(ref health, bonusPerHit, shot.HitCount,
                StatusEffects.EffectiveArmor(target, defenseLookup[target].Armor, ref statusLookup),
                shot.OwnerPlusOne, shot.ShieldDamageMult, byUnitPlusOne: shot.UnitTypePlusOne, bonusPerHit: bonusExtra);
            HitRecord.Mark(ref health, HitKind.Bounce, currentFrom.ToFloat2(), candidates[bestIdx].Position.ToFloat2());
            // The death flag is set here because this path does not go through DamageCandidate.
            if (health.Current <= fp.zero) health.IsDead = true;
            healthLookup[target] = health;

            if (statusLookup.HasBuffer(target))
                StatusEffects.ApplyApplication(statusLookup[target], shot.OnHit, shot.OwnerPlusOne, shot.UnitTypePlusOne);
            if (shot.PopsMarks) MarkAndPop.Pop(target, ref statusLookup, ref healthLookup);

            hitSet.Add(target);
            // The next hop's range is measured from this unit, so the chain can travel well past
            // the first impact.
            currentFrom = candidates[bestIdx].Position;
        }
        hitSet.Dispose();
    }

    /// <summary>
    /// Blasts in rings: the first at firstCenter, then up to BounceCount more, each centered on the
    /// nearest unhit enemy within BounceRange of the last center, with damage scaled by
    /// BounceDamagePct per hop.
    /// </summary>
    private static bool ApplyBounceBlast(
        fp2 firstCenter,
        InFlightProjectile shot,
        float height,
        ref NativeList<AoeCandidate> candidates,
        ref ComponentLookup<UnitHealth> healthLookup,
        ref ComponentLookup<UnitDefense> defenseLookup,
        ref ComponentLookup<UnitTags> tagsLookup,
        ref BufferLookup<ActiveStatusEffect> statusLookup,
        ref DynamicBuffer<ArcDetonationEvent> detonations)
    {
        // Every unit damaged by any ring is listed here and excluded from later blasts and hops,
        // so each unit takes at most one blast per chain.
        var bounced = new NativeList<Entity>(8, Allocator.Temp);
        fp2 center = firstCenter;
        fp dmg = shot.DamagePerHit;
        fp radius = shot.SkipBlastRadius;
        fp radiusSq = radius * radius;
        fp bounceRadiusSq = shot.BounceRange * shot.BounceRange;
        bool hitAny = false;

        // The loop is inclusive, allowing BounceCount + 1 blasts.
        for (int ring = 0; ring <= shot.BounceCount; ring++)
        {
            bool ringHit = false;
            for (int i = 0; i < candidates.Length; i++)
            {
                AoeCandidate c = candidates[i];
                if (c.Team == shot.AttackerTeam) continue;
                if (c.IsFlying != shot.TargetsAir && !c.IsBoth) continue;
                bool already = false;
                for (int h = 0; h < bounced.Length; h++)
                    if (bounced[h] == c.Entity) { already = true; break; }
                if (already) continue;
                fp d = fp2.DistanceSq(c.Position, center);
                if (d.Raw > radiusSq.Raw) continue;

                // Each ring of the chain detonates on its own, so each one gets its own bonus pick and falloff.
                fp bonusPerHit = shot.Bonuses.Against(c.Entity, dmg, ref tagsLookup);
                fp mult = CombatDamage.FalloffMultiplier(d, radius, DamageFalloff.FHQ);
                fp blastDmg = bonusPerHit * mult;
                fp blastBonus = (bonusPerHit - dmg) * mult;

                // Each unit's damage uses its distance from this ring's center.
                DamageCandidate(c.Entity, blastDmg, shot.HitCount, ref healthLookup, ref defenseLookup,
                    shot.OnHit, ref statusLookup, HitKind.Blast, center.ToFloat2(), c.Position.ToFloat2(),
                    shot.OwnerPlusOne, shot.ShieldDamageMult, shot.UnitTypePlusOne, blastBonus);
                if (shot.PopsMarks) MarkAndPop.Pop(c.Entity, ref statusLookup, ref healthLookup);
                bounced.Add(c.Entity);
                ringHit = true;
            }
            // A detonation is queued for every ring that fires, including an empty one that ends
            // the chain.
            detonations.Add(new ArcDetonationEvent { WorldPos = new float3(center.x.ToFloat(), height, center.y.ToFloat()), Radius = radius.ToFloat() });
            // An empty ring stops the chain, and hitAny becomes true only after some ring struck
            // at least one unit.
            if (!ringHit) break;
            hitAny = true;
            // The last allowed ring has no next hop to search for.
            if (ring == shot.BounceCount) break;

            dmg *= shot.BounceDamagePct;
            int bestIdx = -1;
            fp bestDistSq = fp.zero;
            for (int i = 0; i < candidates.Length; i++)
            {
                AoeCandidate c = candidates[i];
                if (c.Team == shot.AttackerTeam) continue;
                if (c.IsFlying != shot.TargetsAir && !c.IsBoth) continue;
                bool already = false;
                for (int h = 0; h < bounced.Length; h++)
                    if (bounced[h] == c.Entity) { already = true; break; }
                if (already) continue;
                fp ds = fp2.DistanceSq(c.Position, center);
                if (ds.Raw > bounceRadiusSq.Raw) continue;
                // Uses the same nearest and tie-break rule as the other scans, measured from the
                // current center.
                if (bestIdx < 0 || ds.Raw < bestDistSq.Raw
                    || (ds.Raw == bestDistSq.Raw && (c.Position.x.Raw < candidates[bestIdx].Position.x.Raw
                        || (c.Position.x.Raw == candidates[bestIdx].Position.x.Raw && c.Position.y.Raw < candidates[bestIdx].Position.y.Raw))))
                { bestIdx = i; bestDistSq = ds; }
            }
            if (bestIdx < 0) break;
            // The next ring detonates on the chosen unit's position; that unit is not yet in the
            // list, so the new blast strikes it.
            center = candidates[bestIdx].Position;
        }
        bounced.Dispose();
        return hitAny;
    }

    /// <summary>
    /// Applies the hits with status-adjusted armor, records the hit, flags death at zero or below,
    /// stores the health, then adds on-hit effects. It always returns true, so a landed result
    /// means a unit was struck, not that damage exceeded zero.
    /// </summary>
    private static bool DamageCandidate(
        Entity target,
        fp damagePerHit,
        int hitCount,
        ref ComponentLookup<UnitHealth> healthLookup,
        ref ComponentLookup<UnitDefense> defenseLookup,
        StatusEffectApplication onHit,
        ref BufferLookup<ActiveStatusEffect> statusLookup,
        HitKind hitKind,
        float2 hitFrom,
        float2 hitTo,
        byte ownerPlusOne,
        fp shieldMult,
        byte unitPlusOne,
        fp bonusPerHit)
    {
        // The health struct is edited as a copy and stored back below; the later status and pop
        // steps read the stored value.
        UnitHealth h = healthLookup[target];
        CombatDamage.Apply(ref h, damagePerHit, hitCount, StatusEffects.EffectiveArmor(target, defenseLookup[target].Armor, ref statusLookup), ownerPlusOne, shieldMult, byUnitPlusOne: unitPlusOne, bonusPerHit: bonusPerHit);
        HitRecord.Mark(ref h, hitKind, hitFrom, hitTo);
        if (h.Current <= fp.zero) h.IsDead = true;
        healthLookup[target] = h;
        // Units without an ActiveStatusEffect buffer take the damage but no on-hit effect.
        if (statusLookup.HasBuffer(target))
            StatusEffects.ApplyApplication(statusLookup[target], onHit, ownerPlusOne, unitPlusOne);
        return true;
    }
}
