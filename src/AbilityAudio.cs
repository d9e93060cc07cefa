using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

[BurstCompile]
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(AbilitySystem))]
[UpdateAfter(typeof(ExtraAbilitySystem))]
public partial struct AbilityStatsSystem : ISystem
{
    /// <summary>
    /// Counts ability casts for the match statistics. A cast rolls the ability's cooldown up, so
    /// a cast is seen when CooldownRemaining rose since the last step (AbilityState.PrevCooldown;
    /// PrevInit is false until the first look, so spawning never counts). Each cast adds one to
    /// AbilityCasts in the cell of the caster's team and unit type.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        bool hasStats = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitStatCell> cells);
        foreach (var (abilityState, team, type) in
                 SystemAPI.Query<RefRW<AbilityState>, RefRO<UnitTeam>, RefRO<UnitTypeId>>())
        {
            AbilityState s = abilityState.ValueRO;
            if (s.PrevInit && s.CooldownRemaining > s.PrevCooldown && hasStats)
            {
                int index = (team.ValueRO.Id == TeamID.A ? 0 : 256) + type.ValueRO.Value;
                if (index < cells.Length)
                {
                    UnitStatCell cell = cells[index];
                    cell.AbilityCasts++;
                    cells[index] = cell;
                }
            }
            s.PrevCooldown = s.CooldownRemaining;
            s.PrevInit = true;
            abilityState.ValueRW = s;
        }
    }
}

/// <summary>
/// Plays the AudioManager ability cue on real ability activations: an activation rolls the
/// ability's cooldown up, so a cue fires when CooldownRemaining jumps UP by more than a
/// threshold since the last frame, while the per-tick drain stays under it.
/// Presentation-only, client-side.
/// </summary>
// Rising-edge ability cues only make sense on the client. The headless sim server
// has no AudioListener in a scene, so this system would just idle every frame for
// no reason — early-out under batch mode.
public partial struct AbilityCueSystem : ISystem
{
    /// <summary>
    /// Last seen cooldown per entity; the first sighting of an entity only records a value, so
    /// spawning never plays a cue.
    /// </summary>
    private NativeHashMap<Entity, float> lastCooldown;
    /// <summary>
    /// Example: at 60 ticks a second a cooldown drains about 0.017 per tick, under 0.05, while a 3
    /// second roll jumps far above it.
    /// </summary>
    private const float JumpThreshold = 0.05f; // seconds; > max per-tick drain, << a roll
    private int frame;

    public void OnCreate(ref SystemState state)
    {
        lastCooldown = new NativeHashMap<Entity, float>(256, Allocator.Persistent);
    }
    public void OnDestroy(ref SystemState state)
    {
        if (lastCooldown.IsCreated) lastCooldown.Dispose();
    }

    public void OnUpdate(ref SystemState state)
    {
        // No graphics, no listener — skip.
        if (Application.isBatchMode)
            return;

        // Unit type -> catalog entry, for the race and the unit name.
        bool hasCatalog = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitCatalogEntry> catalog);

        frame++;
        foreach (var (ab, aio, unitPos, team, unitType, entity) in
                 SystemAPI.Query<RefRO<AbilityState>, RefRO<UnitAbility>, RefRO<SimPosition>, RefRO<UnitTeam>, RefRO<UnitTypeId>>().WithEntityAccess())
        {
            // Zero-cooldown abilities never roll the timer up, so there is no edge to detect and
            // they are never recorded.
            if (aio.ValueRO.Cooldown <= fp.zero) continue; // ability with no recharge -> no roll
            float cur = ab.ValueRO.CooldownRemaining.ToFloat();
            if (lastCooldown.TryGetValue(entity, out float last) && cur > last + JumpThreshold)
            {
                int unit = unitType.ValueRO.Value;
                // An out-of-range unit type, or no catalog, passes race -1 instead of indexing
                // past the buffer.
                int race = hasCatalog && unit < catalog.Length ? catalog[unit].Race : -1;
                AudioManager.PlayAbility(new Vector3(unitPos.ValueRO.Value.ToFloat2().x, 0.5f, unitPos.ValueRO.Value.ToFloat2().y),
                                         (byte)team.ValueRO.Id, race, hasCatalog ? UnitNameCache.Of(catalog, unit) : null);
            }
            // Written every tick, including after a cue, so the next comparison is against this
            // tick's value.
            lastCooldown[entity] = cur;
        }

        // Drop entries for despawned units so the map doesn't grow forever.
        if (frame % 120 == 0) // ~every 2s at 60fps
            Prune(ref state);
    }

    /// <summary>
    /// The key array is a copy, so removing from the map while looping over it is allowed.
    /// </summary>
    private void Prune(ref SystemState state)
    {
        var em = state.EntityManager;
        var keys = lastCooldown.GetKeyArray(Allocator.Temp);
        for (int i = 0; i < keys.Length; i++)
            if (!em.Exists(keys[i])) lastCooldown.Remove(keys[i]);
        keys.Dispose();
    }
}
