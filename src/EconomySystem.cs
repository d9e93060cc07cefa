using Unity.Burst;
using Unity.Entities;

/// <summary>
/// Pays every seat its income once a second while the match runs: the base income, plus its bit
/// miners (the newest pays nothing while it boots), plus the team's zone bonus for each zone it
/// holds past halfway. Each tick it also runs down the seats' miner boot and calibrate counts that
/// UpgradeSystem sets on a purchase. Waits for the opening countdown and stops when the match ends.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[BurstCompile]
public partial struct EconomySystem : ISystem
{
    /// <summary>Largest bank a seat can hold, kept under fp's top (about 32767) so it never wraps.</summary>
    private const float CurrencyCap = 32000f;

    /// <summary>
    /// Per-system state, kept across updates within this system instance.
    /// </summary>
    private int tickCounter;

    /// <summary>Running ticks already paid for; a second is paid whenever tickCounter is 60 past it.</summary>
    private int accruedThroughTick;

    public void OnUpdate(ref SystemState state)
    {
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;
        // The economy starts with the wave timer, after the opening countdown.
        if (SystemAPI.TryGetSingleton(out MatchPhase phase) && !phase.Running) return;
        if (!SystemAPI.HasSingleton<EconomyConfig>() || !SystemAPI.HasSingleton<PlayerEconomy>()) return;

        tickCounter++;
        bool paySecond = tickCounter - accruedThroughTick >= MatchPhase.TicksPerSecond;

        EconomyConfig config = SystemAPI.GetSingleton<EconomyConfig>();
        fp zoneA = fp.zero, zoneB = fp.zero;
        if (paySecond && !config.NoZoneBonus
            && SystemAPI.TryGetSingleton(out ZoneControl zones) && zones.Initialized)
        {
            zoneA = ZoneShare(zones.ZonesOwnedByA, TeamID.A) * config.IncomeGain1;
            zoneB = ZoneShare(zones.ZonesOwnedByA, TeamID.B) * config.IncomeGain1;
        }
        fp cap = fp.FromFloat(CurrencyCap);

        DynamicBuffer<PlayerEconomy> economies = SystemAPI.GetSingletonBuffer<PlayerEconomy>();
        for (int seat = 0; seat < economies.Length; seat++)
        {
            PlayerEconomy economy = economies[seat];
            if (paySecond)
            {
                // The newest miner earns only once it has booted.
                int paying = economy.IncomeUpgradesPurchased - (economy.IncomeBootTicks > 0 ? 1 : 0);
                fp income = config.BaseIncomePerSecond + config.IncomeBonus(paying) + (seat < 3 ? zoneA : zoneB);
                economy.Currency += income;
                if (economy.Currency > cap) economy.Currency = cap;
            }
            if (economy.IncomeBootTicks > 0) economy.IncomeBootTicks--;
            if (economy.IncomeCalibrateTicks > 0) economy.IncomeCalibrateTicks--;
            economies[seat] = economy;
        }

        if (paySecond) accruedThroughTick += MatchPhase.TicksPerSecond;
    }

    /// <summary>
    /// The team's zone income in IncomeGain1 units: the share of every zone it holds that earns for
    /// its owner (past halfway). Summed in fp from the zone shares, so it equals
    /// ZoneControl.IncomeFactor(ZonesPastHalf(owned)) without float math.
    /// </summary>
    private static fp ZoneShare(int zonesOwnedByA, TeamID team)
    {
        fp share = fp.zero;
        for (int zone = 0; zone < ZoneControl.ZoneCount; zone++)
        {
            bool ownedByA = zone < zonesOwnedByA;
            if (ownedByA != (team == TeamID.A)) continue;
            if (ZoneControl.EarnsForOwner(zonesOwnedByA, zone)) share += ZoneControl.ShareOfZone(zone);
        }
        return share;
    }
}
