/*
 * Drains a queue of pending marker placements once per fixed simulation step, running each entry
 * through a chain of checks: owning zone, cell bounds and occupancy, catalog entry, player economy
 * slot, race roster, unlocked tier, spawn strip and currency. An entry that fails any check is
 * logged and dropped, while one that passes has its cost deducted, its cell marked occupied and a
 * telemetry event recorded when that buffer exists. The marker is instantiated at once, moved onto
 * its team's render layer and given a mini model, while its SpawnerData and LocalTransform go
 * through a command buffer played back after the loop. Two static helpers map a grid cell to a
 * cell-centre point, one on the board and one across the team's spawn strip.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Entities.Graphics;
using UnityEngine;

/// <summary>
/// Processes pending marker placements (from drag-and-drop input).
/// For each pending entry: validate zone/cell/unit/roster/tier/currency, deduct cost,
/// spawn a marker entity using MarkerPrefabRef.
///
/// Per-cell OccupiedCell buffer rejects a second placement on an already-tagged cell.
/// Currency gate is the rate-economy brake.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(SpawningSystem))]
public partial struct MarkerPlacementSystem : ISystem
{
    /// <summary>
    /// Entity holding the shared MarkerMiniModelCache, created once in OnCreate and read for every
    /// accepted placement.
    /// </summary>
    Entity miniModelCacheEntity;

    public void OnCreate(ref SystemState state)
    {
        // This entity carries the only PendingPlacement buffer, which OnUpdate reads through
        // GetSingletonBuffer, so a second such buffer elsewhere would break that lookup.
        var queue = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<PendingPlacement>(queue);
        // Shared mini-model cache.
        miniModelCacheEntity = state.EntityManager.CreateEntity();
        state.EntityManager.AddComponentData(miniModelCacheEntity, new MarkerMiniModelCache());
    }

    public void OnUpdate(ref SystemState state)
    {
        // Returning here, or on a missing singleton below, leaves the queue uncleared, so those
        // entries wait until the check passes.
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver) return;
        var queueHandle = SystemAPI.GetSingletonBuffer<PendingPlacement>();
        if (queueHandle.Length == 0) return;

        if (!SystemAPI.HasSingleton<MarkerPrefabRef>()) return;
        if (!SystemAPI.HasSingleton<UnitCatalogEntry>()) return;
        if (!SystemAPI.HasSingleton<EconomyConfig>()) return;

        // The entries are copied out before clearing because the loop makes structural changes
        // that can invalidate the live buffer handle. Rejected entries are not requeued.
        var pending = queueHandle.ToNativeArray(Allocator.Temp);
        queueHandle.Clear();

        var markerPrefab = SystemAPI.GetSingleton<MarkerPrefabRef>().Value;

        // Economy is mutated below — keep the buffers via RW handles.
        var catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();
        var economies = SystemAPI.GetSingletonBuffer<PlayerEconomy>();

        var ecb = new EntityCommandBuffer(Allocator.Temp);

        foreach (var placement in pending)
        {
            // Find the zone matching this team + slot.
            Entity targetZone = Entity.Null;
            PlacementZone zone = default;
            foreach (var (zoneRO, zoneEntity) in
                SystemAPI.Query<RefRO<PlacementZone>>().WithEntityAccess())
            {
                // The first zone matching both team and slot wins.
                if (zoneRO.ValueRO.Team != placement.Team) continue;
                if (zoneRO.ValueRO.PlayerSlot != placement.PlayerSlot) continue;
                targetZone = zoneEntity;
                zone = zoneRO.ValueRO;
                break;
            }
            if (targetZone == Entity.Null)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED no-zone team={placement.Team} cell=({placement.CellIndex.x},{placement.CellIndex.y})");
                continue;
            }

            // Row-major index: cell (2,1) in a zone with GridSize.x 4 gives 2 + 1*4 = 6.
            int linearIndex = placement.CellIndex.x + placement.CellIndex.y * zone.GridSize.x;

            var occupied = SystemAPI.GetBuffer<OccupiedCell>(targetZone);
            if (linearIndex < 0 || linearIndex >= occupied.Length)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED bad-index index={linearIndex} occupiedLen={occupied.Length} team={placement.Team} cell=({placement.CellIndex.x},{placement.CellIndex.y})");
                continue;
            }
            if (occupied[linearIndex].Value)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED already-occupied team={placement.Team} cell=({placement.CellIndex.x},{placement.CellIndex.y})");
                continue;
            }

            if (placement.UnitType >= catalog.Length)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED bad-unittype unitType={placement.UnitType} catalogLen={catalog.Length}");
                continue;
            }

            // Team 0 uses the slot directly and any other team adds 3, so team 1 slot 2 maps to
            // economy entry 5.
            int playerId = (byte)placement.Team == 0 ? placement.PlayerSlot : placement.PlayerSlot + 3;
            if (playerId < 0 || playerId >= economies.Length)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED bad-playerid team={placement.Team} slot={placement.PlayerSlot}");
                continue;
            }

            var playerRaces = SystemAPI.GetSingletonBuffer<PlayerRace>();
            // A player who has not chosen a race is checked against race 0.
            byte myRace = playerRaces[playerId].Chosen ? playerRaces[playerId].Race : (byte)0;

            // In-roster gate: the race declares which units it offers.
            if (!RaceRoster.IsUnitAllowed(catalog, placement.UnitType, myRace))
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED not-in-roster unitType={placement.UnitType} race={myRace} team={placement.Team} slot={placement.PlayerSlot}");
                continue;
            }

            // Tier gate: this unit's Tier must be <= the highest tier the player has unlocked.
            byte requiredTier = catalog[placement.UnitType].Tier;
            int unlockedTier = economies[playerId].HighestTierUnlocked;
            // Equal tiers pass, so a tier-2 unit is allowed once HighestTierUnlocked reaches 2.
            if (requiredTier > unlockedTier)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED tier-locked unitType={placement.UnitType} requiredTier={requiredTier} unlockedTier={unlockedTier} team={placement.Team} slot={placement.PlayerSlot}");
                continue;
            }

            // Find the matching spawn strip for world position, before the charge and the cell mark.
            bool foundStrip = false;
            fp2 stripOrigin = default;
            fp2 stripSize = default;
            foreach (var stripRO in
                SystemAPI.Query<RefRO<SpawnStrip>>())
            {
                // Only the team is matched here, not the slot, and the first matching strip is
                // used.
                if (stripRO.ValueRO.Team != placement.Team) continue;
                stripOrigin = stripRO.ValueRO.Origin;
                stripSize = stripRO.ValueRO.Size;
                foundStrip = true;
                break;
            }
            // Rejecting at this point leaves the currency and the occupied cell untouched.
            if (!foundStrip)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED no-spawn-strip team={placement.Team} slot={placement.PlayerSlot}");
                continue;
            }

            fp cost = catalog[placement.UnitType].Cost;
            var economy = economies[playerId];
            // Equal currency passes and leaves the player at zero.
            if (economy.Currency < cost)
            {
                Debug.LogWarning($"[MarkerPlacement] REJECTED insufficient-currency unitType={placement.UnitType} have={economy.Currency.ToFloat()} need={cost.ToFloat()} team={placement.Team} slot={placement.PlayerSlot}");
                continue;
            }

            economy.Currency -= cost;
            economies[playerId] = economy;

            // Record the successful purchase in the telemetry log.
            if (SystemAPI.TryGetSingletonBuffer<TelemetryEvent>(out var events))
            {
                // Without a MatchStatsData singleton the event is stamped with tick 0.
                var matchTick = SystemAPI.TryGetSingleton<MatchStatsData>(out var sd) ? sd.Ticks : 0;
                events.Add(new TelemetryEvent
                {
                    Tick = matchTick,
                    Kind = 1,
                    Slot = (byte)playerId,
                    A = placement.UnitType,
                    B = placement.CellIndex.y << 16 | placement.CellIndex.x,
                });
            }

            // Written before the instantiate below, while the buffer handle fetched this iteration
            // is still usable.
            occupied[linearIndex] = new OccupiedCell { Value = true };

            // Create marker entity at cell position.
            var em = state.EntityManager;
            // Instantiated directly so the entity exists now for the layer and mini-model work,
            // while its spawner data waits for the command buffer.
            var marker = em.Instantiate(markerPrefab);

            // Move the marker (and its linked children) onto the team's marker layer.
            int markerLayer = LayerMask.NameToLayer(
                (byte)placement.Team == 0 ? "TeamAMarkers" : "TeamBMarkers");
            // On a missing layer, markerLayer stays negative and is still passed to
            // MarkerMiniModel.Apply below.
            if (markerLayer < 0)
            {
                Debug.LogError("[MarkerPlacement] Layer 'TeamAMarkers'/'TeamBMarkers' not found -- restart the Editor so ProjectSettings/TagManager.asset's new layers are picked up. Markers will render on the wrong layer until then.");
            }
            else
            {
                if (em.HasBuffer<LinkedEntityGroup>(marker))
                {
                    // Copied to an array because SetSharedComponent is a structural change that
                    // would invalidate the buffer while it is being walked.
                    var group = em.GetBuffer<LinkedEntityGroup>(marker, isReadOnly: false).ToNativeArray(Allocator.Temp);
                    for (int i = 0; i < group.Length; ++i)
                    {
                        var child = group[i].Value;
                        // Group members without RenderFilterSettings keep their current layer.
                        if (!em.HasComponent<RenderFilterSettings>(child)) continue;
                        var f = em.GetSharedComponent<RenderFilterSettings>(child);
                        f.Layer = markerLayer;
                        em.SetSharedComponent(child, f);
                    }
                }
                else if (em.HasComponent<RenderFilterSettings>(marker))
                {
                    var f = em.GetSharedComponent<RenderFilterSettings>(marker);
                    f.Layer = markerLayer;
                    em.SetSharedComponent(marker, f);
                }
            }

            // Instantiate and the shared-component changes are structural changes, so buffers
            // fetched earlier are fetched again before use.
            catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();
            MarkerMiniModel.Apply(em, marker, catalog[placement.UnitType].Prefab,
                placement.Team, markerLayer,
                em.GetComponentData<MarkerMiniModelCache>(miniModelCacheEntity),
                catalog[placement.UnitType].IconKey.ToString());
            catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();
            // Refreshed again after Apply so the SpawnerData below and the next iteration read
            // valid handles.
            economies = SystemAPI.GetSingletonBuffer<PlayerEconomy>();

            // Visual position on the board plane; SpawnerData.Position is the
            // strip-projected spawn position.
            float2 visualPos = MarkerVisualPosition(zone, placement.CellIndex);
            fp2 spawnPos = MarkerSpawnPosition(zone, placement.CellIndex, stripOrigin, stripSize);

            Debug.Log($"[MarkerDump] team={placement.Team} slot={placement.PlayerSlot} cell=({placement.CellIndex.x},{placement.CellIndex.y}) zoneGrid=({zone.GridSize.x},{zone.GridSize.y}) stripOrigin=({stripOrigin.x.Raw},{stripOrigin.y.Raw}) stripSize=({stripSize.x.Raw},{stripSize.y.Raw}) spawnWorldPosFp=({spawnPos.x.Raw},{spawnPos.y.Raw})");

            // Marker scale is 0.9 of a cell.
            float markerDist = zone.Size.x / zone.GridSize.x * 0.9f;

            // Queued rather than added directly, so the marker only gains SpawnerData when the
            // buffer plays back after every entry is handled.
            ecb.AddComponent(marker, new SpawnerData
            {
                UnitPrefab = catalog[placement.UnitType].Prefab,
                TeamId = placement.Team,
                PlayerSlot = placement.PlayerSlot,
                Position = spawnPos,
                UnitType = placement.UnitType,
                Cell = placement.CellIndex,
                AbilityChoice = AbilityChoices.Auto,
            });

            // SetComponent expects the marker prefab to already carry LocalTransform. The board
            // plane's y maps to world z at height 0.
            ecb.SetComponent(marker, LocalTransform.FromPositionRotationScale(
                new float3(visualPos.x, 0f, visualPos.y), quaternion.identity,
                markerDist));
        }

        // Playback follows the loop, so all markers accepted this step receive their components
        // together.
        ecb.Playback(state.EntityManager);
        ecb.Dispose();
        pending.Dispose();
    }

    /// <summary>
    /// Centre of the given cell within the placement zone, in board coordinates.
    /// </summary>
    public static float2 MarkerVisualPosition(PlacementZone zone, int2 cell)
    {
        // Adding 0.5 targets the cell centre. GridSize (4,2) and cell (1,0) give (1.5/4, 0.5/2) =
        // (0.375, 0.25), which on a zone of Size (8,4) at origin (0,0) lands at (3,1).
        var normalized = (new float2(cell.x, cell.y) + 0.5f) / (float2)zone.GridSize;
        return zone.Origin + normalized * zone.Size;
    }

    /// <summary>
    /// Same 0.5-cell-centre form as MarkerVisualPosition, but the spawn position is the strip
    /// origin + fractional offset across the strip size.
    /// </summary>
    public static fp2 MarkerSpawnPosition(PlacementZone zone, int2 cell,
                                          fp2 stripOrigin, fp2 stripSize)
    {
        // The same fractions are built in fp, so the position fed to SpawnerData comes from the fp
        // types, not from the float result of MarkerVisualPosition.
        var gridSizeFp = new fp2(fp.FromFloat(zone.GridSize.x), fp.FromFloat(zone.GridSize.y));
        var normalized = new fp2(fp.FromFloat(cell.x + 0.5f), fp.FromFloat(cell.y + 0.5f)) / gridSizeFp;
        // The fraction is scaled by the strip size rather than the zone size, so a cell at (0.375,
        // 0.25) of the zone maps to the same fractions of the spawn strip.
        return stripOrigin + normalized * stripSize;
    }
}
