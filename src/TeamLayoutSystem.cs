/*
 * Lays out each team's per-player build zones a single time: for every TeamZoneConfig it splits
 * the team's rectangular block into player slots and writes placement, tier and economy zone
 * rectangles and grid sizes. It also resets each zone's OccupiedCell buffer to one zeroed entry
 * per grid cell. Geometry is worked in fp and converted to float2 only when written into zone
 * components. Zones, anchors and spawn strips are found by scanning queries for a matching team
 * (and slot), so a missing entity only logs a warning. After all teams are done, the MatchConfig
 * singleton is flagged and later updates return at once.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

// Recomputes every team zone's origin/size/gridSize from its TeamZoneConfig,
// then resizes each OccupiedCell buffer to match its zone's grid size.
//
// Runs in FixedStepSimulationSystemGroup, but only does an effective
// write once: the hasRun guard stops it touching ECS after the first
// completed pass.
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
public partial struct TeamLayoutSystem : ISystem
{
    /// <summary>
    /// Lives in the system struct, so it persists between updates; once true, OnUpdate does
    /// nothing.
    /// </summary>
    private bool hasRun;

    public void OnCreate(ref SystemState state)
    {
        // OnUpdate reads and writes MatchConfig as a singleton, so the system must not run before
        // that entity exists.
        state.RequireForUpdate<MatchConfig>();
    }

    public void OnUpdate(ref SystemState state)
    {
        if (hasRun) return;

        foreach (var teamZone in SystemAPI.Query<RefRO<TeamZoneConfig>>())
        {
            // PlayersPerTeam decides how many slots get real zones; MapCenter decides which half
            // of the block the placement zones take.
            MatchConfig matchConfig = SystemAPI.GetSingleton<MatchConfig>();
            LayoutTeam(ref state, teamZone.ValueRO, matchConfig.PlayersPerTeam, matchConfig.MapCenter);
        }

        // Set only after every TeamZoneConfig has been processed in this pass.
        hasRun = true;
        // The board is laid: SkylineRing, RtsCameraController and ZoneGridRenderer wait for this.
        SystemAPI.GetSingletonRW<MatchConfig>().ValueRW.LayoutReady = true;
    }

    // Lays out one team's placement, tier and economy zones for every
    // player slot, clears the unused slots, then repositions the team's
    // SpawnStrip from its baked SpawnAnchor.
    private void LayoutTeam(ref SystemState state, TeamZoneConfig teamZone, int playersPerTeam, fp2 mapCenter)
    {
        fp half = fp.FromFloat(0.5f);
        fp2 blockOrigin = fp2.FromFloat2(teamZone.Origin);
        fp2 blockSize = fp2.FromFloat2(teamZone.Size);
        fp playerZoneGap = fp.FromFloat(teamZone.PlayerGap);
        // Used as the edge-to-edge spacing between the placement, tier and economy zones of one
        // slot.
        fp companionZoneSizeOffset = fp.FromFloat(teamZone.CompanionGap);

        // The player slots run along the block's long side.
        bool xIsLong = blockSize.x >= blockSize.y;
        fp longExtent = xIsLong ? blockSize.x : blockSize.y;

        // Each slot is as wide as playersPerTeam allows, but never wider
        // than a third of the block.
        fp perPlayerExtent = (longExtent - fp.FromFloat(playersPerTeam - 1) * playerZoneGap) / fp.FromFloat(playersPerTeam);
        // The width a slot would get if three slots shared the block; this is the cap.
        fp perThirdExtent = (longExtent - fp.FromFloat(2f) * playerZoneGap) / fp.FromFloat(3f);
        // Takes the smaller of the two. Example: long extent 30, gap 3, two players: per-player
        // (30-3)/2 = 13.5, per-third (30-6)/3 = 8, so slots are 8 wide.
        fp cellExtent = perPlayerExtent.Raw > perThirdExtent.Raw ? perThirdExtent : perPlayerExtent;

        fp2 blockCenter = blockOrigin + blockSize * half;
        // Uncapped slots fill the long extent from its start. Capped slots form a shorter row
        // centred on the block. Continuing the example: row length 8*2+3 = 19, so the first offset
        // is -9.5+4 = -5.5 and the second slot lands at -5.5+11 = 5.5.
        fp firstOffset = cellExtent.Raw == perPlayerExtent.Raw
            ? -(longExtent * half) + cellExtent * half
            : -((cellExtent * fp.FromFloat(playersPerTeam) + playerZoneGap * fp.FromFloat(playersPerTeam - 1)) * half) + cellExtent * half;

        // One grid cell's width is cellExtent / BuildGridWide, and the depth holds BuildGridDeep
        // such cells, so cells come out square. Example: extent 8, wide 4, deep 2 gives depth 4
        // and 2x2-unit cells.
        fp placementDepth = cellExtent / fp.FromFloat(teamZone.BuildGridWide) * fp.FromFloat(teamZone.BuildGridDeep);
        // Size and grid are swapped when y is the long axis, so both stay in world x/y order.
        fp2 placementSize = xIsLong ? new fp2(cellExtent, placementDepth) : new fp2(placementDepth, cellExtent);
        int2 placementGrid = xIsLong
            ? new int2(teamZone.BuildGridWide, teamZone.BuildGridDeep)
            : new int2(teamZone.BuildGridDeep, teamZone.BuildGridWide);

        // Placement zones sit on the half of the block facing away from the map center.
        fp centerAcross = xIsLong ? blockCenter.y : blockCenter.x;
        fp mapAcross = xIsLong ? mapCenter.y : mapCenter.x;
        // Moves the placement centre half a depth off the block centre, which puts the zone's
        // inner edge on the block's centre line. Example: block centre y 20, map centre y 0, depth
        // 4 gives +2, so the zone spans y 20..24.
        fp acrossShift = (centerAcross >= mapAcross ? fp.FromFloat(1f) : fp.FromFloat(-1f)) * placementDepth * half;

        for (int slot = 0; slot < playersPerTeam; slot++)
        {
            // Slot centres are spaced one slot width plus one gap apart.
            fp along = firstOffset + fp.FromFloat(slot) * (cellExtent + playerZoneGap);
            fp2 placementCenter = xIsLong
                ? blockCenter + new fp2(along, acrossShift)
                : blockCenter + new fp2(acrossShift, along);
            SetPlacementZone(ref state, teamZone.Team, slot, placementCenter.ToFloat2(), placementSize.ToFloat2(), placementGrid);

            // Tier and economy zones stack off the placement zone, away from it
            // along its short axis; Team B stacks the other way.
            bool placementXIsLong = placementSize.x >= placementSize.y;
            // Unlike acrossShift, this sign depends only on the team, not on the map centre.
            fp direction = teamZone.Team == TeamID.B ? fp.FromFloat(1f) : fp.FromFloat(-1f);
            fp2 offsetDirection = placementXIsLong ? new fp2(fp.zero, direction) : new fp2(direction, fp.zero);

            fp2 tierSize = placementXIsLong
                ? new fp2(fp.FromFloat(teamZone.TierLongSide), fp.FromFloat(teamZone.TierShortSide))
                : new fp2(fp.FromFloat(teamZone.TierShortSide), fp.FromFloat(teamZone.TierLongSide));
            // Centre-to-centre distance is half the placement's short side, plus the gap, plus
            // half the tier's short side, so facing edges are exactly one gap apart. Example: 4/2
            // + 1 + 2/2 = 4.
            fp tierDistance = OffsetAxisExtent(placementSize, placementXIsLong) * half + companionZoneSizeOffset
                              + OffsetAxisExtent(tierSize, placementXIsLong) * half;
            fp2 tierCenter = placementCenter + offsetDirection * tierDistance;
            SetTierZone(ref state, teamZone.Team, slot, tierCenter.ToFloat2(), tierSize.ToFloat2());

            fp2 economySize = placementXIsLong
                ? new fp2(fp.FromFloat(teamZone.EconomyLongSide), fp.FromFloat(teamZone.EconomyShortSide))
                : new fp2(fp.FromFloat(teamZone.EconomyShortSide), fp.FromFloat(teamZone.EconomyLongSide));
            fp economyDistance = OffsetAxisExtent(tierSize, placementXIsLong) * half + companionZoneSizeOffset
                                 + OffsetAxisExtent(economySize, placementXIsLong) * half;
            // Measured from the tier centre, giving the chain placement, then tier, then economy.
            fp2 economyCenter = tierCenter + offsetDirection * economyDistance;
            SetEconomyZone(ref state, teamZone.Team, slot, economyCenter.ToFloat2(), economySize.ToFloat2());
        }

        // Unused slots collapse to empty zones.
        for (int slot = playersPerTeam; slot < 3; slot++)
        {
            // Slot indices from playersPerTeam up to 2 get zero rectangles and zero grids, which
            // also empties their OccupiedCell buffers.
            SetPlacementZone(ref state, teamZone.Team, slot, float2.zero, float2.zero, int2.zero);
            SetTierZone(ref state, teamZone.Team, slot, float2.zero, float2.zero);
            SetEconomyZone(ref state, teamZone.Team, slot, float2.zero, float2.zero);
        }

        if (TryGetSpawnAnchor(ref state, teamZone.Team, out fp2 basePosition, out fp distanceFromBase))
        {
            fp2 fromCenter = basePosition - mapCenter;
            // Skips normalising a near-zero vector when the base sits on the map centre and falls
            // back to +y.
            fp2 outward = fromCenter.x * fromCenter.x + fromCenter.y * fromCenter.y > fp.FromFloat(0.0001f)
                ? fp2.Normalize(fromCenter)
                : new fp2(fp.zero, fp.FromFloat(1f));
            // The anchor is pushed outward from the base by the baked DistanceFromBase.
            fp2 anchor = basePosition + outward * distanceFromBase;
            // The strip takes the same across shift, size and grid as a placement zone.
            fp2 stripCenter = xIsLong
                ? new fp2(anchor.x, anchor.y + acrossShift)
                : new fp2(anchor.x + acrossShift, anchor.y);
            SetSpawnStrip(ref state, teamZone.Team, stripCenter, placementSize, placementGrid);
            return;
        }

        // Reached only when no SpawnAnchor carries this team.
        Debug.LogWarning($"[TeamLayout] No Base/SpawnAnchor found for team={teamZone.Team} -- SpawnStrip was not repositioned.");
    }

    // Returns whichever baked SpawnAnchor matches the requested team.
    private bool TryGetSpawnAnchor(ref SystemState state,
        TeamID team, out fp2 basePosition, out fp distanceFromBase)
    {
        basePosition = default;
        distanceFromBase = default;
        // The first anchor with a matching team wins; any others for that team are ignored.
        foreach (var (spawnAnchor, spawnAnchorPosition)
                     in SystemAPI.Query<RefRO<SpawnAnchor>, RefRO<SimPosition>>())
        {
            if (spawnAnchor.ValueRO.Team != team) continue;
            basePosition = spawnAnchorPosition.ValueRO.Value;
            distanceFromBase = spawnAnchor.ValueRO.DistanceFromBase;
            return true;
        }
        return false;
    }

    // Recomputes this team's SpawnStrip Origin/Size/GridSize.
    private void SetSpawnStrip(ref SystemState state,
        TeamID team, fp2 center, fp2 size, int2 gridSize)
    {
        // Only the first strip matching the team is updated.
        foreach (var spawnStrip in SystemAPI.Query<RefRW<SpawnStrip>>())
        {
            if (spawnStrip.ValueRO.Team != team) continue;

            // Converts the centre to the lower-left origin the components store.
            spawnStrip.ValueRW.Origin = center - size * fp.FromFloat(0.5f);
            spawnStrip.ValueRW.Size = size;
            spawnStrip.ValueRW.GridSize = gridSize;
            return;
        }

        Debug.LogWarning($"[TeamLayout] No SpawnStrip found for team={team}.");
    }

    // Extent along the axis the companion zones are stacked on (the short one).
    private static fp OffsetAxisExtent(fp2 s, bool xIsLong)
    {
        // Called with the placement zone's orientation, so it returns the extent along the
        // stacking direction.
        return xIsLong ? s.y : s.x;
    }

    private void SetPlacementZone(ref SystemState state,
        TeamID team, int playerSlot, float2 center, float2 size, int2 gridSize)
    {
        foreach (var (placementZone, placementZoneEntity) in
                 SystemAPI.Query<RefRW<PlacementZone>>().WithEntityAccess())
        {
            // A zone is identified by team plus slot; the first match is written.
            if (placementZone.ValueRO.Team != team ||
                placementZone.ValueRO.PlayerSlot != playerSlot) continue;

            placementZone.ValueRW.Origin = center - size * 0.5f;
            placementZone.ValueRW.Size = size;
            placementZone.ValueRW.GridSize = gridSize;
            // Runs after GridSize is set, so the buffer length equals GridSize.x * GridSize.y.
            ResizeOccupied(ref state, placementZoneEntity, gridSize);
            return;
        }

        Debug.LogWarning($"[TeamLayout] No PlacementZone found for team={team} slot={playerSlot} -- " +
                         "check PlayerZoneGroupAuthoring is set up for every active slot.");
    }

    private void SetTierZone(ref SystemState state,
        TeamID team, int playerSlot, float2 center, float2 size)
    {
        foreach (var (tierZone, tierZoneEntity) in
                 SystemAPI.Query<RefRW<TierZone>>().WithEntityAccess())
        {
            if (tierZone.ValueRO.Team != team ||
                tierZone.ValueRO.PlayerSlot != playerSlot) continue;

            // Tier and economy grids come from their size, unlike placement grids, which come from
            // the config.
            int2 gridSize = SquareGridSizeFor(size);
            tierZone.ValueRW.Origin = center - size * 0.5f;
            tierZone.ValueRW.Size = size;
            tierZone.ValueRW.GridSize = gridSize;
            ResizeOccupied(ref state, tierZoneEntity, gridSize);
            return;
        }

        Debug.LogWarning($"[TeamLayout] No TierZone found for team={team} slot={playerSlot} -- " +
                         "check PlayerZoneGroupAuthoring is set up for every active slot.");
    }

    private void SetEconomyZone(ref SystemState state,
        TeamID team, int playerSlot, float2 center, float2 size)
    {
        foreach (var (economyZone, economyZoneEntity) in
                 SystemAPI.Query<RefRW<EconomyZone>>().WithEntityAccess())
        {
            if (economyZone.ValueRO.Team != team ||
                economyZone.ValueRO.PlayerSlot != playerSlot) continue;

            int2 gridSize = SquareGridSizeFor(size);
            economyZone.ValueRW.Origin = center - size * 0.5f;
            economyZone.ValueRW.Size = size;
            economyZone.ValueRW.GridSize = gridSize;
            ResizeOccupied(ref state, economyZoneEntity, gridSize);
            return;
        }

        Debug.LogWarning($"[TeamLayout] No EconomyZone found for team={team} slot={playerSlot} -- " +
                         "check PlayerZoneGroupAuthoring is set up for every active slot.");
    }

    // Square cells as wide as the shorter side: counts how many of them
    // fit along the longer side (at least one).
    private static int2 SquareGridSizeFor(float2 size)
    {
        // Picks the shorter side as the cell edge; on equal sides x counts as the shorter.
        bool lx = size.x <= size.y;
        float lengthAxis = lx ? size.x : size.y;
        // An unused slot's zone is sized (0,0): a zone without area gets no cells.
        if (lengthAxis <= 0f) return int2.zero;
        // Example: size (2,6) gives 6/2 = 3, so the grid is (1,3). Size (6.4,2) gives round(3.2) =
        // 3, so the grid is (3,1). The max keeps at least one cell.
        int cellsAlongLength = math.max(1, (int)math.round((lx ? size.y : size.x) / lengthAxis));
        return lx ? new int2(1, cellsAlongLength) : new int2(cellsAlongLength, 1);
    }

    private void ResizeOccupied(ref SystemState state, Entity entity, int2 gridSize)
    {
        var buffer = SystemAPI.GetBuffer<OccupiedCell>(entity);
        // Clearing to zero length first makes Resize with ClearMemory zero every entry, not only
        // the ones added beyond the old length.
        buffer.Clear();
        buffer.Resize(gridSize.x * gridSize.y, NativeArrayOptions.ClearMemory);
    }
}
