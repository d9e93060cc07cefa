using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Tracks the ordered "take all objectives" chain for each team.
/// When an objective dies, the chain falls through to that objective's NextObjective.
/// If an objective's entity stops existing, the chain falls back to the opposing team's main base.
///
/// Lives in FixedStepSimulationSystemGroup (before CombatSystem/FlowFieldMovementSystem) so targeting and
/// pathing always see fully up-to-date current-objective state in the same frame.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[UpdateBefore(typeof(CombatSystem))]
[UpdateBefore(typeof(FlowFieldMovementSystem))]
public partial struct ObjectiveTrackingSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        var em = state.EntityManager;
        em.CreateSingleton(new ObjectiveProgress
        {
            Initialized = false,
            CurrentForTeamA = Entity.Null,
            CurrentForTeamB = Entity.Null
        });
    }

    public void OnUpdate(ref SystemState state)
    {
        // Once the match is over, the current objectives stay frozen at their last values.
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        var progress = SystemAPI.GetSingletonRW<ObjectiveProgress>();

        if (!progress.ValueRO.Initialized && !TryInitialize(ref state, ref progress.ValueRW))
            return;

        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(true);
        var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);

        var currentA = progress.ValueRO.CurrentForTeamA;
        var currentB = progress.ValueRO.CurrentForTeamB;

        // Existence is judged by UnitHealth alone: an objective that lost that component is
        // treated as gone and replaced by the main base.
        if (currentA != Entity.Null && !healthLookup.HasComponent(currentA))
        {
            Debug.LogWarning("[Objective] Team A's current objective no longer exists -- falling back to Team B's main base.");
            currentA = FindMainBase(ref state, TeamID.B);
        }

        if (currentB != Entity.Null && !healthLookup.HasComponent(currentB))
        {
            Debug.LogWarning("[Objective] Team B's current objective no longer exists -- falling back to Team A's main base.");
            currentB = FindMainBase(ref state, TeamID.A);
        }

        // Advance runs after the fallback, so a fallback base that is already dead moves straight
        // on to its NextObjective in the same update.
        progress.ValueRW.CurrentForTeamA = Advance(currentA, ref healthLookup, ref objectiveLookup);
        progress.ValueRW.CurrentForTeamB = Advance(currentB, ref healthLookup, ref objectiveLookup);
    }

    private Entity Advance(Entity current, ref ComponentLookup<UnitHealth> healthLookup,
                           ref ComponentLookup<Objective> objectiveLookup)
    {
        if (current == Entity.Null)
            return current;

        // An entity without UnitHealth counts as alive, so an objective that has no health is
        // never advanced past here.
        bool alive = !healthLookup.HasComponent(current) || !healthLookup[current].IsDead;
        if (alive) return current;

        // Dead -- advance to the next objective in the chain (or null if this was the last one).
        if (!objectiveLookup.HasComponent(current)) return Entity.Null;
        // NextObjective may be Entity.Null, which ends that team's chain; a null current is
        // returned unchanged on every later update.
        return objectiveLookup[current].NextObjective;
    }

    /// <summary>
    /// Once both teams' zone configs exist, grabs each team's entry point, using the opposing
    /// main base when no first objective is set. Returns false if not everything is ready yet --
    /// we'll retry next frame.
    /// </summary>
    private bool TryInitialize(ref SystemState state, ref ObjectiveProgress progress)
    {
        TeamZoneConfig configA = default;
        TeamZoneConfig configB = default;
        bool haveA = false, haveB = false;

        foreach (var config in SystemAPI.Query<RefRO<TeamZoneConfig>>())
        {
            // Any config whose team is not A is taken as team B; with several configs per team,
            // the last one seen wins.
            if (config.ValueRO.Team == TeamID.A) { configA = config.ValueRO; haveA = true; }
            else { configB = config.ValueRO; haveB = true; }
        }

        if (!haveA || !haveB) return false;

        var firstA = configA.FirstObjective;
        var firstB = configB.FirstObjective;

        if (firstA == Entity.Null) firstA = FindMainBase(ref state, TeamID.B);
        if (firstB == Entity.Null) firstB = FindMainBase(ref state, TeamID.A);
        // If either team has no first objective and no opposing main base, nothing is stored and
        // initialization is retried on the next update.
        if (firstA == Entity.Null || firstB == Entity.Null) return false;

        progress.CurrentForTeamA = firstA;
        progress.CurrentForTeamB = firstB;
        progress.Initialized = true;
        return true;
    }

    private Entity FindMainBase(ref SystemState state, TeamID team)
    {
        foreach (var (objective, teamRef, entity) in
                 SystemAPI.Query<RefRO<Objective>, RefRO<UnitTeam>>().WithEntityAccess().WithAll<BaseTag>())
        {
            // Only entities with BaseTag, Objective and UnitTeam are candidates; the first main
            // base found for the team is returned.
            if (teamRef.ValueRO.Id == team && objective.ValueRO.IsMainBase)
                return entity;
        }
        return Entity.Null;
    }
}
