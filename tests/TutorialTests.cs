using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The tutorial: Solo Modes > Tutorial > a chapter, driven through the Input System stand-in.</summary>
public class TutorialTests
{
    /// <summary>Solo Modes > Tutorial > the chapter's row, until its card shows a step.</summary>
    private static Harness StartChapter(int chapter)
    {
        var run = new Harness("Game");
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Tutorial"));
        Button row = Hud.Root.Query<Button>().ToList().First(b => Hud.Shown(b) && b.Query<Label>().ToList().Exists(l => l.text.StartsWith(chapter + ".  ")));
        Hud.Click(row);
        Assert.True(run.StepUntil(() => StepText().StartsWith("Step "), 600), string.Join("\n", run.Log.TakeLast(20)));
        return run;
    }

    /// <summary>The tutorial card's step counter ("Step 1 of 43").</summary>
    private static string StepText() => Hud.Root.Query<Label>().ToList().Select(l => l.text).FirstOrDefault(t => t.StartsWith("Step ") && t.Contains(" of ")) ?? "";

    /// <summary>Waits for the card to show the step (1-based), after the one-second "Nice!" pause.</summary>
    private static void ExpectStep(Harness run, int step)
    {
        Assert.True(run.StepUntil(() => StepText() == "Step " + step + " of 43", 180), "at " + StepText() + "\n" + string.Join("\n", run.Log.TakeLast(10)));
    }

    /// <summary>Clicks the tutorial card's Next (or Skip step) button.</summary>
    private static void ClickCardButton(string text) => Hud.Click(Hud.Button(text));

    [Fact]
    public void ChapterOneAdvancesAsTheCardsAsk()
    {
        using var run = StartChapter(1);
        Assert.Equal("Step 1 of 43", StepText());
        ClickCardButton("Next");
        ExpectStep(run, 2);
        Hud.Click(Hud.Root.Q("RaceCards")[0]);
        ExpectStep(run, 3);
        Hud.Click(Hud.Root.Q("RaceLockInButton"));
        ExpectStep(run, 4);

        foreach (Key key in new[] { Key.W, Key.A, Key.S, Key.D, Key.Z, Key.C })
        {
            HudTests.Tap(key);
        }
        ExpectStep(run, 5);
        HudTests.Tap(Key.Q);
        HudTests.Tap(Key.E);
        ExpectStep(run, 6);
        HudTests.ClickAt(HudTests.OnScreen(Hud.Root.Q("MinimapPanel")));
        ExpectStep(run, 7);
        HudTests.Tap(Key.Space);
        ExpectStep(run, 8);

        HudTests.ClickAt(HudTests.OnScreen(HudTests.CardButton("Tier\u00A01")));
        HudTests.ClickAt(HudTests.OnScreen(HudTests.CardButton("Riot Trooper")));
        ExpectStep(run, 9);
        Keyboard.current.Press(Key.LeftShift);
        for (int x = 0; x < 3; x++)
        {
            HudTests.ClickAt(HudTests.CellOnScreen(x, 0));
        }
        Keyboard.current.Release(Key.LeftShift);
        ExpectStep(run, 10);
        HudTests.Tap(Key.Escape);
        ExpectStep(run, 11);
        Assert.True(run.StepUntil(() => StepText() == "Step 12 of 43", 60 * 60), "at " + StepText());
        Assert.Equal(3, HudTests.Markers().Count);
        // The board's recorded opponent played its seat while the wave ran.
        Assert.Contains(HudTests.Em.CreateEntityQuery(typeof(SpawnerData)).ToComponentDataArray<SpawnerData>(Allocator.Temp).ToArray(), m => m.TeamId == TeamID.B);
    }

    [Fact]
    public void LaterChapterStartsAtItsOwnStepAndTheGateHoldsClicks()
    {
        using var run = StartChapter(3);
        Assert.Equal("Step 8 of 43", StepText());
        var races = HudTests.Em.CreateEntityQuery(typeof(PlayerRace)).GetSingletonBuffer<PlayerRace>(true);
        Assert.True(races[0].Chosen && races[0].Race == 0, "the player's seat is not the Earthlings");

        // The lesson lights Tier 1 only: the Bit Miner under the click lock does nothing.
        HudTests.ClickAt(HudTests.OnScreen(Hud.Root.Q<Button>("CardSlot4")));
        Assert.Equal(0, HudTests.Economy().IncomeUpgradesPurchased);
        HudTests.ClickAt(HudTests.OnScreen(HudTests.CardButton("Tier\u00A01")));
        HudTests.ClickAt(HudTests.OnScreen(HudTests.CardButton("Riot Trooper")));
        ExpectStep(run, 9);

        // Outside the lit bottom third, a click places nothing.
        HudTests.ClickAt(HudTests.CellOnScreen(0, HudTests.Zone().GridSize.y - 1));
        run.StepUntil(() => false, 5);
        Assert.Empty(HudTests.Markers());
        Assert.Equal("Step 9 of 43", StepText());
        HudTests.ClickAt(HudTests.CellOnScreen(0, 0));
        Assert.True(run.StepUntil(() => HudTests.Markers().Count == 1, 30));
    }

    [Fact]
    public void QuittingALessonLiftsItsLimitsForTheNextMatch()
    {
        using var run = StartChapter(3);
        Hud.Click(Hud.Button("Quit tutorial"));
        Assert.True(run.StepUntil(() => UnityEngine.Object.FindAnyObjectByType<PanelRenderer>() != null && Hud.Button("Solo Modes") != null, 300));
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Versus AI"));
        Hud.Click(Hud.Button("Start"));
        Assert.True(run.StepUntil(() => Hud.Shown(Hud.Root.Q("CommandCard")), 600));
        EngineHost.Step();
        Assert.True(Hud.Root.Q<Button>("CardSlot5").enabledSelf, "the tier button stays locked by the lesson");
        Assert.False(TutorialGate.ClickLock);
    }
}
