/*
 * Recolors living units from their combined health and shield, then pushes each unit's glow color
 * down to its linked and child entities. The health pass writes in place through a Burst query.
 * The propagation pass walks each root's entity tree depth-first and records writes in a command
 * buffer that plays back after all roots are done.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Overrides <see cref="UnitTeamGlowColor"/> on living units: the team tint shifts toward a
/// dim gray as the blended health + shield fraction drops.
/// </summary>
[BurstCompile]
public partial struct GlowHealthSystem : ISystem
{
    static readonly float4 DyingColor = new float4(0.3f, 0.3f, 0.3f, 1f);

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
        foreach (var (glow, hp, unitTeam) in
                 SystemAPI.Query<RefRW<UnitTeamGlowColor>, RefRO<UnitHealth>, RefRO<UnitTeam>>())
        {
            // Dead units are skipped, so they keep whatever glow they last had.
            if (hp.ValueRO.IsDead) continue;

            float total = hp.ValueRO.Max.ToFloat() + hp.ValueRO.ShieldMax.ToFloat();
            float current = hp.ValueRO.Current.ToFloat() + hp.ValueRO.ShieldCurrent.ToFloat();
            // A unit with no capacity at all keeps full team color. For example, Max 100,
            // ShieldMax 50, Current 30 and no shield give 0.2, which is 80% of the way toward
            // gray.
            float fraction = total > 0f ? math.clamp(current / total, 0f, 1f) : 1f;

            glow.ValueRW.Value = math.lerp(DyingColor, TeamGlowColors.Get(unitTeam.ValueRO.Id), fraction);
        }
    }
}

/// <summary>
/// Copies each root's <see cref="UnitTeamGlowColor"/> to every entity reachable through its
/// LinkedEntityGroup and Child buffers, adding the component where it is missing.
/// </summary>
public partial struct GlowColorPropagationSystem : ISystem
{
    public void OnUpdate(ref SystemState state)
    {
        // Adding components while iterating a query is a structural change, so writes go through
        // the buffer and apply after the loop.
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        var visited = new NativeHashSet<Entity>(16, Allocator.Temp);
        var stack = new NativeList<Entity>(Allocator.Temp);

        foreach (var (glow, rootEntity) in SystemAPI.Query<RefRO<UnitTeamGlowColor>>().WithEntityAccess())
        {
            if (!state.EntityManager.HasBuffer<LinkedEntityGroup>(rootEntity) &&
                !state.EntityManager.HasBuffer<Child>(rootEntity))
                continue;

            visited.Clear();
            stack.Clear();

            if (state.EntityManager.HasBuffer<LinkedEntityGroup>(rootEntity))
                foreach (var linked in state.EntityManager.GetBuffer<LinkedEntityGroup>(rootEntity))
                    stack.Add(linked.Value);
            if (state.EntityManager.HasBuffer<Child>(rootEntity))
                foreach (var child in state.EntityManager.GetBuffer<Child>(rootEntity))
                    stack.Add(child.Value);

            while (stack.Length > 0)
            {
                Entity e = stack[stack.Length - 1];
                stack.RemoveAt(stack.Length - 1);

                // Skips the root, which a LinkedEntityGroup may list, and entities already reached
                // through both buffers or another path.
                if (e == rootEntity || !visited.Add(e)) continue;
                // Stale references to destroyed entities are ignored.
                if (!state.EntityManager.Exists(e)) continue;

                if (state.EntityManager.HasComponent<UnitTeamGlowColor>(e))
                    ecb.SetComponent(e, glow.ValueRO);
                else
                    ecb.AddComponent(e, glow.ValueRO);

                // Below the first level only Child buffers are followed, not nested
                // LinkedEntityGroups.
                if (state.EntityManager.HasBuffer<Child>(e))
                    foreach (var child in state.EntityManager.GetBuffer<Child>(e))
                        stack.Add(child.Value);
            }
        }

        visited.Dispose();
        stack.Dispose();
        ecb.Playback(state.EntityManager);
        ecb.Dispose();
    }
}
