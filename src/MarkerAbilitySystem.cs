using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Resolves queued <see cref="PendingAbilityChoice"/> entries to the addressed
/// player's marker (matched by team, player slot and cell) and stores the
/// validated choice on its <see cref="SpawnerData"/>. Runs between the marker
/// placement and spawning systems.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateAfter(typeof(MarkerPlacementSystem))]
[UpdateBefore(typeof(SpawningSystem))]
public partial struct MarkerAbilitySystem : ISystem
{
    /// <summary>
    /// One entity carrying the queue buffer is created here, so GetSingletonBuffer in OnUpdate
    /// finds exactly one match.
    /// </summary>
    public void OnCreate(ref SystemState state)
    {
        // The singleton buffer that ability choices are queued on.
        var plane = state.EntityManager.CreateEntity();
        state.EntityManager.AddBuffer<PendingAbilityChoice>(plane);
    }

    public void OnUpdate(ref SystemState state)
    {
        // Once the match is over, queued choices stay in the buffer unprocessed.
        if (SystemAPI.HasSingleton<MatchState>() && SystemAPI.GetSingleton<MatchState>().MatchOver) return;

        var plane = SystemAPI.GetSingletonBuffer<PendingAbilityChoice>();
        if (plane.Length == 0) return;
        if (!SystemAPI.HasSingleton<UnitUpgradeDef>()
            || !SystemAPI.HasSingleton<PlayerUnitUpgrades>()
            || !SystemAPI.HasSingleton<UnitCatalogEntry>()) return;

        // Choices are copied out and the buffer emptied before validating, so rejected entries are
        // dropped rather than retried on the next update.
        var choices = plane.ToNativeArray(Allocator.Temp);
        plane.Clear();

        // A player may only pick an ability they own.
        var upgrades = SystemAPI.GetSingletonBuffer<UnitUpgradeDef>();
        var unitUpgrades = SystemAPI.GetSingletonBuffer<PlayerUnitUpgrades>();
        var catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>();

        foreach (var c in choices)
        {
            // Flattens team and slot into one row index: team A keeps its slot, and any other team
            // is offset by 3. For example, team B slot 1 becomes 4.
            int teamSlot = c.Team == TeamID.A ? c.PlayerSlot : c.PlayerSlot + 3;
            Entity match = Entity.Null;
            SpawnerData spawner = default;
            foreach (var (sp, e) in
                     SystemAPI.Query<RefRO<SpawnerData>>().WithEntityAccess())
            {
                // A marker matches only when team, slot and cell all agree. The first match ends
                // the scan.
                if (sp.ValueRO.TeamId != c.Team || sp.ValueRO.PlayerSlot != c.PlayerSlot) continue;
                if (sp.ValueRO.Cell.Equals(c.Cell)) { match = e; spawner = sp.ValueRO; break; }
            }

            if (match == Entity.Null)
            {
                Debug.LogWarning($"[MarkerAbility] REJECTED no-marker cell=({c.Cell.x},{c.Cell.y}) team={c.Team} slot={c.PlayerSlot}");
                continue;
            }

            // The choice must be a flavour upgrade of the marker's unit type
            // that the addressed player owns.
            if (c.Choice >= 0)
            {
                // Both checks must pass: the upgrade definitions must list this index as a flavour
                // for the unit type, and the player's ownership bit must be set.
                int unitType = spawner.UnitType;
                bool unitExists = false;
                for (int i = 0; i < upgrades.Length; i++)
                    if (upgrades[i].UnitType == unitType && upgrades[i].Index == c.Choice && upgrades[i].IsFlavor)
                    { unitExists = true; break; }
                // Ownership rows hold one entry per catalog unit for each team slot. For example,
                // with 5 catalog entries, teamSlot 4 and unitType 2 give index 22.
                int uiIdx = teamSlot * catalog.Length + unitType;
                bool owned = teamSlot >= 0 && uiIdx >= 0 && uiIdx < unitUpgrades.Length
                    && (unitUpgrades[uiIdx].OwnedMask & (1u << c.Choice)) != 0;
                if (!unitExists || !owned)
                {
                    Debug.LogWarning($"[MarkerAbility] REJECTED not-an-owned-ability unitType={unitType} choice={c.Choice} team={c.Team} slot={c.PlayerSlot}");
                    continue;
                }
            }
            else if (c.Choice != AbilityChoices.Auto && c.Choice != AbilityChoices.None)
            {
                Debug.LogWarning($"[MarkerAbility] REJECTED bad-choice choice={c.Choice}");
                continue;
            }

            // SpawnerData is a copy taken during the query, so it must be written back explicitly.
            spawner.AbilityChoice = c.Choice;
            state.EntityManager.SetComponentData(match, spawner);
        }
        choices.Dispose();
    }
}
