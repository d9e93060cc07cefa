/*
 * Tests the match simulation without the HUD: Match sets up a 1v1 in the default world, orders go
 * in through SimCommands.Apply with a seat index, and each Step calls the fixed-step group once
 * per tick. Seats 0 to 2 are team A and the rest team B, and the tests play seats 0 and 3 only.
 * Results are read back from singleton components and buffers (currency, markers, units, zones)
 * and from the harness log. The tests count 60 ticks as one second, so tick limits are written as
 * 60 * seconds.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

/// <summary>The match's simulation (scene Game): orders through SimCommands, board, waves, march, income and zones.</summary>
public class SimulationTests
{
    /// <summary>The Game scene with a 1v1 match set up as a local match does: config, empty seats, both races picked.</summary>
    private sealed class Match : IDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order, so the harness exists before the default
        /// world is read below.
        /// </summary>
        public readonly Harness Run = new Harness("Game");
        public readonly EntityManager Em = World.DefaultGameObjectInjectionWorld.EntityManager;
        /// <summary>
        /// Only this group is updated, so a Step is exactly one simulation tick with no frame
        /// timing involved.
        /// </summary>
        public readonly FixedStepSimulationSystemGroup Group =
            World.DefaultGameObjectInjectionWorld.GetExistingSystemManaged<FixedStepSimulationSystemGroup>();

        public Match()
        {
            Entity config = Em.CreateEntity(typeof(MatchConfig));
            Em.SetComponentData(config, new MatchConfig { PlayersPerTeam = 1 });
            // 0b110110 sets bits 1, 2, 4 and 5 and leaves 0 and 3 clear, which are the seats these
            // tests order for.
            Em.SetComponentData(Single<DisconnectedPlayers>(), new DisconnectedPlayers { Mask = 0b110110 });
            // Seat 0 picks race 0 for team A and seat 3 picks race 1 for team B, and the tick
            // after that lets the match read both picks.
            SimCommands.Apply(new InputCommand { Team = TeamID.A, Type = CommandType.SelectRace, ParamA = 0 }, 0);
            SimCommands.Apply(new InputCommand { Team = TeamID.B, Type = CommandType.SelectRace, ParamA = 1 }, 3);
            Step(1);
        }

        /// <summary>
        /// GetSingletonEntity throws unless exactly one entity matches, so a missing or duplicated
        /// singleton fails the test at once.
        /// </summary>
        public Entity Single<T>() => Em.CreateEntityQuery(ComponentType.ReadWrite<T>()).GetSingletonEntity();

        public T Get<T>() where T : unmanaged, IComponentData => Em.GetComponentData<T>(Single<T>());

        public void Step(int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                Group.Update();
            }
        }

        /// <summary>
        /// The condition is checked before every tick and once more at the end, so the method takes
        /// zero ticks if it already holds and returns false if the limit runs out.
        /// </summary>
        public bool StepUntil(Func<bool> condition, int maxTicks)
        {
            for (int i = 0; i < maxTicks && !condition(); i++)
            {
                Step(1);
            }
            return condition();
        }

        public PlayerEconomy Economy(int seat) => Em.GetBuffer<PlayerEconomy>(Single<PlayerEconomy>())[seat];

        public fp Currency(int seat) => Economy(seat).Currency;

        /// <summary>
        /// A unit type is its index in the catalog buffer, and an unknown name throws instead of
        /// placing the wrong unit.
        /// </summary>
        public byte UnitType(string displayName)
        {
            var catalog = Em.GetBuffer<UnitCatalogEntry>(Single<UnitCatalogEntry>());
            for (int i = 0; i < catalog.Length; i++)
            {
                if (catalog[i].DisplayName.ToString() == displayName) return (byte)i;
            }
            throw new ArgumentException(displayName);
        }

        /// <summary>
        /// The team is derived from the seat (below 3 is A), and the board cell travels in
        /// TargetMarkerId.
        /// </summary>
        public void Place(int seat, string unit, int2 cell) => SimCommands.Apply(new InputCommand
        {
            Team = seat < 3 ? TeamID.A : TeamID.B,
            Type = CommandType.PlaceMarker,
            TargetMarkerId = cell,
            UnitType = UnitType(unit),
        }, seat);

        public fp Cost(string displayName) => Em.GetBuffer<UnitCatalogEntry>(Single<UnitCatalogEntry>())[UnitType(displayName)].Cost;

        public SpawnerData[] Markers() => Em.CreateEntityQuery(typeof(SpawnerData))
            .ToComponentDataArray<SpawnerData>(Allocator.Temp).ToArray();

        /// <summary>
        /// Excluding Objective leaves only the marching units, and both arrays come from the same
        /// query, so Zip pairs each team with its own position.
        /// </summary>
        public (UnitTeam Team, SimPosition Position)[] Units()
        {
            var q = Em.CreateEntityQuery(ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<SimPosition>(),
                ComponentType.ReadOnly<MoveSpeed>(), ComponentType.Exclude<Objective>());
            var teams = q.ToComponentDataArray<UnitTeam>(Allocator.Temp).ToArray();
            var positions = q.ToComponentDataArray<SimPosition>(Allocator.Temp).ToArray();
            return teams.Zip(positions).ToArray();
        }

        public void Dispose() => Run.Dispose();
    }

    [Fact]
    public void MarkersChargeSpawnMarchPayAndTakeAZone()
    {
        using var m = new Match();
        Assert.True(m.Get<MatchConfig>().LayoutReady);
        fp startA = m.Currency(0), startB = m.Currency(3);

        m.Place(0, "Riot Trooper", new int2(0, 0));
        m.Place(3, "Biter", new int2(2, 1));
        // Placement and charging happen in the tick, not in Apply, so currency is compared only
        // after stepping.
        m.Step(1);

        Assert.Equal((startA - m.Cost("Riot Trooper")).Raw, m.Currency(0).Raw);
        Assert.Equal((startB - m.Cost("Biter")).Raw, m.Currency(3).Raw);
        var markers = m.Markers();
        Assert.Contains(markers, s => s.TeamId == TeamID.A && s.UnitType == m.UnitType("Riot Trooper") && s.Cell.Equals(new int2(0, 0)));
        Assert.Contains(markers, s => s.TeamId == TeamID.B && s.UnitType == m.UnitType("Biter") && s.Cell.Equals(new int2(2, 1)));
        Assert.Empty(m.Units());

        // The first wave: after the 5 s countdown and one 15 s interval.
        Assert.True(m.StepUntil(() => m.Get<WaveTimer>().WaveIndex == 1, 60 * 21));
        var spawned = m.Units();
        // One unit per side: Single in X below throws if a team had more.
        Assert.Equal(new[] { TeamID.A, TeamID.B }, spawned.Select(u => u.Team.Id).OrderBy(t => t));

        fp before = m.Currency(0);
        m.Step(60);
        // One paid second: the base income (no miners, no zone past halfway yet).
        Assert.Equal((before + m.Get<EconomyConfig>().BaseIncomePerSecond).Raw, m.Currency(0).Raw);
        var marched = m.Units();
        fp X(TeamID team, (UnitTeam Team, SimPosition Position)[] units) => units.Single(u => u.Team.Id == team).Position.Value.x;
        Assert.True(X(TeamID.A, marched) > X(TeamID.A, spawned), "team A walks east, toward base B");
        Assert.True(X(TeamID.B, marched) < X(TeamID.B, spawned), "team B walks west, toward base A");

        // Waits up to 15 s for team A's zone count to leave 5, then requires exactly one zone
        // lost.
        Assert.True(m.StepUntil(() => m.Get<ZoneControl>().ZonesOwnedByA != 5, 60 * 15));
        Assert.Equal(4, m.Get<ZoneControl>().ZonesOwnedByA);
        Assert.True(m.Run.Logged("[TugOfWarSystem] Team B takes zone 4"));
    }

    [Fact]
    public void PlacementTheSeatCannotAffordIsRefusedAndCostsNothing()
    {
        using var m = new Match();
        fp cost = m.Cost("Riot Trooper");
        // Integer division of raw values gives how many placements fit, and the loop places one
        // more; for example, currency raw 1000 and cost raw 300 give 3, so x = 0 to 3 is tried and
        // the fourth is refused, leaving 100.
        int affordable = m.Currency(0).Raw / cost.Raw;
        for (int x = 0; x <= affordable; x++)
        {
            m.Place(0, "Riot Trooper", new int2(x, 0));
        }
        m.Step(1);

        fp left = m.Currency(0);
        Assert.True(left < cost);
        Assert.Equal(affordable, m.Markers().Length);
        Assert.True(m.Run.Logged("[MarkerPlacement] REJECTED insufficient-currency"));

        // Once income covers it, the refused cell is still free.
        Assert.True(m.StepUntil(() => m.Currency(0) >= cost, 60 * 10));
        m.Place(0, "Riot Trooper", new int2(affordable, 0));
        m.Step(1);
        Assert.Contains(m.Markers(), s => s.Cell.Equals(new int2(affordable, 0)));
    }

    [Fact]
    public void PlacementGatesRefuseWithoutCharging()
    {
        using var m = new Match();
        fp start = m.Currency(0);
        m.Place(0, "Riot Trooper", new int2(0, 0));
        // Only the first order may pass; each later one must trip a refusal checked in the loop
        // below, and none of them is charged.
        m.Place(0, "Sniper", new int2(0, 0));
        m.Place(0, "Biter", new int2(1, 0));
        m.Place(0, "Siege Tank", new int2(2, 0));
        m.Place(0, "Sniper", new int2(0, 999));
        m.Step(1);

        Assert.Single(m.Markers());
        Assert.Equal((start - m.Cost("Riot Trooper")).Raw, m.Currency(0).Raw);
        foreach (string reason in new[] { "already-occupied", "not-in-roster", "tier-locked", "bad-index" })
        {
            Assert.True(m.Run.Logged("[MarkerPlacement] REJECTED " + reason), reason);
        }
    }

    [Fact]
    public void OrdersActForTheSeatsOwnTeamAndSlot()
    {
        using var m = new Match();
        // Seat 3 names team A: the order still places on team B's board, charged to seat 3.
        SimCommands.Apply(new InputCommand { Team = TeamID.A, Type = CommandType.PlaceMarker, TargetMarkerId = new int2(1, 1), UnitType = m.UnitType("Biter") }, 3);
        // Seat 6 is outside the seats set up above, so the order is dropped before it reaches the
        // board.
        SimCommands.Apply(new InputCommand { Type = CommandType.PlaceMarker, UnitType = m.UnitType("Biter") }, 6);
        m.Step(1);
        var marker = Assert.Single(m.Markers());
        Assert.Equal((TeamID.B, 0), (marker.TeamId, marker.PlayerSlot));
        // Seat 0 has spent nothing in this test, so its currency stands in for seat 3's starting
        // amount.
        Assert.Equal((m.Currency(0) - m.Cost("Biter")).Raw, m.Currency(3).Raw);
        Assert.True(m.Run.Logged("[SimCommands] DROPPED PlaceMarker: player 6 is not a seat"));

        // A move's destination travels packed: x in the low 16 bits, y in the high 16.
        SimCommands.Apply(new InputCommand { Team = TeamID.B, Type = CommandType.MoveMarker, TargetMarkerId = new int2(1, 1), ParamA = (7 << 16) | 5 }, 3);
        m.Step(1);
        Assert.Equal(new int2(5, 7), Assert.Single(m.Markers()).Cell);
    }

    [Fact]
    public void ANewMinerPaysOnlyOnceItHasBooted()
    {
        using var m = new Match();
        // A seat can buy its first miner once the opening calibration (90 running seconds) is over.
        Assert.True(m.StepUntil(() => m.Economy(0).IncomeCalibrateTicks == 0, MatchPhase.CountdownTicks + EconomyConfig.CalibrateTicks + 2));
        SimCommands.Apply(new InputCommand { Team = TeamID.A, Type = CommandType.BuildEconomyUpgrade, TargetMarkerId = new int2(0, 0) }, 0);
        m.Step(1);
        var config = m.Get<EconomyConfig>();
        Assert.Equal(1, m.Economy(0).IncomeUpgradesPurchased);

        fp before = m.Currency(0);
        m.Step(60);
        // The boot counter has fallen by 61, one for the purchase tick and one for each of the 60
        // stepped ticks, and while it runs only the base income is paid.
        Assert.Equal(EconomyConfig.BootTicks - 61, m.Economy(0).IncomeBootTicks);
        Assert.Equal((before + config.BaseIncomePerSecond).Raw, m.Currency(0).Raw);

        Assert.True(m.StepUntil(() => m.Economy(0).IncomeBootTicks == 0, EconomyConfig.BootTicks));
        before = m.Currency(0);
        m.Step(60);
        // Once booted, a second pays the base income plus the bonus for one purchased upgrade.
        Assert.Equal((before + config.BaseIncomePerSecond + config.IncomeBonus(1)).Raw, m.Currency(0).Raw);
    }

    [Fact]
    public void DigitalWipeWaitsForTheCountdownAndFiresOnce()
    {
        using var m = new Match();
        var wipe = new InputCommand { Team = TeamID.A, Type = CommandType.DigitalWipe };
        // Apply logs its verdict at once, so the log can be checked without stepping.
        SimCommands.Apply(wipe, 0);
        Assert.True(m.Run.Logged("[SimCommands] REJECTED wipe from player 0: the match is not running"));

        Assert.True(m.StepUntil(() => m.Get<MatchPhase>().Running, MatchPhase.CountdownTicks + 2));
        SimCommands.Apply(wipe, 0);
        Assert.True(m.Run.Logged("[SimCommands] player 0 fired the Digital Wipe on team B"));
        SimCommands.Apply(wipe, 0);
        Assert.True(m.Run.Logged("[SimCommands] REJECTED wipe from player 0: already used"));
        m.Step(1);
    }
}
