using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Runs before SpawningSystem, so waves only start once EVERY connected slot has
/// a race (or one was already chosen by a prior round). Also drains PendingRaceChoice into PlayerRace, fail-closed
/// like SpawningSystem/UpgradeSystem -- unknown PlayerId or out-of-range race is rejected, not wrapped.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(EconomySystem))]
[UpdateBefore(typeof(SpawningSystem))]
public partial struct RaceSelectionSystem : ISystem
{
    /// <summary>
    /// Creates the singleton holding the match phase, one race slot per player and the queue of
    /// incoming race requests.
    /// </summary>
    public void OnCreate(ref SystemState state)
    {
        Entity singleton = state.EntityManager.CreateEntity();
        state.EntityManager.AddComponentData(singleton, new MatchPhase { RacesChosen = false });
        DynamicBuffer<PlayerRace> races = state.EntityManager.AddBuffer<PlayerRace>(singleton);
        // Six slots, matching the bits checked against the disconnected mask below; every slot
        // starts unchosen with race 255.
        for (int i = 0; i < 6; i++)
        {
            races.Add(new PlayerRace { Race = 255, Chosen = false });
        }
        state.EntityManager.AddBuffer<PendingRaceChoice>(singleton);
    }

    public void OnUpdate(ref SystemState state)
    {
        Entity phaseEntity = SystemAPI.GetSingletonEntity<MatchPhase>();
        MatchPhase phase = SystemAPI.GetComponent<MatchPhase>(phaseEntity);
        DynamicBuffer<PendingRaceChoice> pending = SystemAPI.GetSingletonBuffer<PendingRaceChoice>(isReadOnly: false);

        // Once the match is open, late requests are discarded each tick so they can never change a
        // locked race.
        if (phase.RacesChosen)
        {
            pending.Clear();
            // The countdown stops at zero rather than going negative; 300 fixed ticks is announced
            // as 5 seconds.
            if (phase.StartCountdownTicks > 0)
            {
                phase.StartCountdownTicks--;
                SystemAPI.SetComponent(phaseEntity, phase);
            }
            return;
        }

        DynamicBuffer<PlayerRace> playerRaces = SystemAPI.GetSingletonBuffer<PlayerRace>(isReadOnly: false);
        for (int i = 0; i < pending.Length; i++)
        {
            PendingRaceChoice request = pending[i];
            // Race 255 withdraws a pick, resetting that slot to unchosen so the player can choose
            // again.
            if (request.Race == 255)
            {
                if (request.PlayerId >= 0 && request.PlayerId < playerRaces.Length)
                {
                    playerRaces[request.PlayerId] = new PlayerRace { Race = 255, Chosen = false };
                }
                continue;
            }

            // Requests with an out-of-range player or a race of 8 or more are logged and dropped.
            if (request.PlayerId < 0 || request.PlayerId >= playerRaces.Length || request.Race >= 8)
            {
                UnityEngine.Debug.LogWarning($"[RaceSelect] REJECTED invalid request player={request.PlayerId} race={request.Race}");
                continue;
            }
            PlayerRace current = playerRaces[request.PlayerId];
            if (current.Chosen)
            {
                continue; // first valid choice per player wins; later ones are ignored, not wrapped
            }
            // Only valid, first-time picks reach here; the Hidden flag is stored with the race.
            playerRaces[request.PlayerId] = new PlayerRace { Race = request.Race, Chosen = true, Hidden = request.Hidden };
        }
        pending.Clear(); // drain every tick, including malformed ones

        // With no DisconnectedPlayers singleton, every slot counts as connected and must pick.
        byte disconnected = SystemAPI.HasSingleton<DisconnectedPlayers>() ? SystemAPI.GetSingleton<DisconnectedPlayers>().Mask : (byte)0;
        for (int p = 0; p < playerRaces.Length; p++)
        {
            if ((disconnected & (1 << p)) != 0)
            {
                continue; // a disconnected slot has no player to pick -- don't block the match on them
            }
            if (!playerRaces[p].Chosen)
            {
                return; // someone still hasn't picked -- keep Formation open, don't start yet
            }
        }

        // Reached only when every connected slot has chosen; this runs once because the early
        // return above takes over afterwards.
        phase.RacesChosen = true;
        // Placement stays open the whole time; the gates for everything else start here, and everyone
        // gets a heads-up window to finish setting up before creeps move.
        phase.StartCountdownTicks = MatchPhase.CountdownTicks;
        SystemAPI.SetComponent(phaseEntity, phase);
        UnityEngine.Debug.Log($"[RaceSelect] All connected players locked in -- placing is open now; economy and wave timer start after the {MatchPhase.CountdownSeconds}s countdown.");

        // The catalog dump is a one-time log at lock-in, listing index, name, race and spawn-only
        // flag.
        if (SystemAPI.HasSingleton<UnitCatalogEntry>())
        {
            DynamicBuffer<UnitCatalogEntry> catalog = SystemAPI.GetSingletonBuffer<UnitCatalogEntry>(isReadOnly: false);
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            for (int i = 0; i < catalog.Length; i++)
            {
                names.Append($"{i}:{catalog[i].DisplayName}(race{catalog[i].Race}{(catalog[i].SpawnOnly ? ",spawnOnly" : "")}) ");
            }
            UnityEngine.Debug.Log($"[RaceSelect] unit catalog: {names}");
        }
    }
}
