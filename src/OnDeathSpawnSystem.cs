using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Internal;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using static CombatSystem;

    /// <summary>
    /// Spawns replacement units at the position of a dying parent: the death-spawn half of Bloons's
    /// pop-on-death. When an <see cref="OnDeathSpawn"/> unit dies this tick, its children are spawned around
    /// the parent's position. Runs in the fixed step BEFORE <see cref="DeathSystem"/> so the parent's
    /// team/owner are still readable.
    ///
    /// Children are full catalog units spawned from their own <see cref="UnitStatOverride"/> (health
    /// multiplied by the parent's <see cref="OnDeathSpawn.ChildHealthMult"/>), so they carry their real
    /// attack / ability / on-hit and attribute to the catalog unit that spawned them. Slots spawn in
    /// order: 1 then 2 then 3.
    ///
    /// Like every other combat spawn block (AbilitySystem, CombatSystem, SpawnerSystem) this runs as the
    /// group-exclusive main-thread writer over entity counts that are a few to a handful per fixed step.
    /// Every spawn advances <see cref="SpawnCounter.Next"/> deterministically, so two children of one parent
    /// still get distinct sequence numbers rather than colliding on the frozen order key.</summary>
    [UpdateInGroup(typeof(Unity.Entities.FixedStepSimulationSystemGroup))]
    [UpdateBefore(typeof(DeathSystem))]
    public partial struct OnDeathSpawnSystem : ISystem
    {
        const float LaunchSpeed = 12f;

        static readonly float[] DirX = { 1f, -1f, 0f, 0f, 0.7071f, -0.7071f, 0.7071f, -0.7071f };
        static readonly float[] DirY = { 0f, 0f, 1f, -1f, 0.7071f, -0.7071f, -0.7071f, 0.7071f };

        public void OnUpdate(ref SystemState state)
        {
            // Sim halts at Game Over; no new units spawning past the win/loss, same gate as
            // CombatSystem/ProjectileSystem.
            if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver)
                return;
            // Without the override buffer no child can be built, so the whole pass is skipped.
            if (!SystemAPI.HasSingleton<UnitStatOverride>())
                return; // nothing to spawn; the parent still just dies in DeathSystem

            // Pop-order: collect every about-to-die unit that carries OnDeathSpawn, sorted by the
            // frozen (spawnSequence, position, entity) key for one shared pop order across peers.
            var pops = new NativeList<SimOrderKey>(Allocator.Temp);
            foreach (var (health, seq, pos, entity) in
                SystemAPI.Query<RefRO<UnitHealth>, RefRO<SpawnSequence>, RefRO<SimPosition>>()
                    .WithAll<OnDeathSpawn>()
                    .WithEntityAccess())
            {
                // Only units already dead this tick are collected. This system runs before
                // DeathSystem, so their team, owner and position components are still present.
                if (health.ValueRO.IsDead)
                    pops.Add(SimOrderKey.Make(seq.ValueRO.Value, pos.ValueRO.Value, entity));
            }
            if (pops.Length == 0)
            {
                // On the early return only the pop list exists; the targeting containers are
                // allocated after this point.
                pops.Dispose();
                return;
            }
            // Sorting the frozen keys makes the spawn order, and therefore the sequence numbers
            // handed out, identical on every peer regardless of query iteration order.
            pops.Sort();

            var candidates = new NativeList<UnitSnapshot>(Allocator.Temp);
            var grid = new NativeParallelMultiHashMap<int, int>(1, Allocator.Temp);
            fp cellSize = fp.FromFloat(GridCellWorldSize);
            bool targetingBuilt = false;

            var lookup = SystemAPI.GetComponentLookup<Objective>(true);
            var simPosLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
            ObjectiveProgress progress = SystemAPI.HasSingleton<ObjectiveProgress>()
                ? SystemAPI.GetSingleton<ObjectiveProgress>() : default;
            var catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();
            var overrides = SystemAPI.GetSingletonBuffer<UnitStatOverride>();
            var counterEntity = SystemAPI.GetSingletonEntity<SpawnCounter>();
            var counter = SystemAPI.GetComponent<SpawnCounter>(counterEntity);
            var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
                .CreateCommandBuffer(state.WorldUnmanaged);

            for (int p = 0; p < pops.Length; p++)
            {
                var parent = pops[p].Entity;
                var spawn = SystemAPI.GetComponent<OnDeathSpawn>(parent);
                var parentTeam = SystemAPI.GetComponent<UnitTeam>(parent).Id;
                // Owner is stored plus one so that 0 can mean "no owner". A slot of 255 would wrap
                // to 0 in the byte cast.
                byte parentOwner = SystemAPI.HasComponent<UnitOwner>(parent)
                    ? (byte)(SystemAPI.GetComponent<UnitOwner>(parent).Slot + 1) : (byte)0;
                fp2 parentPos = SystemAPI.GetComponent<SimPosition>(parent).Value;

                for (int s = 0; s < 3; s++)
                {
                    // Slot 1 uses the base UnitType/Count fields. Slots 2 and 3 copy those fields
                    // over the same struct, so LaunchRange, Spread, health multiplier and on-hit
                    // are shared by all three slots.
                    var entry = spawn;
                    if (s == 1) { entry.UnitType = spawn.UnitType2; entry.Count = spawn.Count2; }
                    else if (s == 2) { entry.UnitType = spawn.UnitType3; entry.Count = spawn.Count3; }
                    if (entry.Count == 0) continue;
                    // The override buffer is indexed by unit type. An out-of-range or non-override
                    // type skips only this slot; the other slots of the parent still spawn.
                    if (entry.UnitType >= overrides.Length || !overrides[entry.UnitType].HasOverride)
                    {
                        Debug.LogWarning($"[OnDeathSpawn] skipped -- unit type {entry.UnitType} isn't a spawnable catalog unit");
                        continue;
                    }

                    var childOv = UnitSpawnUtil.WithHealthMult(overrides[entry.UnitType], entry.ChildHealthMult);
                    float childHeightOffset = childOv.Flight.IsFlying ? SimulationConstants.FlyingHeight : 0f;

                    // Launch: "the units start next to each other and immediately start flying towards whatever
                    // target was in range" -- spawn as a flying projectile aimed at the nearest enemy
                    // and bursts into the units on arrival, rather than landing in place across one radius.
                    if (entry.LaunchRange.Raw > 0)
                    {
                        // The targeting snapshot is built lazily, at most once per update. All
                        // parents popping in the same step share it, so units dying this tick are
                        // already excluded by the IsDead check inside.
                        if (!targetingBuilt) { BuildTargeting(ref state, ref candidates, ref grid, cellSize); targetingBuilt = true; }
                        // Team 0 reads the A objective and any other team reads the B objective.
                        // If no ObjectiveProgress singleton exists, the default holds Entity.Null,
                        // and only unit targets can launch.
                        var allowed = parentTeam == 0 ? progress.CurrentForTeamA : progress.CurrentForTeamB;
                        if (TryLaunch(ref ecb, ref counter, entry, childOv, parentTeam, parentOwner, parentPos,
                            allowed, ref candidates, ref grid, cellSize, ref lookup, ref simPosLookup))
                            continue;
                    }

                    // No engageable target in range (or launch disabled): fall back to landing the group in
                    // place, spaced around the parent along the eight compass directions.
                    for (int i = 0; i < entry.Count; i++)
                    {
                        // Past eight members the directions repeat, so member 8 stacks on member 0
                        // at the same Spread distance.
                        int dir = i % DirX.Length;
                        // Count 0 is skipped above. A Spread of 0 puts every member on the
                        // parent's position.
                        var pos = parentPos + new fp2(fp.FromFloat(DirX[dir]), fp.FromFloat(DirY[dir])) * entry.Spread;
                        UnitSpawnUtil.SpawnUnit(ref ecb, catalog[entry.UnitType].Prefab, entry.UnitType, true,
                            childOv, childHeightOffset, parentTeam, pos, ref counter, childOv.Attack,
                            default(UnitAbility), entry.ChildOnHit, default(fp), parentOwner, true);
                    }
                }
            }

            // The counter is advanced on a local copy and written back once. Every path that
            // reaches here must go through this write, or peers would reuse sequence numbers next
            // step.
            SystemAPI.SetComponent(counterEntity, counter);
            candidates.Dispose();
            grid.Dispose();
        }

        /// <summary>
        /// Populate the targeting candidates and grid from every still-living, targetable unit, ahead of a launch.
        /// The candidate build mirrors AbilitySystem/CombatSystem's deterministic
        /// (position, team, unit #, flight, both, cloaked, mask) snapshot.
        /// </summary>
        void BuildTargeting(ref SystemState state, ref NativeList<UnitSnapshot> candidates,
            ref NativeParallelMultiHashMap<int, int> grid, fp cellSize)
        {
            foreach (var (pos, team, health, seq, flight, defense, entity) in
                SystemAPI.Query<RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitHealth>,
                    RefRO<SpawnSequence>, RefRO<UnitFlight>, RefRO<UnitDefense>>()
                    .WithNone<Untargetable>()
                    .WithEntityAccess())
            {
                if (health.ValueRO.IsDead) continue;
                candidates.Add(new UnitSnapshot
                {
                    Entity = entity,
                    Position = pos.ValueRO.Value,
                    Team = team.ValueRO.Id,
                    SpawnSequence = seq.ValueRO.Value,
                    IsFlying = flight.ValueRO.IsFlying,
                    IsBoth = flight.ValueRO.HitByBoth,
                    IsCloaked = defense.ValueRO.IsCloaked,
                    DetectedMask = defense.ValueRO.DetectedByMask,
                });
            }
            // Capacity is at least 1, so an empty candidate list still leaves a usable map.
            grid.Capacity = math.max(candidates.Length, 1);
            for (int i = 0; i < candidates.Length; i++)
                grid.Add(HashCell(WorldToCell(candidates[i].Position, cellSize)), i);
        }

        /// <summary>
        /// Spawn a group as a launch projectile: find the nearest enemy in reach, aim a point
        /// <see cref="OnDeathSpawn.LaunchBehind"/> past it along the dash path, and stamp
        /// <see cref="InFlightProjectile.HasPayload"/> so it lands as the unit group rather than dealing damage
        /// in place. Returns false (caller falls back to the in-place group) when no enemy is in reach.
        /// </summary>
        static bool TryLaunch(ref EntityCommandBuffer ecb, ref SpawnCounter counter, OnDeathSpawn spawn,
            UnitStatOverride childOv, TeamID team, byte ownerPlusOne, fp2 origin, Entity allowedObjective,
            ref NativeList<UnitSnapshot> candidates, ref NativeParallelMultiHashMap<int, int> grid, fp cellSize,
            ref ComponentLookup<Objective> objectiveLookup, ref ComponentLookup<SimPosition> positionLookup)
        {
            fp2 fwd = fp2.zero;
            fp launchDist = fp.zero;
            bool has = false;

            // The nearest enemy is chosen using the child's attack. The allowed objective is
            // passed along so the search can also consider that objective.
            var target = FindNearestEnemy(origin, team, childOv.Attack, ref candidates, ref grid, cellSize,
                ref objectiveLookup, allowedObjective);
            if (target != Entity.Null && positionLookup.HasComponent(target))
            {
                var toTarget = positionLookup[target].Value - origin;
                fwd = fp2.Normalize(toTarget);
                // The group overshoots the target by LaunchBehind along the same line. The
                // objective branch below adds no such overshoot.
                launchDist = fp2.Length(toTarget) + spawn.LaunchBehind;
                has = true;
            }
            else if (allowedObjective != Entity.Null && positionLookup.HasComponent(allowedObjective))
            {
                // No unit in reach: launch toward the enemy ACTIVE OBJECTIVE (still gated by LaunchRange) rather than
                // forward -- units push onto the presidential building instead of marching back to spawn.
                var toObj = positionLookup[allowedObjective].Value - origin;
                fwd = fp2.Normalize(toObj);
                // The objective branch flies straight to the objective. The clamp below still
                // limits it to LaunchRange.
                launchDist = fp2.Length(toObj);
                has = true;
            }
            if (!has) return false; // no unit or active objective in range -> fall back to in-place group (forward)

            // Normalize of a zero vector gives zero here, because the target or objective sits
            // exactly on the origin. Without this override every member would aim at the origin,
            // and a zero flight time would follow.
            if (fwd == fp2.zero) // unit / objective sitting on top of the origin: push toward the enemy side
                fwd = new fp2((byte)team == 0 ? fp.FromFloat(1f) : fp.FromFloat(-1f), fp.zero);
            // The launch distance is clamped to LaunchRange after LaunchBehind is added. A target
            // near the edge of range therefore lands the group at LaunchRange, not past it.
            if (launchDist > spawn.LaunchRange) launchDist = spawn.LaunchRange;
            fp2 centre = origin + fwd * launchDist;
            fp2 right = new fp2(-fwd.y, fwd.x);

            // Members are placed symmetrically about the dash path: offset = Spread * (2i -
            // (Count-1)) / 2. With Count 3 and Spread 2 the offsets are -2, 0, +2. With Count 2
            // they are -1, +1, so an even group leaves the centre line empty.
            for (int i = 0; i < spawn.Count; i++)
            {
                // Stagger the group side-to-side across the dash path so the N units don't stack. Each member
                // aims at its own point (centre + right*offset) rather than the shared centre, so the
                // burst still has the original bunched spread rather than collapsing onto one unit.
                fp sideOffset = spawn.Spread * fp.FromFloat((2 * i - (spawn.Count - 1)) * 0.5f);
                fp2 memberAim = centre + right * sideOffset;

                var e = ecb.CreateEntity();
                ecb.AddComponent(e, new InFlightProjectile
                {
                    Target = Entity.Null, Speed = fp.FromFloat(LaunchSpeed), DamagePerHit = fp.zero, HitCount = 0,
                    Path = FlightPath.Arc, AttackerTeam = team, OwnerPlusOne = ownerPlusOne,
                    Shape = HitShape.Single, AoeRadius = fp.zero, Falloff = DamageFalloff.None, TargetsAir = false,
                    LaunchHeight = 0f, AimHeight = 0f,
                    ElapsedTime = fp.zero, LaunchPos = origin, AimPos = memberAim,
                    TotalFlightTime = fp2.Length(memberAim - origin) / fp.FromFloat(LaunchSpeed),
                    HasPayload = true, PayloadUnit = spawn.UnitType, PayloadSequence = counter.Next,
                    PayloadHealthMult = spawn.ChildHealthMult, PayloadOnHit = spawn.ChildOnHit,
                });
                // Each launched member takes its own sequence number even before it lands. That
                // keeps the payload units of one parent distinct on the frozen order key, and
                // every peer advances the counter the same way.
                counter.Next++;
                var launchXz = origin.ToFloat2();
                ecb.AddComponent(e, new SimPosition { Value = origin });
                // Sim position is 2D (x, y). The render transform maps y onto the world z axis at
                // ground height.
                ecb.AddComponent(e, LocalTransform.FromPosition(launchXz.x, 0f, launchXz.y));
                ecb.AddComponent(e, default(LocalToWorld));
            }
            return true;
        }
    }
