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
    public void VersusAiStartsAMatchWhereTheComputerPlaces()
    {
        using var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Versus AI"));
        Hud.Click(Hud.Button("Start"));

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var markers = em.CreateEntityQuery(typeof(SpawnerData));
        bool ComputerPlaced() => markers.ToComponentDataArray<SpawnerData>(Unity.Collections.Allocator.Temp)
            .ToArray().Any(m => m.TeamId == TeamID.B);
        Assert.True(run.StepUntil(ComputerPlaced, 60 * 120), string.Join("\n", run.Log.TakeLast(40)));
    }
}
