using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// The one door from player orders into the simulation. Every peer, replay and self-play run
/// hands each seat's commands for a tick to Apply, in seat order, before it steps the fixed-step
/// group; Apply turns each order into the request buffer its system drains on that step
/// (PendingPlacement, PendingMove, PendingAbilityChoice, PendingUpgrade, PendingDigitalWipe,
/// PendingRaceChoice), or writes the few orders that need no system (hold formation, forfeit)
/// straight into the seat's state. The checks that cost money or cells stay in the systems.
/// </summary>
public static class SimCommands
{
    /// <summary>Seats per team: seats 0-2 are team A, 3-5 team B.</summary>
    const int SeatsPerTeam = 3;

    /// <summary>Total seats.</summary>
    const int Seats = 6;

    /// <summary>
    /// Applies one order from seat <paramref name="playerId"/> (0-5) to the default world. The team
    /// and the slot within the team come from the seat, not from the order, so a peer cannot act
    /// for the other side.
    /// </summary>
    public static void Apply(InputCommand cmd, int playerId)
    {
        if (cmd.Type == CommandType.None) return;

        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated)
        {
            Debug.LogWarning($"[SimCommands] DROPPED {cmd.Type} from player {playerId}: no simulation world");
            return;
        }
        if (playerId < 0 || playerId >= Seats)
        {
            Debug.LogWarning($"[SimCommands] DROPPED {cmd.Type}: player {playerId} is not a seat");
            return;
        }

        EntityManager em = world.EntityManager;
        TeamID team = playerId < SeatsPerTeam ? TeamID.A : TeamID.B;
        int slot = playerId % SeatsPerTeam;
        if (cmd.Team != team)
        {
            Debug.LogWarning($"[SimCommands] {cmd.Type} from player {playerId} says team {cmd.Team}; the seat's team {team} is used");
        }

        switch (cmd.Type)
        {
            case CommandType.PlaceMarker:
                Queue(em, new PendingPlacement
                {
                    Team = team,
                    PlayerSlot = slot,
                    CellIndex = cmd.TargetMarkerId,
                    UnitType = cmd.UnitType,
                });
                break;

            case CommandType.MoveMarker:
                // The destination is packed as y in the high 16 bits and x in the low 16.
                Queue(em, new PendingMove
                {
                    Team = team,
                    PlayerSlot = slot,
                    Source = cmd.TargetMarkerId,
                    Dest = new int2(cmd.ParamA & 0xFFFF, cmd.ParamA >> 16),
                });
                break;

            case CommandType.SetMarkerAbility:
                Queue(em, new PendingAbilityChoice
                {
                    Team = team,
                    PlayerSlot = slot,
                    Cell = cmd.TargetMarkerId,
                    Choice = cmd.ParamA,
                });
                break;

            case CommandType.BuildEconomyUpgrade:
            case CommandType.BuildTierUpgrade:
            case CommandType.BuyUnitUpgrade:
                Queue(em, new PendingUpgrade
                {
                    Team = team,
                    PlayerSlot = slot,
                    CellIndex = cmd.TargetMarkerId,
                    IsTierUpgrade = cmd.Type == CommandType.BuildTierUpgrade,
                    IsUnitUpgrade = cmd.Type == CommandType.BuyUnitUpgrade,
                    UnitType = cmd.UnitType,
                    UpgradeIndex = cmd.ParamA,
                });
                break;

            case CommandType.SelectRace:
                // The race is the low byte; bit 8 asks for the pick to stay hidden.
                Queue(em, new PendingRaceChoice
                {
                    PlayerId = playerId,
                    Race = (byte)(cmd.ParamA & 0xFF),
                    Hidden = (cmd.ParamA & 0x100) != 0,
                });
                break;

            case CommandType.UnselectRace:
                Queue(em, new PendingRaceChoice { PlayerId = playerId, Race = RaceLimits.Unchosen });
                break;

            case CommandType.SetHoldFormation:
                SetHoldFormation(em, playerId, cmd.ParamA != 0);
                break;

            case CommandType.DigitalWipe:
                FireDigitalWipe(em, playerId, team);
                break;

            case CommandType.Forfeit:
                Forfeit(em, (TeamID)(byte)cmd.ParamA);
                break;

            default:
                Debug.LogWarning($"[SimCommands] DROPPED unknown command {(byte)cmd.Type} from player {playerId}");
                break;
        }
    }

    /// <summary>
    /// True once every connected seat has locked in its race (the match's start: placement opens,
    /// and the countdown to the first wave runs).
    /// </summary>
    public static bool MatchStarted() => SandboxSeats.RacesChosen();

    /// <summary>Appends a request to the one buffer of its type (made by its system's OnCreate).</summary>
    static void Queue<T>(EntityManager em, T request) where T : unmanaged, IBufferElementData
    {
        if (!TryGetSingletonEntity<T>(em, out Entity holder))
        {
            Debug.LogWarning($"[SimCommands] DROPPED {typeof(T).Name}: its request buffer does not exist");
            return;
        }
        em.GetBuffer<T>(holder).Add(request);
    }

    /// <summary>Switches hold formation for the seat; it applies from the seat's next spawn.</summary>
    static void SetHoldFormation(EntityManager em, int playerId, bool hold)
    {
        if (!TryGetSingletonEntity<PlayerEconomy>(em, out Entity holder)) return;
        DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(holder);
        if (playerId >= economies.Length) return;
        PlayerEconomy economy = economies[playerId];
        economy.HoldFormation = hold;
        economies[playerId] = economy;
    }

    /// <summary>
    /// The seat's once-per-match Digital Wipe: marks it used and asks DigitalWipeSystem to clear the
    /// other team's units on this step. Refused before the match runs, after it ends, or when used.
    /// </summary>
    static void FireDigitalWipe(EntityManager em, int playerId, TeamID team)
    {
        if (IsMatchOver(em) || !IsRunning(em))
        {
            Debug.LogWarning($"[SimCommands] REJECTED wipe from player {playerId}: the match is not running");
            return;
        }
        if (!TryGetSingletonEntity<PlayerEconomy>(em, out Entity holder)) return;
        DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(holder);
        if (playerId >= economies.Length) return;
        PlayerEconomy economy = economies[playerId];
        if (economy.DigitalWipeUsed)
        {
            Debug.LogWarning($"[SimCommands] REJECTED wipe from player {playerId}: already used");
            return;
        }
        economy.DigitalWipeUsed = true;
        economies[playerId] = economy;
        Queue(em, new PendingDigitalWipe { VictimTeam = team == TeamID.A ? TeamID.B : TeamID.A });
        Debug.Log($"[SimCommands] player {playerId} fired the Digital Wipe on team {(team == TeamID.A ? TeamID.B : TeamID.A)}");
    }

    /// <summary>The relay's forfeit for a team that has gone: the other team wins at once.</summary>
    static void Forfeit(EntityManager em, TeamID loser)
    {
        if (!TryGetSingletonEntity<MatchState>(em, out Entity holder)) return;
        MatchState state = em.GetComponentData<MatchState>(holder);
        if (state.MatchOver) return;
        state.MatchOver = true;
        state.Forfeit = true;
        state.Winner = loser == TeamID.A ? TeamID.B : TeamID.A;
        em.SetComponentData(holder, state);
        Debug.Log($"[SimCommands] Team {loser} forfeits; Team {state.Winner} wins");
    }

    /// <summary>True once the match has a result.</summary>
    internal static bool IsMatchOver(EntityManager em)
    {
        return TryGetSingletonEntity<MatchState>(em, out Entity holder)
            && em.GetComponentData<MatchState>(holder).MatchOver;
    }

    /// <summary>True when the opening countdown is over (or when no match phase exists).</summary>
    static bool IsRunning(EntityManager em)
    {
        return !TryGetSingletonEntity<MatchPhase>(em, out Entity holder)
            || em.GetComponentData<MatchPhase>(holder).Running;
    }

    /// <summary>The one entity carrying <typeparamref name="T"/>; false when there is none or several.</summary>
    static bool TryGetSingletonEntity<T>(EntityManager em, out Entity entity)
    {
        using (EntityQuery query = em.CreateEntityQuery(ComponentType.ReadWrite<T>()))
        {
            return query.TryGetSingletonEntity<T>(out entity);
        }
    }
}
