/*
 * Processes queued marker moves once per fixed step, between placement and spawning, and skips all
 * work while a MatchState singleton reports the match over. OnCreate creates the entity that holds
 * the PendingMove queue. For each queued request, OnUpdate finds the matching zone, checks the
 * cells and finds the markers at the source and destination. It then finds the team's spawn strip
 * before calling MoveMarkerTo. The zone's OccupiedCell buffer changes only when a marker moves
 * into a cell with no marker in it.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Drains marker-move requests. A move NEVER deletes or recreates a
/// marker — the SAME entity is repositioned, preserving its
/// <see cref="SpawnerData.CooldownRemaining"/> (moving a marker must not
/// reset its cooldown). Both the grid cell
/// and the world position are rewritten from the immutable generation
/// layout, so any later interval authority reads the NEW blocked
/// state. Null/out-of-zone requests are rejected without changes.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(MarkerPlacementSystem))]
[UpdateBefore(typeof(SpawningSystem))]
public partial struct MarkerMoveSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // Creates the single entity that GetSingletonBuffer<PendingMove> reads in OnUpdate; a
        // second entity carrying this buffer would make that singleton lookup fail.
        var requestEntity = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<PendingMove>(requestEntity);
    }

    public void OnUpdate(ref SystemState state)
    {
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver)
        {
            return;
        }

        var requests = SystemAPI.GetSingletonBuffer<PendingMove>();
        if (requests.Length == 0)
        {
            return;
        }

        // Copying and then clearing the queue before the loop means each request is handled
        // exactly once, including requests rejected below; the copy is disposed after the loop.
        var pending = requests.ToNativeArray(Unity.Collections.Allocator.Temp);
        requests.Clear();

        foreach (var move in pending)
        {
            var zoneEntity = Entity.Null;
            PlacementZone zone = default;
            // Takes the first zone matching both team and player slot; any further matches are
            // ignored.
            foreach (var (zoneRef, entity) in SystemAPI.Query<RefRO<PlacementZone>>().WithEntityAccess())
            {
                if (zoneRef.ValueRO.Team == move.Team && zoneRef.ValueRO.PlayerSlot == move.PlayerSlot)
                {
                    zoneEntity = entity;
                    zone = zoneRef.ValueRO;
                    break;
                }
            }

            if (zoneEntity == Entity.Null)
            {
                Debug.LogWarning(
                    $"[MarkerMove] REJECTED no-zone team={move.Team} slot={move.PlayerSlot}");
                continue;
            }

            // Cells are indexed row-major: with GridSize.x = 5, cell (2,3) gives 2 + 3*5 = 17. The
            // indices are computed before the bounds check but only used after it passes.
            var gridSize = zone.GridSize.x;
            var sourceIndex = move.Source.x + (move.Source.y * gridSize);
            var destIndex = move.Dest.x + (move.Dest.y * gridSize);
            // Rejects cells outside the grid in either axis and a move onto its own cell, which
            // would otherwise find the same marker as both mover and occupant.
            if (move.Source.x < 0 || move.Source.x >= gridSize || move.Source.y < 0
                || move.Source.y >= zone.GridSize.y || move.Dest.x < 0 || move.Dest.x >= gridSize
                || move.Dest.y < 0 || move.Dest.y >= zone.GridSize.y || move.Source.Equals(move.Dest))
            {
                Debug.LogWarning(
                    $"[MarkerMove] REJECTED bad-cells src=({move.Source.x},{move.Source.y}) dst=({move.Dest.x},{move.Dest.y}) team={move.Team} slot={move.PlayerSlot}");
                continue;
            }

            var movingMarker = Entity.Null;
            var occupyingMarker = Entity.Null;
            // Scans every marker of this team and slot; if two share a cell, the one visited last
            // is kept.
            foreach (var (spawner, entity) in SystemAPI.Query<RefRO<SpawnerData>>().WithEntityAccess())
            {
                if (spawner.ValueRO.TeamId != move.Team || spawner.ValueRO.PlayerSlot != move.PlayerSlot)
                {
                    continue;
                }

                var cell = spawner.ValueRO.Cell;
                if (cell.Equals(move.Source))
                {
                    movingMarker = entity;
                }
                else if (cell.Equals(move.Dest))
                {
                    occupyingMarker = entity;
                }
            }

            if (movingMarker == Entity.Null)
            {
                Debug.LogWarning(
                    $"[MarkerMove] REJECTED no-marker-at-source src=({move.Source.x},{move.Source.y}) team={move.Team} slot={move.PlayerSlot}");
                continue;
            }

            // resolve this lane's placement strip (local cell -> grid)
            var hasStrip = false;
            fp2 stripOrigin = default;
            fp2 stripSize = default;
            foreach (var strip in SystemAPI.Query<RefRO<SpawnStrip>>())
            {
                if (strip.ValueRO.Team == move.Team)
                {
                    stripOrigin = strip.ValueRO.Origin;
                    stripSize = strip.ValueRO.Size;
                    hasStrip = true;
                    break;
                }
            }

            // Unlike the earlier rejections, this drops the request without logging a warning.
            if (!hasStrip)
            {
                continue; // no blocked-state source for this lane
            }

            var occupancy = state.EntityManager.GetBuffer<OccupiedCell>(zoneEntity);
            // Guards against an occupancy buffer shorter than the grid; such a request is also
            // dropped without a log.
            if (sourceIndex < 0 || sourceIndex >= occupancy.Length || destIndex < 0
                || destIndex >= occupancy.Length)
            {
                continue;
            }

            // A blocked destination is accepted only when a marker sits on it. Any marker found at
            // the destination turns the request into a swap, whatever its occupancy bit says.
            if (occupancy[destIndex].Value && occupyingMarker == Entity.Null)
            {
                Debug.LogWarning(
                    $"[MarkerMove] REJECTED occupied-without-marker dst=({move.Dest.x},{move.Dest.y}) team={move.Team} slot={move.PlayerSlot}");
                continue;
            }

            // Reposition the SAME entity (cooldown preserved)...
            var entityManager = state.EntityManager;
            // The mover goes to the destination first, then the occupant takes the vacated source
            // cell, so both cells stay filled.
            MoveMarkerTo(entityManager, movingMarker, move.Dest, zone, stripOrigin, stripSize);
            if (occupyingMarker != Entity.Null)
            {
                MoveMarkerTo(entityManager, occupyingMarker, move.Source, zone, stripOrigin, stripSize);
            }
            else
            {
                // ...and only if the destination was empty, a plain move
                // flips the blocked bits (a SWAP keeps both cells blocked)
                occupancy[sourceIndex] = new OccupiedCell { Value = false };
                occupancy[destIndex] = new OccupiedCell { Value = true };
            }
        }

        pending.Dispose();
    }

    /// <summary>Rewrite one marker's cell + world position in place.</summary>
    private static void MoveMarkerTo(
        EntityManager em, Entity marker, int2 cell, PlacementZone zone, fp2 stripOrigin, fp2 stripSize)
    {
        // SpawnerData is a copy here, so only the SetComponentData call below stores the new cell
        // and spawn position.
        var spawnerData = em.GetComponentData<SpawnerData>(marker);
        spawnerData.Cell = cell;
        spawnerData.Position = MarkerPlacementSystem.MarkerSpawnPosition(zone, cell, stripOrigin, stripSize);
        em.SetComponentData(marker, spawnerData);
        var visual = MarkerPlacementSystem.MarkerVisualPosition(zone, cell);
        var local = em.GetComponentData<LocalTransform>(marker);
        // Maps the 2D visual position onto the XZ plane with Y fixed at 0, so visual (3,7) becomes
        // (3,0,7); rotation and scale of the transform are kept.
        local.Position = new float3(visual.x, 0, visual.y);
        em.SetComponentData(marker, local);
    }
}
