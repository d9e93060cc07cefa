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

        // The lit unit, clicked where the lesson lights it.
        HudTests.ClickAt(SettledLitCentre(run, 0));
        ExpectStep(run, 13);
        for (int step = 14; step <= 31; step++)
        {
            ClickCardButton("Next");
            ExpectStep(run, step);
        }

        // A Bit Generator on the lit square of the economy zone.
        HudTests.ClickAt(SettledLitCentre(run, 0));
        ExpectStep(run, 32);
        Assert.Equal(1, HudTests.Economy().IncomeUpgradesPurchased);
        ClickCardButton("Next");
        ExpectStep(run, 33);

        // The next tier on the lit square of the tier zone, once time has brought the bits.
        Vector2 tierSquare = SettledLitCentre(run, 0);
        for (int wait = 0; wait < 6 && StepText() == "Step 33 of 43"; wait++)
        {
            ClickCardButton("Let time pass (10 s)");
            run.StepUntil(() => false, 600);
            HudTests.ClickAt(tierSquare);
            run.StepUntil(() => false, 5);
        }
        ExpectStep(run, 34);
        Assert.Equal(2, HudTests.Economy().HighestTierUnlocked);

        // An upgrade: the lit unit on the grid, then a lit upgrade button.
        HudTests.ClickAt(SettledLitCentre(run, 0));
        Assert.True(run.StepUntil(() => TutorialGate.MenuState == 2, 10));
        HudTests.ClickAt(SettledLitCentre(run, 0));
        ExpectStep(run, 35);
        HudTests.ClickAt(SettledLitCentre(run, 0));
        HudTests.ClickAt(SettledLitCentre(run, 0));
        ExpectStep(run, 36);

        // A ping from the inner ring, then a chat line.
        var field = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Mouse.current.SetPosition(field);
        EngineHost.Step();
        Mouse.current.Press(1);
        run.StepUntil(() => false, 15);
        Mouse.current.SetPosition(new Vector2(field.x, field.y + 104f));
        EngineHost.Step();
        Mouse.current.Release(1);
        EngineHost.Step();
        HudTests.Tap(Key.Enter);
        Keyboard.current.TypeText("on my way");
        EngineHost.Step();
        HudTests.Tap(Key.Enter);
        ExpectStep(run, 37);
        ClickCardButton("Next");
        ExpectStep(run, 38);

        // One unit dragged to a free square, then all three (a double-click) dragged as a group.
        SettledLitCentre(run, 0);
        HudTests.ClickAt(HudTests.CellOnScreen(0, 0));
        HudTests.DragMouse(HudTests.CellOnScreen(0, 0), HudTests.CellOnScreen(5, 2));
        ExpectStep(run, 39);
        SettledLitCentre(run, 0);
        HudTests.ClickAt(HudTests.CellOnScreen(1, 0));
        HudTests.ClickAt(HudTests.CellOnScreen(1, 0));
        HudTests.DragMouse(HudTests.CellOnScreen(1, 0), HudTests.CellOnScreen(1, 5));
        ExpectStep(run, 40);
        Assert.True(run.StepUntil(() => HudTests.Markers().Keys.OrderBy(c => c.x).SequenceEqual(new[] { new int2(1, 5), new int2(2, 5), new int2(5, 7) }), 30));
        ClickCardButton("Next");
        ExpectStep(run, 41);
        ClickCardButton("Next");
        ExpectStep(run, 42);

        // One more unit: Back out of the upgrades, Tier 1, a unit, a square.
        if (TutorialGate.MenuState == 2)
        {
            HudTests.ClickAt(HudTests.OnScreen(Hud.Root.Q("BackButton")));
        }
        HudTests.ClickAt(HudTests.OnScreen(HudTests.CardButton("Tier\u00A01")));
        HudTests.ClickAt(HudTests.OnScreen(HudTests.CardButton("Riot Trooper")));
        SettledLitCentre(run, 1);
        HudTests.ClickAt(HudTests.CellOnScreen(8, 8));
        ExpectStep(run, 43);
        Assert.True(run.StepUntil(() => HudTests.Markers().ContainsKey(new int2(8, 8)), 30));
    }

    /// <summary>The centre of the lesson's lit spot on screen (origin bottom left), once the camera has settled.</summary>
    private static Vector2 SettledLitCentre(Harness run, int index)
    {
        Rect last = default;
        Assert.True(run.StepUntil(() =>
        {
            Rect now = TutorialGate.LitRects != null && TutorialGate.LitRects.Count > index ? TutorialGate.LitRects[index] : default;
            bool settled = now.width > 0f && now == last;
            last = now;
            return settled;
        }, 400), "the lit spot never settles at " + StepText());
        return new Vector2(last.center.x, Screen.height - last.center.y);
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
    public void LaterChapterIsTakenOverWithTheDemonstratorsOwnUnits()
    {
        using var run = StartChapter(4);
        Assert.Equal("Step 12 of 43", StepText());
        Assert.DoesNotContain(run.Log, line => line.Contains("REJECTED") && line.Contains("team=A"));
        Assert.NotEmpty(HudTests.Markers());
        // The lesson lights one of the player's own units on the field.
        SettledLitCentre(run, 0);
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
