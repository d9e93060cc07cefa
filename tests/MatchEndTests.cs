/*
 * Plays local matches in the Game scene and checks how they end and what they leave behind: the
 * defeat screen and results table, telemetry and the kept replay, a return to the menu that
 * replaces the ECS world, the quit exit code, and state hashes that agree between a live match and
 * its replay. StartVersusAi is a shared helper that MenuTests also calls. DestroyMainBase ends a
 * match by writing the base's health directly, without combat.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The end of a match (scene Game): winner, results screen, telemetry, state hashes, leaving.</summary>
public class MatchEndTests
{
    /// <summary>Solo Modes, Versus AI, Start: a local match against one computer seat.</summary>
    internal static LockstepClient StartVersusAi(Harness run)
    {
        // Waits for the main menu, then clicks the three buttons in one frame; callers step until
        // the returned client's tick advances.
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Versus AI"));
        Hud.Click(Hud.Button("Start"));
        return Object.FindAnyObjectByType<LockstepClient>();
    }

    /// <summary>
    /// GetSingleton needs exactly one MatchState entity in the default world.
    /// </summary>
    internal static MatchState State()
        => World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(typeof(MatchState)).GetSingleton<MatchState>();

    [Fact]
    public void AFallenMainBaseEndsTheMatchWithResultsTelemetryAndAReplay()
    {
        using var run = new Harness("Game", 0.5f);
        LockstepClient client = StartVersusAi(run);
        // The first waves meet (about 40 s of match), then Team A's main base falls.
        Assert.True(run.StepUntil(() => client.CurrentTick >= 2400, 400));
        // Health is written directly between frames; the match systems see the dead main base on
        // the next steps.
        DestroyMainBase(TeamID.A);
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // DEFEAT is expected because the local player is on team A, whose base was destroyed.
        Assert.True(run.StepUntil(() => State().MatchOver && Hud.Root.Query<Label>().ToList().Any(l => l.text == "DEFEAT" && Hud.Shown(l)), 20));
        Assert.Equal(TeamID.B, State().Winner);
        Assert.False(State().Forfeit);

        // The results table: a row per player (name, race, fielded, lost, kills, damage, dps,
        // healing, hps, bits earned, upgrades) holding what the match did.
        Label you = Hud.Root.Query<Label>().ToList().First(l => l.text.EndsWith("(you)"));
        // The label ending in (you) sits two levels below the table; the table's first child is
        // skipped as the header, and each remaining row becomes its label texts in column order.
        var rows = you.parent.parent.Children().Skip(1)
            .Select(r => r.Query<Label>().ToList().Select(l => l.text).ToArray()).ToList();
        Assert.Equal(2, rows.Count);
        // The indexes follow the column list above: 2 is fielded, 5 is damage and 9 is bits
        // earned.
        string[] computer = rows.Single(r => !r[0].EndsWith("(you)"));
        Assert.True(Number(computer[2]) > 0, string.Join(" | ", computer));
        Assert.True(Number(computer[5]) > 0, string.Join(" | ", computer));
        Assert.All(rows, r => Assert.True(Number(r[9]) > 0, string.Join(" | ", r)));

        // Telemetry must build from the finished match's world, and neither the failure log nor a
        // missing replay copy is allowed.
        Assert.True(TelemetryExport.Build(em).Length > 0);
        Assert.False(run.Logged("[Telemetry] Could not build"));
        Assert.True(run.Logged("[Replay] Kept a copy of game"));
    }

    [Fact]
    public void TwoBrainsPlayEachOtherAndTheSimulationTakesTheirOrders()
    {
        using var run = new Harness("Game", 0.5f);
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Spectator mode"));
        Hud.Click(Hud.Button("Start watching"));
        LockstepClient client = Object.FindAnyObjectByType<LockstepClient>();
        Assert.True(client.IsSpectator);

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var markers = em.CreateEntityQuery(typeof(SpawnerData));
        // Reads all markers again on every call; a team counts as placed once any of its markers
        // exists.
        bool Placed(TeamID team) => markers.ToComponentDataArray<SpawnerData>(Allocator.Temp).ToArray().Any(m => m.TeamId == team);
        Assert.True(run.StepUntil(() => Placed(TeamID.A) && Placed(TeamID.B), 400), string.Join("\n", run.Log.TakeLast(20)));
        // Neither computer's orders may be rejected by the simulation's command checks.
        Assert.False(run.Logged("[SimCommands] REJECTED"));
    }

    [Fact]
    public void ReturnToMenuReloadsTheSceneWithFreshWorlds()
    {
        using var run = new Harness("Game", 0.25f);
        LockstepClient client = StartVersusAi(run);
        Assert.True(run.StepUntil(() => client.CurrentTick >= 120, 100));
        // Kept so the test can check that the reload disposed the old world.
        World before = World.DefaultGameObjectInjectionWorld;

        MatchSession.ReturnToMenu();
        Assert.True(run.StepUntil(() => !MatchSession.Resetting && Hud.Button("Solo Modes") != null, 60), string.Join("\n", run.Log.TakeLast(15)));

        Assert.False(before.IsCreated);
        World after = World.DefaultGameObjectInjectionWorld;
        Assert.True(after.IsCreated);
        // A non-empty catalog shows the new world is loaded and not merely created.
        Assert.False(after.EntityManager.CreateEntityQuery(typeof(UnitCatalogEntry)).IsEmptyIgnoreFilter);
        Assert.False(State().MatchOver);
        Assert.NotSame(client, Object.FindAnyObjectByType<LockstepClient>());
    }

    [Fact]
    public void QuitButtonQuitsTheGame()
    {
        using var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Quit") != null, 120);
        Hud.Click(Hud.Button("Quit"));
        Assert.True(run.StepUntil(() => EngineHost.HasQuit, 5));
        Assert.Equal(0, EngineHost.ExitCode);
    }

    [Fact]
    public void TheSameCommandsHashTheSameAndDesyncTestChangesTheSharedHash()
    {
        using var run = new Harness("Game", 0.25f);
        // SharedHashes is static, so it is cleared first to hold only this match's hashes.
        SimDiag.SharedHashes.Clear();
        LockstepClient client = StartVersusAi(run);
        Assert.True(run.StepUntil(() => client.CurrentTick >= 2000, 400));
        var live = SimDiag.SharedHashes.Where(h => h.tick <= 1950).ToList();
        // Exactly thirteen hashes up to tick 1950, at 1 to 13 times HashShareEvery, with none at
        // tick 0.
        Assert.Equal(Enumerable.Range(1, 13).Select(i => i * SimDiag.HashShareEvery), live.Select(h => h.tick));
        MatchSession.ReturnToMenu();
        Assert.True(run.StepUntil(() => !MatchSession.Resetting && Hud.Button("Replays") != null, 60));
        // Single requires exactly one replay file in the client folder, the one this match wrote.
        string file = System.IO.Directory.GetFiles(ReplayFile.ClientFolder).Single();
        Assert.True(ReplayFile.TryRead(file, out ReplayData data, out string why), why);
        // Seat 3, on team B, must have placed within the first 1800 ticks, so the replay holds
        // commands to reproduce.
        Assert.Contains(data.Ticks.Take(1800), t => t.Bundle[3].Any(c => c.Type == CommandType.PlaceMarker));

        List<(int, int)> Replayed()
        {
            // Clears the static list so only the replay's hashes are compared; the client is
            // looked up again because the reload replaced the old one.
            SimDiag.SharedHashes.Clear();
            LockstepClient watcher = Object.FindAnyObjectByType<LockstepClient>();
            ReplayHost.Play(Hud.Root, watcher, data, 0, 16f, false);
            Assert.True(run.StepUntil(() => watcher.ReplayCurrentTick > 1950, 200));
            return SimDiag.SharedHashes.Where(h => h.tick <= 1950).ToList();
        }
        // The same commands must give the same hash at every shared tick.
        Assert.Equal(live, Replayed());

        MatchSession.ReturnToMenu();
        Assert.True(run.StepUntil(() => !MatchSession.Resetting && Hud.Button("Replays") != null, 60));
        // From tick 300 the simulation is perturbed on purpose: the first hash still matches, so
        // the change comes after it, and every later hash must differ.
        SimDiag.DesyncTestFrom = 300;
        var perturbed = Replayed();
        Assert.Equal(live.Take(1), perturbed.Take(1));
        Assert.All(live.Skip(1).Zip(perturbed.Skip(1)), p => Assert.NotEqual(p.First.Item2, p.Second.Item2));
    }

    /// <summary>The team's main base falls: its health goes to zero and it is marked dead.</summary>
    internal static void DestroyMainBase(TeamID team)
    {
        // Changes every main base of the team, without stepping a frame; a team with no main base
        // is left untouched.
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var bases = em.CreateEntityQuery(typeof(Objective), typeof(UnitHealth), typeof(UnitTeam));
        foreach (Entity e in bases.ToEntityArray(Allocator.Temp))
        {
            if (em.GetComponentData<Objective>(e).IsMainBase && em.GetComponentData<UnitTeam>(e).Id == team)
            {
                UnitHealth h = em.GetComponentData<UnitHealth>(e);
                h.Current = fp.zero;
                h.ShieldCurrent = fp.zero;
                h.IsDead = true;
                em.SetComponentData(e, h);
            }
        }
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Any reads thousands separators and decimal points the
    /// same way under any machine locale; text that is not a number throws.
    /// </summary>
    private static float Number(string text) => float.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture);
}
