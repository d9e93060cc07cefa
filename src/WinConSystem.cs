using Unity.Entities;
using Unity.Burst;
using UnityEngine;

// Simulation System: Evaluates win conditions by tracking Main Bases.
// Destroying a team's main base wins the match for the other team.
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
public partial struct WinConSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        var em = state.EntityManager;
        // The singleton must exist before OnUpdate, since GetSingleton throws when no MatchState
        // entity is present; Winner is only meaningful once MatchOver is true.
        em.CreateSingleton(new MatchState { MatchOver = false, Winner = TeamID.A });
    }

    public void OnUpdate(ref SystemState state)
    {
        // Once the match is over the result is frozen, so a later base death cannot overwrite the
        // recorded winner.
        if (SystemAPI.GetSingleton<MatchState>().MatchOver) return;

        foreach (var (health, teamEnum, obj) in
                 SystemAPI.Query<RefRO<UnitHealth>, RefRO<UnitTeam>, RefRO<Objective>>()
                   .WithAll<BaseTag>())
        {
            if (!obj.ValueRO.IsMainBase) continue;

            if (health.ValueRO.IsDead)
            {
                // Only two teams are assumed: any team id other than 0 hands the win to team A.
                TeamID winner = (byte)teamEnum.ValueRO.Id == 0 ? TeamID.B : TeamID.A;
                var matchState = SystemAPI.GetSingletonRW<MatchState>();
                matchState.ValueRW.MatchOver = true;
                matchState.ValueRW.Winner = winner;
                Debug.Log($"Team {winner} wins! Team {teamEnum.ValueRO.Id}'s base was destroyed.");
                break; // One main base destroyed is enough to end the game.
            }
        }
    }

}
