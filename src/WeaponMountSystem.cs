/*
 * Each fixed step, a snapshot of living, targetable units is gathered first. Then every entity
 * carrying a WeaponMount buffer is walked, team 0 first and then team 1, and each mount is updated
 * in buffer order: it keeps or acquires a target, ticks its cooldown and fires according to its
 * kind. Damage is written straight into UnitHealth through a lookup, so later mounts in the same
 * tick see earlier kills, while positions, teams and flight flags come from the snapshot.
 * Presentation output goes to the AttackFiredEvent and ArcDetonationEvent singleton buffers and to
 * a visual shell entity made through the end-of-fixed-step command buffer. All state carried
 * between ticks lives in the WeaponMount elements themselves.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// Fires unit-borne weapon mounts that are NOT plain ground guns — those stay in CombatSystem.
///
///   Focus beam: while it holds a lock its damage climbs with FocusTime (RampPerSecond, capped
///   at RampMax when set); after IdleResetSeconds without a lock FocusTime resets to zero.
///
///   Cluster missile: fires at the point where the target will be after Fuse; the shell rides
///   its fuse, then bursts as Bomblets blast detonations spread around that point by Spread,
///   each resolved inline in the same tick.
///
///   Other mounts: a fused single ground blast at the aimed point.
/// </summary>
[BurstCompile]
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(CombatSystem))]
public partial struct WeaponMountSystem : ISystem
{
    /// <summary>
    /// Upper bound on the beam's ramp term after any per-mount RampMax. With the ramp at this cap a
    /// hit deals Damage × (1 + MaxBonus).
    /// </summary>
    private static readonly fp MaxBonus = fp.FromFloat(20000f);

    /// <summary>
    /// Runs once per fixed step after CombatSystem. It needs the MatchState singleton to be absent
    /// or not over, and it needs the AttackFiredEvent, ArcDetonationEvent and command-buffer
    /// singletons to exist, because GetSingleton and GetSingletonBuffer are called on them without
    /// a check.
    /// </summary>
    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        // When the match is over, nothing ticks: cooldowns, fuses and focus timers stay frozen
        // where they are.
        if (SystemAPI.HasSingleton<MatchState>() &&
            SystemAPI.GetSingleton<MatchState>().MatchOver)
        {
            return;
        }

        fp dt = SimulationConstants.FixedDeltaTime;

        // Read-only. Units without SimVelocity are still candidates and get zero velocity, so lead
        // aiming at them lands on their current position.
        var velocityLookup = SystemAPI.GetComponentLookup<SimVelocity>(true);

        // Living candidate set, built once per tick. Ties on distance are broken by spawn
        // sequence below so every target decision is independent of query order.
        var candidates = new NativeList<Candidate>(Allocator.Temp);
        // The query requires all six components, so a unit missing any of them, such as UnitFlight
        // or SpawnSequence, can never be targeted or hit by these mounts.
        foreach (var (pos, team, health, flight, defense, seq, entity) in
                 SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>,
                     RefRO<UnitFlight>, RefRO<UnitDefense>, RefRO<SpawnSequence>>()
                 .WithNone<Untargetable, BaseTag>()
                 .WithEntityAccess())
        {
            // Death is checked only here, at tick start. Kills made later in this tick are caught
            // by the health re-reads before each damage step.
            if (health.ValueRO.IsDead)
            {
                continue;
            }

            candidates.Add(new Candidate
            {
                Entity = entity,
                Position = pos.ValueRO.Value,
                Velocity = velocityLookup.HasComponent(entity)
                    ? velocityLookup[entity].Value
                    : fp2.zero,
                Team = team.ValueRO.Id,
                SpawnSequence = seq.ValueRO.Value,
                Flying = flight.ValueRO.IsFlying,
                Cloaked = defense.ValueRO.IsCloaked,
                DetectedMask = defense.ValueRO.DetectedByMask
            });
        }

        // Wielders collected team by team, so mounts fire in a fixed team order.
        var wielders = new NativeList<Entity>(Allocator.Temp);
        // Only team ids 0 and 1 are collected. A wielder with any other id never fires, and each
        // wielder is visited once because its id matches exactly one pass.
        for (byte team = 0; team < 2; team++)
        {
            foreach (var (unitTeam, entity) in
                     SystemAPI.Query<RefRO<UnitTeam>>().WithAll<WeaponMount>().WithEntityAccess())
            {
                if ((byte)unitTeam.ValueRO.Id == team)
                {
                    wielders.Add(entity);
                }
            }
        }

        // The mount buffer and health lookups are read-write, since mount state and damage are
        // written back. The other lookups are read-only.
        var mountLookup = SystemAPI.GetBufferLookup<WeaponMount>();
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>();
        var defenseLookup = SystemAPI.GetComponentLookup<UnitDefense>(true);
        var positionLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
        var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var effectLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(true);
        // Both event buffers are appended to and never cleared here, so emptying them each tick is
        // left to their consumers.
        var events = SystemAPI.GetSingletonBuffer<AttackFiredEvent>();
        var detonations = SystemAPI.GetSingletonBuffer<ArcDetonationEvent>();
        // Shell entities are only recorded now. They appear when the end-of-fixed-step command
        // buffer plays back, after this system finishes.
        var commands = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
            .CreateCommandBuffer(state.WorldUnmanaged);

        for (int w = 0; w < wielders.Length; w++)
        {
            Entity wielder = wielders[w];
            // Indexed without a HasBuffer check. Every wielder came from a query requiring
            // WeaponMount, and the same is assumed for UnitTeam, SimPosition and UnitHealth below.
            DynamicBuffer<WeaponMount> mounts = mountLookup[wielder];
            TeamID wielderTeam = teamLookup[wielder].Id;
            fp2 wielderPos = positionLookup[wielder].Value;
            bool wielderAlive = !healthLookup[wielder].IsDead;

            for (int m = 0; m < mounts.Length; m++)
            {
                WeaponMount mount = mounts[m];

                // A dead wielder's mounts lock nothing.
                if (!wielderAlive)
                {
                    // Dropping ShellTimeRemaining discards any shell still on its fuse, so it
                    // never bursts. FocusTime and the cooldown are left as they are.
                    mount.Target = Entity.Null;
                    mount.Locked = false;
                    mount.ShellTimeRemaining = fp.zero;
                    mounts[m] = mount;
                    continue;
                }

                fp2 origin = wielderPos;          // range is measured from the wielder itself
                // Offset only moves where shots and beam hits appear to start; targeting and range
                // ignore it.
                fp2 sourcePos = wielderPos + mount.Offset;
                // Distances are compared squared on raw fixed-point values throughout, which
                // avoids a square root. For example, Range 6 gives rangeSq 36, and a target at
                // distance 6 exactly is still in range.
                fp rangeSq = mount.Range * mount.Range;

                // Acquisition: a held lock is kept while its target is still valid; otherwise
                // the nearest valid candidate, ties on distance going to the lower spawn sequence.
                int bestSlot = -1;
                // A held target that has died, become untargetable or left range is missing from
                // the list or fails IsValid. Then bestSlot stays -1 and a fresh search follows in
                // this same tick.
                if (mount.Target != Entity.Null)
                {
                    for (int c = 0; c < candidates.Length; c++)
                    {
                        if (candidates[c].Entity == mount.Target)
                        {
                            if (IsValid(candidates[c], mount, wielderTeam, origin, rangeSq))
                            {
                                bestSlot = c;
                            }
                            // Entities are unique in the list, so the scan stops at the first
                            // match whether or not it is still valid.
                            break;
                        }
                    }
                }

                if (bestSlot < 0)
                {
                    // The zero start value is never compared on its own, because the first valid
                    // candidate is taken unconditionally through bestSlot < 0.
                    fp bestSq = fp.zero;
                    for (int c = 0; c < candidates.Length; c++)
                    {
                        if (!IsValid(candidates[c], mount, wielderTeam, origin, rangeSq))
                        {
                            continue;
                        }

                        fp dist = fp2.DistanceSq(candidates[c].Position, origin);
                        // Strict less-than on distance plus the spawn-sequence tie-break makes the
                        // pick independent of list order. With two targets both at squared
                        // distance 25 and sequences 9 and 4, sequence 4 wins.
                        if (bestSlot < 0 || dist.Raw < bestSq.Raw ||
                            (dist.Raw == bestSq.Raw && candidates[c].SpawnSequence < candidates[bestSlot].SpawnSequence))
                        {
                            bestSlot = c;
                            bestSq = dist;
                        }
                    }
                }

                // Locked and Target always agree after this point. Target is Entity.Null exactly
                // when no candidate qualified.
                mount.Locked = bestSlot >= 0;
                mount.Target = bestSlot >= 0 ? candidates[bestSlot].Entity : Entity.Null;

                // Cooldown counts down whether or not there is a target (a mount that locks
                // after a long empty stretch does not owe a backlog of shots).
                if (mount.CooldownRemaining > fp.zero)
                {
                    // Decrements only while positive, so the last step can overshoot below zero.
                    // The beam keeps that remainder when it reloads; the other kinds overwrite it.
                    mount.CooldownRemaining -= dt;
                }

                if (mount.Kind == MountKind.RampBeam)
                {
                    // Focus beam: FocusTime grows while locked; FocusIdle counts the seconds
                    // without a lock, and once it reaches IdleResetSeconds FocusTime resets.
                    if (mount.Locked)
                    {
                        // FocusTime is bumped before the fire check, so the first shot after a
                        // lock already carries one dt of ramp.
                        mount.FocusTime = mount.FocusTime + dt;
                        mount.FocusIdle = fp.zero;
                    }
                    else
                    {
                        mount.FocusIdle = mount.FocusIdle + dt;
                        // FocusIdle keeps growing while unlocked. With IdleResetSeconds 2 and a
                        // 0.5 s gap, FocusTime survives and keeps climbing when the lock returns.
                        if (mount.FocusIdle >= mount.IdleResetSeconds)
                        {
                            mount.FocusTime = fp.zero;
                        }
                    }

                    if (mount.Locked && mount.CooldownRemaining <= fp.zero)
                    {
                        // Example: FocusTime 2 s and RampPerSecond 0.5 give ramp 1, so the hit
                        // deals 2 × Damage; a RampMax of 0.75 would cut that to 1.75 × Damage.
                        fp ramp = mount.FocusTime * mount.RampPerSecond;
                        // A RampMax whose raw value is zero or negative turns off the per-mount
                        // cap, leaving only MaxBonus.
                        if (mount.RampMax.Raw > 0 && ramp > mount.RampMax)
                        {
                            ramp = mount.RampMax;
                        }
                        // Hard cap on the bonus regardless of tuning.
                        if (ramp > MaxBonus)
                        {
                            ramp = MaxBonus;
                        }

                        // Health is re-read from the lookup rather than the snapshot, so a target
                        // killed earlier this tick by another mount is skipped and not hit again.
                        fp bonus = mount.Damage * (fp.FromFloat(1f) + ramp);
                        Candidate hit = candidates[bestSlot];
                        UnitHealth hitHealth = healthLookup[hit.Entity];
                        if (!hitHealth.IsDead)
                        {
                            // Armor as modified by status effects.
                            fp armor = StatusEffects.EffectiveArmor(hit.Entity,
                                defenseLookup[hit.Entity].Armor, ref effectLookup);
                            // Armor is resolved per hit through StatusEffects, and
                            // CombatDamage.Apply receives the ramped damage with a count of 1.
                            CombatDamage.Apply(ref hitHealth, bonus, 1, armor);
                            HitRecord.Mark(ref hitHealth, HitKind.Direct,
                                sourcePos.ToFloat2(), hit.Position.ToFloat2());
                            // The dead flag is set here, so later mounts and systems this tick see
                            // the kill.
                            if (hitHealth.Current <= fp.zero)
                            {
                                hitHealth.IsDead = true;
                            }
                            healthLookup[hit.Entity] = hitHealth;
                        }

                        // Adding to the remainder instead of assigning keeps the fire rate steady
                        // across ticks. For example, Cooldown 1.0 and a remainder of -0.02 give
                        // 0.98.
                        mount.CooldownRemaining = mount.CooldownRemaining + mount.Cooldown;
                        // The clamp keeps a large negative remainder from granting several shots
                        // back to back.
                        if (mount.CooldownRemaining < fp.zero)
                        {
                            mount.CooldownRemaining = fp.zero;
                        }
                    }
                }
                else if (mount.Kind == MountKind.ClusterMissile)
                {
                    // Cluster missile: the shell rides its fuse, then bursts as Bomblets blast
                    // detonations spread around the landing point, each resolved inline.

                    // Fuse first: a shell launched this very tick waits its whole Fuse.
                    if (mount.ShellTimeRemaining > fp.zero)
                    {
                        // The burst runs before the fire check below. A shell that lands this tick
                        // frees the mount to launch its next shell in the same tick if the
                        // cooldown also allows.
                        mount.ShellTimeRemaining = mount.ShellTimeRemaining - dt;
                        if (mount.ShellTimeRemaining <= fp.zero)
                        {
                            mount.ShellTimeRemaining = fp.zero;
                            fp shellRadiusSq = mount.Radius * mount.Radius;
                            // Bomblets are resolved one after another against every candidate. A
                            // unit inside several bomblet radii is damaged once per overlapping
                            // bomblet, and with Bomblets 0 nothing is hit and no events are
                            // emitted.
                            for (int n = 0; n < mount.Bomblets; n++)
                            {
                                fp2 bombletPos = mount.ShellPosition + BombletOffset(n, mount.Spread);
                                // Positions come from the tick-start snapshot, so units are tested
                                // where they stood when the tick began.
                                for (int c = 0; c < candidates.Length; c++)
                                {
                                    Candidate cand = candidates[c];
                                    // Unlike the single blast below, flying units are not excluded
                                    // here, and friendly units of the wielder's team never are
                                    // hit.
                                    if (cand.Team == wielderTeam ||
                                        fp2.DistanceSq(cand.Position, bombletPos).Raw > shellRadiusSq.Raw)
                                    {
                                        continue;
                                    }

                                    // Re-read each time, so a unit killed by an earlier bomblet is
                                    // skipped by the later ones.
                                    UnitHealth candHealth = healthLookup[cand.Entity];
                                    if (candHealth.IsDead)
                                    {
                                        continue;
                                    }

                                    fp armor = StatusEffects.EffectiveArmor(
                                        cand.Entity, defenseLookup[cand.Entity].Armor, ref effectLookup);
                                    CombatDamage.Apply(ref candHealth, mount.Damage, 1, armor);
                                    HitRecord.Mark(ref candHealth, HitKind.Blast,
                                        bombletPos.ToFloat2(), cand.Position.ToFloat2());
                                    if (candHealth.Current <= fp.zero)
                                    {
                                        candHealth.IsDead = true;
                                    }
                                    healthLookup[cand.Entity] = candHealth;
                                }

                                // Sim space is 2D (x, y) and maps to world (x, height, y).
                                // Detonations sit at height 0, while the hit effect below sits at
                                // 0.4.
                                float2 pos = bombletPos.ToFloat2();
                                detonations.Add(new ArcDetonationEvent
                                {
                                    WorldPos = new float3(pos.x, 0f, pos.y),
                                    Radius = mount.Radius.ToFloat()
                                });

                                // One detonation and one hit effect per bomblet.
                                events.Add(new AttackFiredEvent
                                {
                                    WorldPos = new float3(pos.x, 0.4f, pos.y),
                                    IsHit = true,
                                    Style = (byte)AttackStyle.HitBlast,
                                    Shape = (byte)MountShape.Blast,
                                    Team = (byte)wielderTeam,
                                    UnitTypePlusOne = typeLookup.HasComponent(wielder)
                                        ? (byte)(typeLookup[wielder].Value + 1) : (byte)0
                                });
                            }
                        }
                    }

                    // Fire: the shell is aimed where the target will be after Fuse, from its
                    // current velocity, and bursts there.
                    if (mount.Locked && mount.CooldownRemaining <= fp.zero &&
                        mount.ShellTimeRemaining <= fp.zero)
                    {
                        // bestSlot is valid here because Locked is true only when a candidate was
                        // found this tick.
                        Candidate cand = candidates[bestSlot];
                        // Lead aim is linear on the snapshot velocity. For example, position (10,
                        // 0), velocity (2, 0) and Fuse 1.5 give a landing point of (13, 0).
                        fp2 landing = cand.Position + cand.Velocity * mount.Fuse;
                        mount.ShellPosition = landing;
                        mount.ShellTimeRemaining = mount.Fuse;
                        // Plain assignment here, unlike the beam, so any negative remainder from
                        // the countdown is dropped.
                        mount.CooldownRemaining = mount.Cooldown;

                        float2 fire = sourcePos.ToFloat2();
                        events.Add(new AttackFiredEvent
                        {
                            WorldPos = new float3(fire.x, mount.VisualHeight, fire.y),
                            IsHit = false,
                            Shot = true,
                            Air = cand.Flying,
                            Style = (byte)AttackStyle.RocketLaunch,
                            Shape = (byte)MountShape.Blast,
                            Team = (byte)wielderTeam,
                            UnitTypePlusOne = typeLookup.HasComponent(wielder)
                                ? (byte)(typeLookup[wielder].Value + 1) : (byte)0
                        });

                        // Visual-only shell flying the arc to the landing point; it carries
                        // no damage of its own.
                        Entity shell = commands.CreateEntity();
                        // TotalFlightTime equals Fuse, so the arc reaches the landing point as the
                        // burst happens; the zero damage and hit count leave all real damage to
                        // the bomblet loop.
                        commands.AddComponent(shell, new InFlightProjectile
                        {
                            Target = Entity.Null,
                            Speed = fp.FromFloat(1f),
                            DamagePerHit = fp.zero,
                            HitCount = 0,
                            ElapsedTime = fp.zero,
                            Path = FlightPath.Arc,
                            LaunchPos = sourcePos,
                            AimPos = landing,
                            TotalFlightTime = mount.Fuse,
                            AttackerTeam = wielderTeam,
                            Shape = HitShape.Single,
                            AoeRadius = fp.zero,
                            Falloff = DamageFalloff.None,
                            TargetsAir = false,
                            LaunchHeight = mount.VisualHeight,
                            AimHeight = 0f,
                            Visual = 2,
                            UnitTypePlusOne = typeLookup.HasComponent(wielder)
                                ? (byte)(typeLookup[wielder].Value + 1) : (byte)0
                        });
                        // Both SimPosition and LocalTransform start at the launch point, so the
                        // shell does not show at the origin before its first update.
                        commands.AddComponent(shell, new SimPosition { Value = sourcePos });
                        commands.AddComponent(shell, LocalTransform.FromPosition(
                            new float3(fire.x, mount.VisualHeight, fire.y)));
                        // An empty LocalToWorld is added so the transform systems have a matrix to
                        // fill in.
                        commands.AddComponent(shell, new LocalToWorld());
                    }
                }
                else
                {
                    // Other mounts: a single blast at the aimed point when the fuse runs out,
                    // hurting ground units only.
                    if (mount.ShellTimeRemaining > fp.zero)
                    {
                        // Same fuse handling as the cluster missile, but one blast centred on
                        // ShellPosition with no spread.
                        mount.ShellTimeRemaining = mount.ShellTimeRemaining - dt;
                        if (mount.ShellTimeRemaining <= fp.zero)
                        {
                            mount.ShellTimeRemaining = fp.zero;
                            fp aerialBlastRadiusSq = mount.Radius * mount.Radius;
                            for (int c = 0; c < candidates.Length; c++)
                            {
                                Candidate cand = candidates[c];
                                // Flying units are skipped no matter what HitsAir says, so only
                                // ground units of other teams within Radius are damaged.
                                if (cand.Team == wielderTeam || cand.Flying ||
                                    fp2.DistanceSq(cand.Position, mount.ShellPosition).Raw >
                                        aerialBlastRadiusSq.Raw)
                                {
                                    continue;
                                }
                                // Health is re-read so that units killed earlier this tick are not
                                // damaged twice.
                                UnitHealth candHealth = healthLookup[cand.Entity];
                                if (candHealth.IsDead)
                                {
                                    continue;
                                }
                                fp armor = StatusEffects.EffectiveArmor(
                                    cand.Entity, defenseLookup[cand.Entity].Armor, ref effectLookup);
                                CombatDamage.Apply(ref candHealth, mount.Damage, 1, armor);
                                HitRecord.Mark(ref candHealth, HitKind.Blast,
                                    mount.ShellPosition.ToFloat2(), cand.Position.ToFloat2());
                                if (candHealth.Current <= fp.zero)
                                {
                                    candHealth.IsDead = true;
                                }
                                healthLookup[cand.Entity] = candHealth;
                            }
                            // Only a detonation event is raised at the burst; the hit effect for
                            // this kind is the launch event below.
                            float2 center = mount.ShellPosition.ToFloat2();
                            detonations.Add(new ArcDetonationEvent
                            {
                                WorldPos = new float3(center.x, 0f, center.y),
                                Radius = mount.Radius.ToFloat()
                            });
                        }
                    }
                    // Aimed where the target will be after Fuse.
                    if (mount.Locked && mount.CooldownRemaining <= fp.zero &&
                        mount.ShellTimeRemaining <= fp.zero)
                    {
                        Candidate cand = candidates[bestSlot];
                        // Same linear lead as the cluster missile, though no visual shell entity
                        // is spawned for this kind.
                        mount.ShellPosition = cand.Position + cand.Velocity * mount.Fuse;
                        mount.ShellTimeRemaining = mount.Fuse;
                        // As with the missile, the fire gate also needs ShellTimeRemaining at
                        // zero, so at most one shell per mount is pending at a time.
                        mount.CooldownRemaining = mount.Cooldown;
                        float2 fire = sourcePos.ToFloat2();
                        events.Add(new AttackFiredEvent
                        {
                            WorldPos = new float3(fire.x, mount.VisualHeight, fire.y),
                            IsHit = false,
                            Shot = true,
                            Style = (byte)AttackStyle.HitBlast,
                            Team = (byte)wielderTeam,
                            UnitTypePlusOne = typeLookup.HasComponent(wielder)
                                ? (byte)(typeLookup[wielder].Value + 1) : (byte)0
                        });
                    }
                }

                // WeaponMount is a struct copy, so without this write-back none of this tick's
                // changes to target, timers or shell would persist.
                mounts[m] = mount;
            }
        }

        // Both lists use the Temp allocator and are freed before the method returns.
        candidates.Dispose();
        wielders.Dispose();
    }

    /// <summary>
    /// Offset of a bomblet from the burst point: the first holds the center, the rest cycle
    /// through six directions 60 degrees apart at distance spread.
    /// </summary>
    private static fp2 BombletOffset(int index, fp spread)
    {
        // Index 0, and any negative index, sits at the burst point itself.
        if (index <= 0)
        {
            return fp2.zero;
        }

        fp one = fp.FromFloat(1f);
        fp half = fp.FromFloat(0.5f);
        fp root = fp.FromFloat(0.8660254f);
        fp x;
        fp z;
        // Indices 1 to 6 take one direction each, and index 7 wraps to the same spot as index 1.
        // For example, index 3 gives (-0.5, 0.866) × spread.
        switch ((index - 1) % 6)
        {
            case 0: x = one; z = fp.zero; break;
            case 1: x = half; z = root; break;
            // The values are cosine and sine of multiples of 60 degrees, so every ring bomblet
            // lies exactly spread away from the centre.
            case 2: x = fp.zero - half; z = root; break;
            case 3: x = fp.zero - one; z = fp.zero; break;
            case 4: x = fp.zero - half; z = fp.zero - root; break;
            default: x = half; z = fp.zero - root; break;
        }
        // A spread of zero puts every bomblet on the centre point.
        return new fp2(x * spread, z * spread);
    }

    /// <summary>
    /// A candidate qualifies only if it is on another team, matches the mount's air or ground flag,
    /// is not cloaked or is detected by the wielder's team, and lies within range of origin,
    /// inclusive.
    /// </summary>
    private static bool IsValid(Candidate c, WeaponMount mount, TeamID myTeam, fp2 origin, fp rangeSq)
    {
        if (c.Team == myTeam)
        {
            return false;
        }
        // Flying targets need HitsAir and ground targets need HitsGround, so a mount with neither
        // flag never locks.
        if (c.Flying ? !mount.HitsAir : !mount.HitsGround)
        {
            return false;
        }
        // Bit n of DetectedMask stands for team n, so team 1 checks bit value 2. An undetected
        // cloaked unit cannot be picked up, and a held lock on it is dropped.
        if (c.Cloaked && (c.DetectedMask & (1 << (byte)myTeam)) == 0)
        {
            return false;
        }

        return fp2.DistanceSq(c.Position, origin).Raw <= rangeSq.Raw;
    }

    /// <summary>
    /// Per-tick snapshot of one targetable unit, so the targeting loops avoid repeated component
    /// lookups.
    /// </summary>
    private struct Candidate
    {
        public Entity Entity;
        public fp2 Position;
        /// <summary>
        /// Zero when the unit has no SimVelocity.
        /// </summary>
        public fp2 Velocity;
        public TeamID Team;
        /// <summary>
        /// Used only to break equal-distance ties, with the lower value winning.
        /// </summary>
        public int SpawnSequence;
        public bool Flying;
        public bool Cloaked;
        /// <summary>
        /// Bit per team that has detected this unit; it matters only when Cloaked is set.
        /// </summary>
        public byte DetectedMask;
    }
}
