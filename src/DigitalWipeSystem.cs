/*
 * Other code queues wipe requests in a buffer created here at startup. Each update reads the
 * requests and clears them, then, unless the match is over, gathers the living non-objective units
 * of the wiped teams. It queues a Wipe death event for each unit while there is room, records
 * per-team wipe stats, and destroys the units in one call.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Drains the pending digital wipe requests each simulation tick and removes
/// every living unit of the wiped team(s).
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(OnDeathSpawnSystem))]
public partial struct DigitalWipeSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // Creates the entity holding the request buffer, which GetSingletonBuffer in OnUpdate
        // reads as the one singleton of that type.
        var e = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<PendingDigitalWipe>(e);
    }

    public void OnUpdate(ref SystemState state)
    {
        var pending = SystemAPI.GetSingletonBuffer<PendingDigitalWipe>();
        if (pending.Length == 0) return;

        bool wipeA = false, wipeB = false;
        for (int i = 0; i < pending.Length; i++)
        {
            // Any team other than A counts as a wipe of B.
            if (pending[i].VictimTeam == TeamID.A) wipeA = true;
            else wipeB = true;
        }
        // The requests are cleared before the MatchOver check, so requests made after the match
        // ends are dropped rather than kept for later.
        pending.Clear(); // consume now

        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver) return;

        var toDestroy = new Unity.Collections.NativeList<Entity>(Unity.Collections.Allocator.Temp);
        // One DeathEvent of kind Wipe per wiped unit. Events beyond the buffer
        // cap are dropped; the unit still dies via the destroy below.
        var deathEvents = SystemAPI.GetSingletonBuffer<DeathEvent>();
        var colliders = SystemAPI.GetComponentLookup<UnitCollider>(true);
        var transforms = SystemAPI.GetComponentLookup<LocalTransform>(true);
        foreach (var (team, health, entity) in
                 SystemAPI.Query<RefRO<UnitTeam>, RefRO<UnitHealth>>().WithEntityAccess().WithNone<Objective>())
        {
            if (health.ValueRO.IsDead) continue; // already dying
            var t = team.ValueRO.Id;
            if (!((t == TeamID.A && wipeA) || (t == TeamID.B && wipeB))) continue;
            toDestroy.Add(entity);
            if (deathEvents.Length < DeathDebrisSystem.MaxQueued && transforms.HasComponent(entity))
            {
                // Units without a collider use 0.4; a height of 0.88 then follows, and a radius of
                // 1.5 gives 3.3, clamped to 2.5.
                float radius = colliders.HasComponent(entity) ? colliders[entity].Radius : 0.4f;
                deathEvents.Add(new DeathEvent
                {
                    Position = transforms[entity].Position,
                    Radius   = radius,
                    Height   = math.clamp(radius * 2.2f, 0.5f, 2.5f),
                    Team     = (byte)t,
                    Kind     = HitKind.Wipe,
                });
            }
        }

        // Record when and how many units each wiped team lost, before the
        // entities are destroyed.
        if (SystemAPI.TryGetSingletonEntity<MatchStatsData>(out Entity statsEntity))
        {
            var stats = state.EntityManager.GetComponentData<MatchStatsData>(statsEntity);
            // When Ticks is still 0 the wipe is stamped as tick 1.
            int tick = stats.Ticks > 0 ? stats.Ticks : 1;
            int countA = 0, countB = 0;
            for (int i = 0; i < toDestroy.Length; i++)
            {
                // The teams are read here, before DestroyEntity at the end removes these
                // components.
                var t = SystemAPI.GetComponent<UnitTeam>(toDestroy[i]).Id;
                if (t == TeamID.A) countA++; else countB++;
            }
            if (wipeA) { stats.WipeTickOnA = tick; stats.WipeCountOnA = countA; }
            if (wipeB) { stats.WipeTickOnB = tick; stats.WipeCountOnB = countB; }
            state.EntityManager.SetComponentData(statsEntity, stats);
        }

        // All collected units are destroyed in one batch.
        if (toDestroy.Length > 0) state.EntityManager.DestroyEntity(toDestroy.AsArray());

        Debug.Log($"[DigitalWipe] cleared {toDestroy.Length} unit(s)" +
                  (wipeA ? " of Team A" : "") +
                  (wipeB ? " of Team B" : ""));
        // The Temp list is released on this path; the early returns above exit before it is
        // allocated.
        toDestroy.Dispose();
    }
}
