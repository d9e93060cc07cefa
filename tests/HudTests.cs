/*
 * Plays a Versus AI match through simulated mouse and keyboard input. It checks that orders land
 * in the ECS world and that HUD labels mirror the simulation's figures. Economy, Markers and Zone
 * read seat 0's data from the default world on every call, so each read sees the state after the
 * latest step. CellOnScreen and OnScreen turn grid cells and UI elements into screen points for
 * ClickAt, DragMouse and Tap. Those helpers step a frame between press and release so the input
 * system sees separate events. The frame length given to StartVersusAi sets how much game time
 * each step covers, so longer frames shorten waits on income.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The player's orders (PlayerCommandInput) and the in-match HUD in a Versus AI match.</summary>
public class HudTests
{
    /// <summary>Solo Modes > Versus AI > Start, until the Command Panel shows.</summary>
    internal static Harness StartVersusAi(float frameSeconds = 1f / 60f)
    {
        var run = new Harness("Game", frameSeconds);
        MatchEndTests.StartVersusAi(run);
        // On timeout the failure message carries the last 20 log lines.
        Assert.True(run.StepUntil(() => Hud.Shown(Hud.Root.Q("CommandCard")), 600), string.Join("\n", run.Log.TakeLast(20)));
        return run;
    }

    internal static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>Seat 0's economy row.</summary>
    internal static PlayerEconomy Economy()
    {
        var q = Em.CreateEntityQuery(typeof(PlayerEconomy));
        // GetSingletonBuffer requires exactly one entity with this buffer; element 0 is read as
        // seat 0's row, read-only.
        return q.GetSingletonBuffer<PlayerEconomy>(true)[0];
    }

    /// <summary>Seat 0's markers by cell.</summary>
    internal static Dictionary<int2, SpawnerData> Markers()
    {
        var q = Em.CreateEntityQuery(typeof(SpawnerData));
        // ToDictionary throws on two markers in one cell, so a doubled placement fails the test
        // rather than being counted once.
        return q.ToComponentDataArray<SpawnerData>(Allocator.Temp).ToArray()
            .Where(m => m.TeamId == TeamID.A && m.PlayerSlot == 0).ToDictionary(m => m.Cell);
    }

    /// <summary>Seat 0's build zone.</summary>
    internal static PlacementZone Zone()
    {
        var q = Em.CreateEntityQuery(typeof(PlacementZone));
        return q.ToComponentDataArray<PlacementZone>(Allocator.Temp).ToArray().First(z => z.Team == TeamID.A && z.PlayerSlot == 0);
    }

    /// <summary>Where a cell centre of seat 0's build zone shows on screen.</summary>
    internal static Vector2 CellOnScreen(int x, int y)
    {
        PlacementZone z = Zone();
        // A cell's centre as a fraction of the zone, scaled to its size. With GridSize 10 and Size
        // 20, cell 2 gives (2 + 0.5) / 10 * 20 = 5 units from Origin. Grid y becomes world z at
        // height 0.
        float2 p = z.Origin + (new float2(x, y) + 0.5f) / (float2)z.GridSize * z.Size;
        Vector3 s = Camera.main.WorldToScreenPoint(new Vector3(p.x, 0f, p.y));
        return new Vector2(s.x, s.y);
    }

    /// <summary>Where an element's centre shows on screen (origin bottom left).</summary>
    internal static Vector2 OnScreen(VisualElement e) => new Vector2(e.worldBound.center.x, Screen.height - e.worldBound.center.y);

    /// <summary>A left click with the mouse at a screen point: press, a frame, release, a frame.</summary>
    internal static void ClickAt(Vector2 screen)
    {
        Mouse.current.SetPosition(screen);
        EngineHost.Step();
        Mouse.current.Press(0);
        EngineHost.Step();
        Mouse.current.Release(0);
        EngineHost.Step();
    }

    /// <summary>Presses at one point, moves to another and releases there.</summary>
    internal static void DragMouse(Vector2 from, Vector2 to)
    {
        Mouse.current.SetPosition(from);
        EngineHost.Step();
        Mouse.current.Press(0);
        EngineHost.Step();
        Mouse.current.SetPosition(to);
        EngineHost.Step();
        Mouse.current.Release(0);
        EngineHost.Step();
    }

    /// <summary>The Command Panel's button showing the text on its first line.</summary>
    internal static Button CardButton(string firstLine)
        => Hud.Root.Q("CommandCard").Query<Button>().ToList().FirstOrDefault(b => Hud.Shown(b) && b.text.Split('\n')[0] == firstLine);

    [Fact]
    public void MouseOrdersLandInTheSimulation()
    {
        // Half-second frames shorten the waits on currency below.
        using var run = StartVersusAi(0.5f);

        ClickAt(OnScreen(CardButton("Tier\u00A01")));
        Button unit = Hud.Root.Q<Button>("CardSlot1");
        ClickAt(OnScreen(unit));
        ClickAt(CellOnScreen(0, 0));
        // Without Shift the unit leaves the hand after one placement, so it is picked again for
        // the second cell.
        ClickAt(OnScreen(unit));
        ClickAt(CellOnScreen(2, 0));
        EngineHost.Step();
        Assert.True(run.StepUntil(() => Markers().Count == 2, 10), string.Join("\n", run.Log.TakeLast(20)));
        Assert.True(Markers().ContainsKey(new int2(0, 0)) && Markers().ContainsKey(new int2(2, 0)));

        // Dragging a placed marker moves it, so the old cell must empty as the new one fills.
        DragMouse(CellOnScreen(0, 0), CellOnScreen(8, 12));
        Assert.True(run.StepUntil(() => Markers().ContainsKey(new int2(8, 12)) && !Markers().ContainsKey(new int2(0, 0)), 10), string.Join("\n", run.Log.TakeLast(20)));

        // Back returns the card to its top level, where slot 5 unlocks the next tier and slot 4
        // buys income.
        ClickAt(OnScreen(Hud.Root.Q<Button>("BackButton")));
        Assert.True(run.StepUntil(() => Economy().Currency.ToFloat() >= 540f, 4000));
        ClickAt(OnScreen(Hud.Root.Q<Button>("CardSlot5")));
        // On failure only log lines about commands, upgrades or tiers are shown.
        Assert.True(run.StepUntil(() => Economy().HighestTierUnlocked == 2, 10), string.Join("\n", run.Log.Where(l => l.Contains("PlayerCommand") || l.Contains("Upgrade") || l.Contains("Tier"))));

        Assert.True(run.StepUntil(() => Economy().IncomeCalibrateTicks == 0 && Economy().Currency.ToFloat() >= 180f, 4000));
        ClickAt(OnScreen(Hud.Root.Q<Button>("CardSlot4")));
        Assert.True(run.StepUntil(() => Economy().IncomeUpgradesPurchased == 1, 10), string.Join("\n", run.Log.TakeLast(20)));

        // Clicking the marker at (2, 0) selects it, and the card then offers its upgrades. The
        // first enabled, displayed and visible slot is taken as one.
        ClickAt(CellOnScreen(2, 0));
        EngineHost.Step();
        Button upgrade = Hud.Root.Q("CommandCard").Query<Button>().ToList().First(b => b.name.StartsWith("CardSlot") && b.enabledSelf && Hud.Shown(b) && b.style.visibility == Visibility.Visible);
        // The button's second line is read as its cost.
        float cost = float.Parse(upgrade.text.Split('\n')[1]);
        Assert.True(run.StepUntil(() => Economy().Currency.ToFloat() >= cost, 4000));
        ClickAt(OnScreen(upgrade));
        var owned = Em.CreateEntityQuery(typeof(PlayerUnitUpgrades));
        int type = Markers()[new int2(2, 0)].UnitType;
        // The buffer is indexed by unit type; a nonzero OwnedMask means an upgrade for that type
        // is owned.
        Assert.True(run.StepUntil(() => owned.GetSingletonBuffer<PlayerUnitUpgrades>(true)[type].OwnedMask != 0, 10), string.Join("\n", run.Log.TakeLast(20)));
    }

    /// <summary>Presses a key, lets a frame pass, releases it and lets another pass.</summary>
    internal static void Tap(Key key)
    {
        Keyboard.current.Press(key);
        EngineHost.Step();
        Keyboard.current.Release(key);
        EngineHost.Step();
    }

    [Fact]
    public void PlacementOutsideTheZoneOrBeyondTheBitsIsRefused()
    {
        using var run = StartVersusAi();
        ClickAt(OnScreen(CardButton("Tier\u00A01")));
        ClickAt(OnScreen(Hud.Root.Q<Button>("CardSlot1")));

        // Cell -3 lies left of the grid, so this click is refused and sets LastRefusal.
        ClickAt(CellOnScreen(-3, 0));
        Assert.Equal("outside the build zone", PlayerCommandInput.Instance.LastRefusal);

        // Shift keeps the unit in hand: place along the front row until the bits run out.
        Keyboard.current.Press(Key.LeftShift);
        int placed = 0;
        // A click that places a unit leaves the earlier "outside" refusal untouched. The loop
        // counts such clicks and stops at the first different refusal, or after 20 cells.
        for (int x = 0; x < 20 && PlayerCommandInput.Instance.LastRefusal.StartsWith("outside"); x++)
        {
            ClickAt(CellOnScreen(x, 0));
            if (PlayerCommandInput.Instance.LastRefusal.StartsWith("outside")) placed++;
        }
        Keyboard.current.Release(Key.LeftShift);
        Assert.StartsWith("not enough bits", PlayerCommandInput.Instance.LastRefusal);
        // A condition that never holds just steps 5 frames, letting queued placements reach the
        // simulation.
        run.StepUntil(() => false, 5);
        Assert.Equal(placed, Markers().Count);
    }

    [Fact]
    public void StatusLineShowsTheSimulationsFigures()
    {
        using var run = StartVersusAi(0.5f);
        Label timer = Hud.Root.Q<Label>(className: "status-timer-value");
        Label zones = Hud.Root.Q<Label>(className: "status-zones");
        var coins = Hud.Root.Query(className: "status-coin-holder").ToList();
        var tierPips = Hud.Root.Q(className: "status-tier").Query(className: "status-pip").ToList();
        Assert.True(run.StepUntil(() => Hud.Shown(zones), 40));
        string firstTimer = timer.text;
        Assert.True(run.StepUntil(() => timer.text != firstTimer, 10));
        // Hud.Shown is passed as the predicate: at least one coin holder must be displayed.
        Assert.Contains(coins, Hud.Shown);

        var zoneQuery = Em.CreateEntityQuery(typeof(ZoneControl));
        // Waits for zone ownership to move away from 5. One more step lets the HUD repaint before
        // its text is compared.
        Assert.True(run.StepUntil(() => zoneQuery.GetSingleton<ZoneControl>().ZonesOwnedByA != 5, 400));
        EngineHost.Step();
        Assert.StartsWith("Zones " + zoneQuery.GetSingleton<ZoneControl>().ZonesOwnedByA + "/10", zones.text);

        // No tier pip is lit before the unlock; reaching tier 2 lights exactly one.
        Assert.Equal(0, tierPips.Count(p => p.ClassListContains("status-pip-on")));
        Assert.True(run.StepUntil(() => Economy().Currency.ToFloat() >= 540f, 4000));
        ClickAt(OnScreen(Hud.Root.Q<Button>("CardSlot5")));
        Assert.True(run.StepUntil(() => Economy().HighestTierUnlocked == 2, 10));
        EngineHost.Step();
        Assert.Equal(1, tierPips.Count(p => p.ClassListContains("status-pip-on")));
    }

    [Fact]
    public void TabHeldShowsThePlayerList()
    {
        using var run = StartVersusAi();
        // The player list's title is found by its shape: an empty label whose parent sits directly
        // under the root at top 70.
        Label title = Hud.Root.Query<Label>().ToList().First(l => l.text == "" && l.parent != null && l.parent.parent == Hud.Root && l.parent.style.top == 70f);
        Keyboard.current.Press(Key.Tab);
        EngineHost.Step();
        Assert.True(Hud.Shown(title) && title.text.StartsWith("Players"), title.text);
        Keyboard.current.Release(Key.Tab);
        EngineHost.Step();
        Assert.False(Hud.Shown(title));
    }

    [Fact]
    public void TypedChatLineShowsWithAListedWordMasked()
    {
        using var run = StartVersusAi();
        // Enter opens chat and the text is typed. A second Enter sends it, and the extra steps let
        // the field take focus and the line post.
        Tap(Key.Enter);
        EngineHost.Step();
        Keyboard.current.TypeText("gg you noob");
        EngineHost.Step();
        Tap(Key.Enter);
        EngineHost.Step();
        var lines = Hud.Root.Query<Label>().ToList().Select(l => l.text).Where(t => t.Contains("gg you")).ToList();
        Assert.True(lines.Count > 0, string.Join("\n", run.Log.TakeLast(10)));
        // The listed word is replaced by as many asterisks as it has letters: "noob" becomes four.
        Assert.Contains(lines, t => t.EndsWith("gg you ****"));
    }

    [Fact]
    public void LeaveInTheMatchMenuReturnsToTheMainMenu()
    {
        using var run = StartVersusAi();
        Tap(Key.Escape);
        ClickAt(OnScreen(Hud.Button("Leave match")));
        ClickAt(OnScreen(Hud.Button("Yes, leave the match")));
        // The PanelRenderer check comes first because the scene reload can briefly leave none, and
        // Hud.Root would then throw.
        Assert.True(run.StepUntil(() => UnityEngine.Object.FindAnyObjectByType<PanelRenderer>() != null && Hud.Button("Solo Modes") != null, 300), string.Join("\n", run.Log.TakeLast(10)));
        Assert.False(Hud.Shown(Hud.Root.Q("CommandCard")));
    }

    [Fact]
    public void PingWheelOrderReachesTheComputerAlly()
    {
        using var run = new Harness("Game", 0.1f);
        run.StepUntil(() => Hud.Button("Solo Modes") != null, 120);
        Hud.Click(Hud.Button("Solo Modes"));
        Hud.Click(Hud.Button("Versus AI"));
        // 2v2 gives the player a computer ally to receive the ping.
        Hud.Click(Hud.Button("2v2"));
        Hud.Click(Hud.Button("Start"));
        Assert.True(run.StepUntil(() => Hud.Shown(Hud.Root.Q("CommandCard")), 100));
        run.StepUntil(() => false, 10);

        // A right-button hold at the map's origin opens the ping wheel centred there.
        Vector3 middle = Camera.main.WorldToScreenPoint(Vector3.zero);
        Mouse.current.SetPosition(new Vector2(middle.x, middle.y));
        EngineHost.Step();
        Mouse.current.Press(1);
        run.StepUntil(() => false, 3);
        // The outer ring's top wedge: the Attack order.
        Mouse.current.SetPosition(new Vector2(middle.x, middle.y + 196f));
        EngineHost.Step();
        Mouse.current.Release(1);
        EngineHost.Step();
        Assert.True(run.Logged("[PlayerCommandInput] ping Attack (order)"), string.Join("\n", run.Log.TakeLast(10)));
        // The ally answers on team chat, either accepting or refusing; either reply passes.
        Assert.True(run.StepUntil(() => Hud.Root.Query<Label>().ToList().Exists(l => l.text.StartsWith("[TEAM] ") && (l.text.Contains("On it") || l.text.Contains("Can't do Attack"))), 20),
            string.Join("\n", Hud.Root.Query<Label>().ToList().Select(l => l.text).Where(t => t.StartsWith("["))));
    }

    [Fact]
    public void ClickingAUnitFillsTheUnitCard()
    {
        // At 0.05 s frames, 1200 frames give units 60 seconds of game time to appear.
        using var run = StartVersusAi(0.05f);
        var units = Em.CreateEntityQuery(typeof(UnitHealth), typeof(Unity.Transforms.LocalTransform), typeof(UnitTypeId));
        Assert.True(run.StepUntil(() => units.CalculateEntityCount() > 0, 1200));
        Entity unit = units.ToEntityArray(Allocator.Temp)[0];
        Vector2 UnitOnScreen()
        {
            // The position is re-read on every call because the unit can move between frames.
            Vector3 s = Camera.main.WorldToScreenPoint(Em.GetComponentData<Unity.Transforms.LocalTransform>(unit).Position);
            return new Vector2(s.x, s.y);
        }
        Mouse.current.SetPosition(UnitOnScreen());
        EngineHost.Step();
        Mouse.current.Press(0);
        EngineHost.Step();
        // The mouse follows the unit before release, so press and release both land on it.
        Mouse.current.SetPosition(UnitOnScreen());
        Mouse.current.Release(0);
        EngineHost.Step();
        EngineHost.Step();
        VisualElement card = Hud.Root.Q("SelectionPanel");
        Assert.True(Hud.Shown(card));
        var catalog = Em.CreateEntityQuery(typeof(UnitCatalogEntry)).GetSingletonBuffer<UnitCatalogEntry>(true);
        // UnitTypeId.Value indexes the catalog buffer to give the name the card should show.
        string name = catalog[Em.GetComponentData<UnitTypeId>(unit).Value].DisplayName.ToString();
        Assert.Equal(name, card.Q<Label>(className: "unit-card-name").text);
        Assert.Contains(card.Query<Label>().ToList(), label => label.text == "Right now" && Hud.Shown(label));
    }
}
