using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Xunit;

/// <summary>The flow of a match toward its end (issues J5, J27): waves that reach a base attack it.</summary>
public class MatchFlowTests
{
    private static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>Spawns one unit of a catalog type (matched by its display name) as SpawningSystem does.</summary>
    private static Entity Spawn(string displayName, TeamID team, float x, float y)
    {
        var em = Em;
        var entries = em.GetBuffer<UnitCatalogEntry>(em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonEntity());
        int type = Enumerable.Range(0, entries.Length).First(i => entries[i].DisplayName.ToString() == displayName);
        var ov = em.GetBuffer<UnitStatOverride>(em.CreateEntityQuery(typeof(UnitStatOverride)).GetSingletonEntity())[type];
        var counterEntity = em.CreateEntityQuery(typeof(SpawnCounter)).GetSingletonEntity();
        var counter = em.GetComponentData<SpawnCounter>(counterEntity);
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        UnitSpawnUtil.SpawnUnit(ref ecb, entries[type].Prefab, (byte)type, true, ov, 0f, team,
            new fp2(fp.FromFloat(x), fp.FromFloat(y)), ref counter, ov.Attack, ov.InnateAbility, ov.InnateOnHit,
            default, (byte)(team == TeamID.A ? 1 : 4));
        ecb.Playback(em);
        ecb.Dispose();
        em.SetComponentData(counterEntity, counter);
        return em.CreateEntityQuery(typeof(SpawnSequence)).ToEntityArray(Allocator.Temp).ToArray()
            .First(e => em.GetComponentData<SpawnSequence>(e).Value == counter.Next - 1);
    }

    /// <summary>A unit whose reach (range plus both bodies) passes its aggro range used to halt at
    /// that reach, where CombatSystem never picks the objective: a siege tank stood 13 from the
    /// enemy mini-base for the rest of the match. It now walks on until it is in range, sets up
    /// and shells the base.</summary>
    [Fact]
    public void ASiegeTankMarchesOnTheEnemyMiniBaseAndShellsIt()
    {
        using var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Sandbox and Replay"));
        Hud.Click(Hud.Button("Empty match"));
        Assert.True(run.StepUntil(() => run.Logged("[TestMode] ready"), 600));
        Hud.Click(Hud.Button("Go"));
        Hud.Click(Hud.Button("4x"));
        var phase = Em.CreateEntityQuery(typeof(MatchPhase));
        Assert.True(run.StepUntil(() => phase.GetSingleton<MatchPhase>().Running, 400));

        var miniB = Em.CreateEntityQuery(typeof(Objective), typeof(UnitTeam), typeof(UnitHealth)).ToEntityArray(Allocator.Temp).ToArray()
            .First(e => !Em.GetComponentData<Objective>(e).IsMainBase && Em.GetComponentData<UnitTeam>(e).Id == TeamID.B);
        var tank = Spawn("Siege Tank", TeamID.A, -6f, 0f);
        var health = Em.GetComponentData<UnitHealth>(miniB);
        Assert.True(run.StepUntil(() => Em.GetComponentData<UnitHealth>(miniB).Current < health.Max, 900),
            "tank at x=" + Em.GetComponentData<SimPosition>(tank).Value.x.ToFloat() + " target " + Em.GetComponentData<CombatState>(tank).Target);
        Assert.Equal(miniB, Em.GetComponentData<CombatState>(tank).Target);
        Assert.Equal(SiegePhase.Deployed, Em.GetComponentData<SiegeState>(tank).Phase);
    }
}
