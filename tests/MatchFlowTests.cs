using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Xunit;

/// <summary>The flow of a match toward its end (issues J5, J27): waves that reach a base attack it.</summary>
public class MatchFlowTests
{
    private static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>A unit whose reach (range plus both bodies) passes its aggro range used to halt at
    /// that reach, where CombatSystem never picks the objective: a siege tank stood 13 from the
    /// enemy mini-base for the rest of the match. It now walks on until it is in range, sets up
    /// and shells the base.</summary>
    [Fact]
    public void ASiegeTankMarchesOnTheEnemyMiniBaseAndShellsIt()
    {
        using var run = CombatTests.Match();

        var miniB = Em.CreateEntityQuery(typeof(Objective), typeof(UnitTeam), typeof(UnitHealth)).ToEntityArray(Allocator.Temp).ToArray()
            .First(e => !Em.GetComponentData<Objective>(e).IsMainBase && Em.GetComponentData<UnitTeam>(e).Id == TeamID.B);
        var tank = CombatTests.Spawn("Siege Tank", TeamID.A, -6f, 0f);
        var health = Em.GetComponentData<UnitHealth>(miniB);
        Assert.True(run.StepUntil(() => Em.GetComponentData<UnitHealth>(miniB).Current < health.Max, 900),
            "tank at x=" + Em.GetComponentData<SimPosition>(tank).Value.x.ToFloat() + " target " + Em.GetComponentData<CombatState>(tank).Target);
        Assert.Equal(miniB, Em.GetComponentData<CombatState>(tank).Target);
        Assert.Equal(SiegePhase.Deployed, Em.GetComponentData<SiegeState>(tank).Phase);
    }
}
