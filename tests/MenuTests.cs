/*
 * Drives the Game scene's main menu and solo modes: the menu's contents, a race change in the
 * sandbox, a match against the computer, and a sandbox match where both sides place and fight.
 * Each test clicks through Hud buttons, then steps the harness until the ECS world shows the
 * expected markers or damaged units. It reads SpawnerData, UnitHealth and UnitTeam straight from
 * the default world's EntityManager.
 */
using System.Linq;
using Unity.Entities;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The main menu and the solo modes (scene Game).</summary>
public class MenuTests
{
    [Fact]
    public void MainMenuShowsEveryButtonAndTheVersion()
    {
        using var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);

        // Buttons are looked up only inside MainMenuRoot, so a button elsewhere on the HUD does
        // not count.
        var menu = Hud.Root.Q("MainMenuRoot");
        foreach (string text in new[] { "Host", "Join", "Solo Modes", "Replays", "Encyclopedia", "Settings", "Quit" })
        {
            Assert.True(Hud.Button(text, menu) != null, "no button " + text);
        }
        Assert.NotNull(menu.Q<Button>("BrowseGamesButton"));
        Assert.NotNull(menu.Q<Button>("ReportProblemButton"));
        Assert.Contains("version 114", menu.Q<Label>("VersionLabel").text);
    }

    [Fact]
    public void ARaceChangeInTheSandboxClearsTheSeatsMarkersAndReturnsTheirBits()
    {
        using var run = CombatTests.Match(fast: false);
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var catalog = em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonBuffer<UnitCatalogEntry>(true)
            .ToNativeArray(Unity.Collections.Allocator.Temp).ToArray();
        // The index of the first tier-1 unit of seat 0's race that is not spawn-only, the index
        // RequestPlacement takes.
        byte unit = (byte)System.Array.FindIndex(catalog, c => c.Race == SandboxSeats.Race(0) && c.Tier == 1 && !c.SpawnOnly);
        client.RequestPlacement(new Unity.Mathematics.int2(15, 0), unit);
        client.RequestPlacement(new Unity.Mathematics.int2(15, 2), unit);
        var markers = em.CreateEntityQuery(typeof(SpawnerData));
        // Both placements must become markers before the race change, or there would be nothing to
        // refund.
        Assert.True(run.StepUntil(() => markers.CalculateEntityCount() == 2, 30), string.Join("\n", run.Log.TakeLast(20)));

        // Bits are read after both placements were paid for.
        float bits = SandboxSeats.Currency(0);
        client.SandboxSetRace(0, RaceCatalog.Playable().First(r => r != SandboxSeats.Race(0)));
        // Checked without stepping, so the race change has to clear the seat's markers at once.
        Assert.Equal(0, markers.CalculateEntityCount());
        // The refund is twice the unit's cost, compared to 2 decimal places; with 400 bits and a
        // cost of 50, 500 is expected.
        Assert.Equal(bits + 2 * catalog[unit].Cost.ToFloat(), SandboxSeats.Currency(0), 2);
    }

    [Fact]
    public void VersusAiStartsAMatchWhereTheComputerPlaces()
    {
        using var run = new Harness("Game");
        MatchEndTests.StartVersusAi(run);

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var markers = em.CreateEntityQuery(typeof(SpawnerData));
        bool ComputerPlaced() => markers.ToComponentDataArray<SpawnerData>(Unity.Collections.Allocator.Temp)
            .ToArray().Any(m => m.TeamId == TeamID.B);
        // 60 * 120 frames give the computer a long allowance to place its first marker, and the
        // log tail explains a timeout.
        Assert.True(run.StepUntil(ComputerPlaced, 60 * 120), string.Join("\n", run.Log.TakeLast(40)));
    }

    [Fact]
    public void SandboxPlacesForBothSidesAndTheyFight()
    {
        using var run = new Harness("Game", 1f / 15);
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Sandbox and Replay"));
        Hud.Click(Hud.Button("Empty match"));
        var client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        Assert.True(run.StepUntil(() => client.SandboxReady, 600), string.Join("\n", run.Log.TakeLast(20)));

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var catalog = em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonBuffer<UnitCatalogEntry>(true)
            .ToNativeArray(Unity.Collections.Allocator.Temp).ToArray();
        // Each seat's race may differ, so the unit index is chosen per seat.
        byte FirstUnitOf(int seat) => (byte)System.Array.FindIndex(catalog, c => c.Race == SandboxSeats.Race(seat) && c.Tier == 1 && !c.SpawnOnly);
        client.RequestPlacement(new Unity.Mathematics.int2(15, 0), FirstUnitOf(0));
        client.SandboxPlaceAs(3);  // Team B's first seat, as the "Place as" list does
        // The same cell as seat 0's placement, but placed as seat 3 on team B.
        client.RequestPlacement(new Unity.Mathematics.int2(15, 0), FirstUnitOf(3));
        Hud.Click(Hud.Button("Go"));

        var markers = em.CreateEntityQuery(typeof(SpawnerData));
        // Two distinct team ids among the markers means both sides placed.
        bool BothPlaced() => markers.ToComponentDataArray<SpawnerData>(Unity.Collections.Allocator.Temp).ToArray()
            .Select(m => m.TeamId).Distinct().Count() == 2;
        Assert.True(run.StepUntil(BothPlaced, 30), string.Join("\n", run.Log.TakeLast(20)));
        // They fight: a unit of each side takes a hit.
        var units = em.CreateEntityQuery(new EntityQueryDesc { All = new ComponentType[] { typeof(UnitHealth), typeof(UnitTeam), typeof(UnitTypeId) }, None = new ComponentType[] { typeof(Objective) } });
        // Health and team are paired by position: both arrays come from the same query, so index i
        // is the same entity in each. Objectives are excluded so that a damaged base does not
        // count.
        bool BothHit() => units.ToComponentDataArray<UnitHealth>(Unity.Collections.Allocator.Temp).ToArray()
            .Zip(units.ToComponentDataArray<UnitTeam>(Unity.Collections.Allocator.Temp).ToArray())
            .Where(u => u.First.Current < u.First.Max).Select(u => u.Second.Id).Distinct().Count() == 2;
        Assert.True(run.StepUntil(BothHit, 15 * 120), string.Join("\n", run.Log.TakeLast(30)));
    }
}
