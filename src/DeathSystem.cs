/*
 * Each fixed step, every entity whose UnitHealth reports dead is handled, unless a MatchState
 * singleton says the match is over. All removals and tags go through a command buffer that plays
 * back at the end of the fixed-step group, so entities stay in place for the rest of this loop.
 * Objectives are either destroyed along with their model hierarchy or, when the sandbox singleton
 * exists, tagged FallenBase and hidden. Objectives other than the main base pay a bounty to the
 * opposing team's economies. Units that are not objectives, not Untargetable and have a
 * LocalTransform append a DeathEvent to the singleton buffer created in OnCreate.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using Unity.Rendering;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
    /// <summary>
    /// Handles unit death: removes dead units, lets objectives fall in sandbox mode,
    /// pays bounties and queues death events for presentation.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateBefore(typeof(CombatSystem))]
    [UpdateBefore(typeof(StatusEffectSystem))]
    [UpdateBefore(typeof(ProjectileSystem))]
    public partial struct DeathSystem : ISystem
    {
        /// <summary>
        /// Creates the one entity holding the DeathEvent buffer; GetSingletonBuffer in OnUpdate
        /// depends on exactly one such entity existing.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Singleton buffer that collects death events.
            var eventEntity = state.EntityManager.CreateEntity();
            state.EntityManager.AddBuffer<DeathEvent>(eventEntity);
        }
        public void OnUpdate(ref SystemState state)
        {
            // With no MatchState singleton the default value is used, so MatchOver is false and
            // deaths are still processed.
            var ms = SystemAPI.HasSingleton<MatchState>() ? SystemAPI.GetSingleton<MatchState>() : default;
            if (ms.MatchOver) return;
            // Deferred commands mean a destroyed unit is only removed at playback, after this
            // system and the ones it runs before.
            var ecb = SystemAPI.GetSingleton<EndFixedStepSimulationEntityCommandBufferSystem.Singleton>()
                .CreateCommandBuffer(state.WorldUnmanaged);
            var deathEvents = SystemAPI.GetSingletonBuffer<DeathEvent>();
            var ltLookup = SystemAPI.GetComponentLookup<LocalTransform>(true);
            var colliderLookup = SystemAPI.GetComponentLookup<UnitCollider>(true);
            var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
            var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);
            var untargetableLookup = SystemAPI.GetComponentLookup<Untargetable>(true);
            var childLookup = SystemAPI.GetBufferLookup<Child>(true);
            var typeIdLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
            var seqLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);
            var posLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
            var groupLookup = SystemAPI.GetBufferLookup<LinkedEntityGroup>(true);
            // In sandbox mode, objectives fall instead of being destroyed.
            bool keepBases = SystemAPI.HasSingleton<SandboxKeepBases>();
            var fallenLookup = SystemAPI.GetComponentLookup<FallenBase>(true);
            foreach (var (hp, entity) in SystemAPI.Query<RefRO<UnitHealth>>()
                .WithEntityAccess())
            {
                if (!hp.ValueRO.IsDead) continue;
                bool baseFalls = keepBases && objectiveLookup.HasComponent(entity);
                // Fallen bases keep their entity and stay dead, so without this check they would
                // be re-tagged and pay the bounty again on every step.
                if (baseFalls && fallenLookup.HasComponent(entity)) continue; // already fallen
                if (!SimDiag.Quiet)
                {
                    // Missing components log -1, or 0 for position, and "by" subtracts one, so a
                    // unit with no recorded attacker shows -1.
                    Debug.Log($"[Death] tick={SimDiag.Tick} seq={(seqLookup.HasComponent(entity) ? seqLookup[entity].Value : -1)} type={(typeIdLookup.HasComponent(entity) ? typeIdLookup[entity].Value : -1)} " +
                        $"team={(teamLookup.HasComponent(entity) ? (byte)teamLookup[entity].Id : -1)} x={(posLookup.HasComponent(entity) ? posLookup[entity].Value.x.Raw : 0)} y={(posLookup.HasComponent(entity) ? posLookup[entity].Value.y.Raw : 0)} " +
                        $"by={hp.ValueRO.LastHitUnitPlusOne - 1} kind={hp.ValueRO.LastHitKind}");
                }
                if (baseFalls)
                {
                    // Tag as fallen and hide the model; the entity itself stays.
                    ecb.AddComponent<FallenBase>(entity);
                    // Only objectives reach here, and only in sandbox mode; their model stays
                    // allocated so it can be shown again by removing DisableRendering.
                    HideModel(entity, ref childLookup, ecb);
                }
                else
                {
                    // Entity itself is removed; clean up model entities.
                    ecb.DestroyEntity(entity);
                    // Only objectives get an explicit hierarchy cleanup; other units rely on
                    // destroying the entity alone.
                    if (objectiveLookup.HasComponent(entity))
                    {
                        DestroyModelBelow(entity, ref childLookup, ref groupLookup, ecb);
                    }
                }
                // Bounty to the opposing team for objectives other than the main base
                if (objectiveLookup.HasComponent(entity)
                    && !objectiveLookup[entity].IsMainBase
                    && teamLookup.HasComponent(entity)
                    && SystemAPI.HasSingleton<PlayerEconomy>())
                {
                    var victim = teamLookup[entity].Id;
                    var config = SystemAPI.HasSingleton<EconomyConfig>()
                        ? SystemAPI.GetSingleton<EconomyConfig>() : default;
                    // Without an EconomyConfig singleton the default config has NoMiniBounty
                    // false, so the full bonus is paid; with NoMiniBounty the loop still runs but
                    // adds zero.
                    fp bounty = config.NoMiniBounty ? fp.zero : fp.FromFloat(ZoneControl.MiniBaseKillBonus);
                    var economies = SystemAPI.GetSingletonBuffer<PlayerEconomy>();
                    for (int i = 0; i < economies.Length; i++)
                    {
                        // The first three economies belong to team 0, the rest to team 1.
                        byte team = (byte)(i < 3 ? 0 : 1);
                        // Example: if team 1's objective dies, indices 0, 1 and 2 each gain the
                        // bounty and every index from 3 up is skipped.
                        if (team != (byte)victim)
                        {
                            var pe = economies[i];
                            pe.Currency += bounty;
                            economies[i] = pe;
                        }
                    }
                }
                // Queue a death effect for presentation.
                if (!objectiveLookup.HasComponent(entity)
                    && !untargetableLookup.HasComponent(entity)
                    && ltLookup.HasComponent(entity) && deathEvents.Length < DeathDebrisSystem.MaxQueued)
                {
                    // Colliderless units use a 0.4 radius, giving height 0.88; a radius of 2 gives
                    // 4.4, clamped to 2.5, and 0.1 gives 0.22, raised to 0.5.
                    float r = colliderLookup.HasComponent(entity) ? colliderLookup[entity].Radius : 0.4f;
                    deathEvents.Add(new DeathEvent
                    {
                        Position = ltLookup[entity].Position,
                        Radius = r,
                        Height = math.clamp(r * 2.2f, 0.5f, 2.5f),
                        Team = teamLookup.HasComponent(entity) ? (byte)teamLookup[entity].Id : (byte)0,
                        Kind = (HitKind)hp.ValueRO.LastHitKind,
                        Dir = hp.ValueRO.LastHitDir
                    });
                }
            }
        }
        private static void HideModel(Entity root, ref BufferLookup<Child> childLookup,
            EntityCommandBuffer ecb)
        {
            // Disable rendering on the root and all descendants (without despawning)
            ecb.AddComponent<DisableRendering>(root);
            // Depth-first walk with a temporary stack; the root was already tagged above, so only
            // children are tagged inside the loop.
            var tmp = new NativeList<Entity>(16, Allocator.Temp);
            tmp.Add(root);
            while (tmp.Length > 0)
            {
                var node = tmp[tmp.Length - 1];
                tmp.RemoveAt(tmp.Length - 1);
                if (childLookup.HasBuffer(node))
                {
                    var children = childLookup[node];
                    for (int i = 0; i < children.Length; i++)
                    {
                        ecb.AddComponent<DisableRendering>(children[i].Value);
                        tmp.Add(children[i].Value);
                    }
                }
            }
            // Temp allocations are released here, before the method returns.
            tmp.Dispose();
        }
        private static void DestroyModelBelow(Entity root, ref BufferLookup<Child> childLookup,
            ref BufferLookup<LinkedEntityGroup> groupLookup,
            EntityCommandBuffer ecb)
        {
            // Without a Child buffer there is nothing below the root to destroy.
            if (!childLookup.HasBuffer(root)) return;
            // Entities in the root's LinkedEntityGroup are skipped; they go with the root.
            var linked = groupLookup.HasBuffer(root)
                ? groupLookup[root]
                : default(DynamicBuffer<LinkedEntityGroup>);
            // Iteratively destroy all descendants of root
            var tmp = new NativeList<Entity>(64, Allocator.Temp);
            // The root itself is not pushed, because the caller destroys it.
            var childBuf = childLookup[root];
            for (int i = 0; i < childBuf.Length; i++) tmp.Add(childBuf[i].Value);
            while (tmp.Length > 0)
            {
                var node = tmp[tmp.Length - 1];
                tmp.RemoveAt(tmp.Length - 1);
                bool preserve = false;
                // When the root has no LinkedEntityGroup, linked is the default buffer, so this
                // guard keeps it from being read.
                if (groupLookup.HasBuffer(root))
                {
                    for (int i = 0; i < linked.Length; i++)
                    {
                        if (linked[i].Value == node)
                        {
                            preserve = true;
                            break;
                        }
                    }
                }
                // Preserved entities are still expanded below, so children that are not in the
                // group are destroyed.
                if (!preserve)
                    ecb.DestroyEntity(node);
                if (childLookup.HasBuffer(node))
                {
                    var children = childLookup[node];
                    for (int i = 0; i < children.Length; i++) tmp.Add(children[i].Value);
                }
            }
            tmp.Dispose();
        }
    }
