/*
 * Processes queued purchase requests each fixed simulation step and applies economy (income), tier
 * and unit-stat upgrades to a per-player economy buffer. OnCreate makes the entity that holds the
 * request queue. OnUpdate drains that queue and maps each request's team and slot to a player
 * index. It then sends each request to one of three handlers. The economy and tier handlers first
 * reserve a grid cell in the player's zone and free it again on any later rejection. Each
 * successful purchase deducts currency, writes the changed struct back into its buffer and appends
 * a telemetry event.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
public partial struct UpgradeSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // This entity carries the PendingUpgrade buffer that OnUpdate reads as a singleton, so
        // only one such entity may exist for GetSingletonBuffer to succeed.
        Entity entity = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<PendingUpgrade>(entity);
    }

    public void OnUpdate(ref SystemState state)
    {
        // No purchases are processed once the match is over.
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver) { return; }

        var requests = SystemAPI.GetSingletonBuffer<PendingUpgrade>();
        // An empty queue returns before the config lookup. If EconomyConfig is missing, queued
        // requests stay in the buffer and are tried again on a later update.
        if (requests.Length == 0) return;
        if (!SystemAPI.HasSingleton<EconomyConfig>()) return;

        // Copying and then clearing means every request is consumed exactly once. A rejected
        // request is logged and dropped, not retried.
        var snapshot = requests.ToNativeArray(Unity.Collections.Allocator.Temp);
        requests.Clear();

        EconomyConfig config = SystemAPI.GetSingleton<EconomyConfig>();
        DynamicBuffer<PlayerEconomy> playerEconomies = SystemAPI.GetSingletonBuffer<PlayerEconomy>();

        foreach (var request in snapshot)
        {
            // Team A slots map directly to player indices. Any other team's slots are shifted by
            // 3: team B slot 1 gives 4, and team A slot 2 gives 2.
            int playerId = (byte)request.Team == (byte)TeamID.A ? request.PlayerSlot : request.PlayerSlot + 3;

            // playerId indexes playerEconomies and the per-player tables used by the handlers, so
            // anything outside the economy buffer is rejected here.
            if (playerId < 0 || playerId >= playerEconomies.Length)
            {
                Debug.LogWarning($"[Upgrade] REJECTED bad-playerid team={request.Team} slot={request.PlayerSlot}");
                continue;
            }

            // IsUnitUpgrade is checked first, so a request with both flags set is handled only as
            // a unit upgrade. Unit upgrades reserve no grid cell.
            if (request.IsUnitUpgrade)
            {
                TryApplyUnitUpgrade(ref state, request, playerId, playerEconomies);
                continue;
            }

            if (request.IsTierUpgrade)
            {
                TryApplyTierUpgrade(ref state, request, playerId, config, playerEconomies);
            }
            else
            {
                TryApplyEconomyUpgrade(ref state, request, playerId, config, playerEconomies);
            }
        }

        // The snapshot was allocated with Allocator.Temp and is released once every request has
        // been handled.
        snapshot.Dispose();
    }

    private void TryApplyEconomyUpgrade(
        ref SystemState state,
        PendingUpgrade request,
        int playerId,
        EconomyConfig config,
        DynamicBuffer<PlayerEconomy> playerEconomies)
    {
        Entity zoneEntity = Entity.Null;
        EconomyZone zone = new EconomyZone();

        // The first EconomyZone whose team and slot both match the request is taken. The zone
        // supplies the grid size and owns the OccupiedCell buffer.
        foreach (var (z, e) in SystemAPI.Query<RefRO<EconomyZone>>().WithEntityAccess())
        {
            if (z.ValueRO.Team == request.Team && z.ValueRO.PlayerSlot == request.PlayerSlot)
            {
                zoneEntity = e;
                zone = z.ValueRO;
                break;
            }
        }

        if (zoneEntity == Entity.Null)
        {
            Debug.LogWarning($"[Upgrade] REJECTED no-economy-zone team={request.Team} slot={request.PlayerSlot}");
            return;
        }

        // This check runs before the cell is reserved, so rejecting here needs no rollback.
        if (playerEconomies[playerId].IncomeCalibrateTicks > 0)
        {
            Debug.LogWarning($"[Upgrade] REJECTED still-calibrating playerId={playerId} ticksLeft={playerEconomies[playerId].IncomeCalibrateTicks}");
            return;
        }

        // From here on the cell is held. Every later rejection must call FreeCell with the same
        // zone and cell, or the cell stays marked as built.
        if (!TryReserveCell(ref state, zoneEntity, zone.GridSize, request.CellIndex,
                "economy", request.Team, request.PlayerSlot))
        {
            return;
        }

        PlayerEconomy economy = playerEconomies[playerId];

        // Income upgrades are capped at three purchases per player.
        if (economy.IncomeUpgradesPurchased >= 3)
        {
            Debug.LogWarning($"[Upgrade] REJECTED all-income-upgrades-owned playerId={playerId}");
            FreeCell(ref state, zoneEntity, zone.GridSize, request.CellIndex);
            return;
        }

        fp cost = config.CostOfNextIncomeUpgrade(economy.IncomeUpgradesPurchased);

        if (economy.Currency < cost)
        {
            Debug.LogWarning($"[Upgrade] REJECTED insufficient-currency playerId={playerId} have={economy.Currency.ToFloat()} need={cost.ToFloat()}");
            FreeCell(ref state, zoneEntity, zone.GridSize, request.CellIndex);
            return;
        }

        economy.Currency -= cost;
        economy.IncomeUpgradesPurchased++;
        // Re-engage income neutral until the new level's base has accrued, then re-calibrate once.
        economy.IncomeBootTicks = 900;
        economy.IncomeCalibrateTicks = 5400;
        // PlayerEconomy is a struct copy, so without this write-back the deduction and counters
        // would be lost.
        playerEconomies[playerId] = economy;
        // Income purchase: B = new upgrade level.
        LogPurchase(ref state, (byte)TelemetryKind.PurchaseIncome, playerId, 0, economy.IncomeUpgradesPurchased);
    }

    // Record a purchase into the match ledger.
    private void LogPurchase(ref SystemState state, byte kind, int playerId, int a, int b)
    {
        // Without a TelemetryEvent ledger the purchase is still applied but not recorded.
        if (!SystemAPI.TryGetSingletonBuffer<TelemetryEvent>(out DynamicBuffer<TelemetryEvent> ledger)) { return; }
        // With no MatchStatsData singleton the event is stamped with tick 0.
        int tick = SystemAPI.TryGetSingleton<MatchStatsData>(out MatchStatsData s) ? s.Ticks : 0;
        // playerId is narrowed to a byte and A to a ushort, while B keeps the full int.
        ledger.Add(new TelemetryEvent { Tick = tick, Kind = kind, Slot = (byte)playerId, A = (ushort)a, B = b });
    }

    private void TryApplyTierUpgrade(
        ref SystemState state,
        PendingUpgrade request,
        int playerId,
        EconomyConfig config,
        DynamicBuffer<PlayerEconomy> playerEconomies)
    {
        Entity zoneEntity = Entity.Null;
        TierZone zone = new TierZone();

        // The tier zone is found the same way as the economy zone, by the first match on team and
        // slot.
        foreach (var (z, e) in SystemAPI.Query<RefRO<TierZone>>().WithEntityAccess())
        {
            if (z.ValueRO.Team == request.Team && z.ValueRO.PlayerSlot == request.PlayerSlot)
            {
                zoneEntity = e;
                zone = z.ValueRO;
                break;
            }
        }

        if (zoneEntity == Entity.Null)
        {
            Debug.LogWarning($"[Upgrade] REJECTED no-tier-zone team={request.Team} slot={request.PlayerSlot}");
            return;
        }

        if (!TryReserveCell(ref state, zoneEntity, zone.GridSize, request.CellIndex,
                "tier", request.Team, request.PlayerSlot))
        {
            return;
        }

        PlayerEconomy economy = playerEconomies[playerId];
        // The cost index is one less than the current highest tier: a player at tier 1 pays
        // CostOfNextTierUpgrade(0).
        fp cost = config.CostOfNextTierUpgrade(economy.HighestTierUnlocked - 1);

        if (economy.Currency < cost)
        {
            Debug.LogWarning($"[Upgrade] REJECTED insufficient-currency playerId={playerId} have={economy.Currency.ToFloat()} need={cost.ToFloat()}");
            FreeCell(ref state, zoneEntity, zone.GridSize, request.CellIndex);
            return;
        }

        economy.Currency -= cost;
        economy.HighestTierUnlocked += 1;
        // The struct copy is written back before logging so the ledger records the tier just
        // unlocked.
        playerEconomies[playerId] = economy;
        // Tier purchase: B = new highest tier unlocked.
        LogPurchase(ref state, (byte)TelemetryKind.PurchaseTier, playerId, 0, economy.HighestTierUnlocked);
    }

    /// <summary>
    /// Buys one unit-stat upgrade for the requesting player. Checks: unit in the player's roster,
    /// unit tier unlocked, upgrade known, not already owned, previous tier level owned,
    /// currency sufficient. Deducts the cost and records ownership.
    /// </summary>
    private void TryApplyUnitUpgrade(
        ref SystemState state,
        PendingUpgrade request,
        int playerId,
        DynamicBuffer<PlayerEconomy> playerEconomies)
    {
        // No-op while the data tables are unseeded.
        if (!SystemAPI.HasSingleton<UnitUpgradeDef>() || !SystemAPI.HasSingleton<PlayerUnitUpgrades>())
        {
            return;
        }

        // Both tables are read fresh on each call because earlier requests in the same update may
        // already have changed them.
        DynamicBuffer<UnitUpgradeDef> defs = SystemAPI.GetSingletonBuffer<UnitUpgradeDef>();
        DynamicBuffer<PlayerUnitUpgrades> ownedAll = SystemAPI.GetSingletonBuffer<PlayerUnitUpgrades>();
        DynamicBuffer<UnitCatalogEntry> catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();

        if (request.UnitType >= catalog.Length)
        {
            Debug.LogWarning($"[Upgrade] REJECTED bad-unit-type unitType={request.UnitType} playerId={playerId}");
            return;
        }

        // Reject upgrades targeting a unit outside the buyer's faction roster.
        DynamicBuffer<PlayerRace> races = SystemAPI.GetSingletonBuffer<PlayerRace>();
        // The race defaults to Human when the player index is outside the race buffer or no race
        // has been chosen yet.
        byte raceOf = playerId >= 0 && playerId < races.Length && races[playerId].Chosen ? races[playerId].Race : (byte)RaceId.Human;
        if (!RaceRoster.IsUnitAllowed(catalog, request.UnitType, raceOf))
        {
            Debug.LogWarning($"[Upgrade] REJECTED not-in-roster unitType={request.UnitType} race={raceOf} playerId={playerId}");
            return;
        }

        int defIndex = -1;
        // Definitions are matched on the pair (UnitType, Index). The first match wins.
        for (int i = 0; i < defs.Length; i++)
        {
            if (defs[i].UnitType == request.UnitType && defs[i].Index == request.UpgradeIndex)
            {
                defIndex = i;
                break;
            }
        }

        if (defIndex < 0)
        {
            Debug.LogWarning($"[Upgrade] REJECTED unknown-unit-upgrade unitType={request.UnitType} index={request.UpgradeIndex} playerId={playerId}");
            return;
        }

        UnitUpgradeDef def = defs[defIndex];
        PlayerEconomy economy = playerEconomies[playerId];

        // A unit behind the tier gate cannot take upgrades.
        if (catalog[request.UnitType].Tier > economy.HighestTierUnlocked)
        {
            Debug.LogWarning($"[Upgrade] REJECTED unit-tier-locked unitType={request.UnitType} playerId={playerId}");
            return;
        }

        // Ownership is stored flat, with one entry per player per catalog unit. With 10 catalog
        // units, player 4 and unit 2 give index 42.
        int ownedIdx = playerId * catalog.Length + request.UnitType;
        if (ownedIdx < 0 || ownedIdx >= ownedAll.Length)
        {
            return;
        }

        // Each upgrade index owns one bit of the 32-bit mask. Index 3 gives 8.
        uint bit = 1u << request.UpgradeIndex;
        PlayerUnitUpgrades owned = ownedAll[ownedIdx];

        if ((owned.OwnedMask & bit) != 0)
        {
            Debug.LogWarning($"[Upgrade] REJECTED already-owned unitType={request.UnitType} index={request.UpgradeIndex} playerId={playerId}");
            return;
        }

        // Chains purchase up a tier: level L needs level L-1 already owned (same group).
        if (def.TierLevel > 1)
        {
            bool previousOwned = false;
            // The first definition with the same unit type and group and a level one lower is the
            // prerequisite. If none exists, previousOwned stays false and the purchase is
            // rejected.
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].UnitType == request.UnitType
                    && defs[i].TierGroup == def.TierGroup
                    && defs[i].TierLevel == def.TierLevel - 1)
                {
                    previousOwned = (owned.OwnedMask & (1u << defs[i].Index)) != 0;
                    break;
                }
            }

            if (!previousOwned)
            {
                Debug.LogWarning($"[Upgrade] REJECTED tier-prerequisite-missing unitType={request.UnitType} index={request.UpgradeIndex} playerId={playerId}");
                return;
            }
        }

        // Unit upgrades hold no reserved cell, so this rejection needs no rollback.
        if (economy.Currency < def.Cost)
        {
            Debug.LogWarning($"[Upgrade] REJECTED insufficient-currency playerId={playerId} have={economy.Currency.ToFloat()} need={def.Cost.ToFloat()}");
            return;
        }

        economy.Currency -= def.Cost;
        // Currency is written back before the ownership mask, but both writes happen
        // unconditionally past this point.
        playerEconomies[playerId] = economy;

        owned.OwnedMask |= bit;

        // Flavor abilities: the just-bought one becomes the last ability.
        if (def.IsFlavor)
        {
            // The stored value is the index plus one, so index 0 is recorded as 1.
            owned.LastAbilityPlusOne = request.UpgradeIndex + 1;
        }

        ownedAll[ownedIdx] = owned;
        // Unit-upgrade purchase: A = unit type, B = upgrade index.
        LogPurchase(ref state, (byte)TelemetryKind.PurchaseUpgrade, playerId, request.UnitType, request.UpgradeIndex);
    }

    private bool TryReserveCell(
        ref SystemState state,
        Entity zoneEntity,
        int2 gridSize,
        int2 cellIndex,
        string kind,
        TeamID team,
        int playerSlot)
    {
        // Cells are flattened row-major. On a grid 4 wide, cell (1,2) gives 1 + 2*4 = 9.
        int flatIndex = cellIndex.x + cellIndex.y * gridSize.x;
        DynamicBuffer<OccupiedCell> occupied = SystemAPI.GetBuffer<OccupiedCell>(zoneEntity);

        // The bound is the buffer's length, not the grid dimensions.
        if (flatIndex < 0 || flatIndex >= occupied.Length)
        {
            Debug.LogWarning($"[Upgrade] REJECTED bad-index kind={kind} index={flatIndex} team={team} slot={playerSlot}");
            return false;
        }

        if (occupied[flatIndex].Value)
        {
            Debug.LogWarning($"[Upgrade] REJECTED already-built kind={kind} team={team} slot={playerSlot} cell=({cellIndex.x},{cellIndex.y})");
            return false;
        }

        // Marking the cell here is what FreeCell undoes when a later purchase check fails.
        occupied[flatIndex] = new OccupiedCell { Value = true };
        return true;
    }

    private void FreeCell(ref SystemState state, Entity zoneEntity, int2 gridSize, int2 cellIndex)
    {
        // There is no bounds check here. Callers only free a cell that TryReserveCell has just
        // accepted with the same arguments, so the index is already known to be valid.
        int flatIndex = cellIndex.x + cellIndex.y * gridSize.x;
        DynamicBuffer<OccupiedCell> occupied = SystemAPI.GetBuffer<OccupiedCell>(zoneEntity);
        occupied[flatIndex] = new OccupiedCell { Value = false };
    }
}
