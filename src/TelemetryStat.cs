/// <summary>
/// Indexed metrics carried by the telemetry events.
/// </summary>
public static class TelemetryStat
{
    public const ushort UnitsFielded = 1;
    public const ushort UnitsLost = 2;
    public const ushort Kills = 3;
    public const ushort Damage = 4;
    public const ushort Healing = 5;
    public const ushort BitsEarned = 6;
    public const ushort BitsSpent = 7;
    public const ushort FinalTier = 8;
    public const ushort Miners = 9;
    public const ushort BankAverage = 92;
    public const ushort BankPeak = 93;
    public const ushort WaveBankAverage = 94;
    public const ushort BankBase = 20000;
    public const int BankWaveCap = 900;

    // Attack outcomes: got a hit off / fired at nothing.
    public const ushort ShotsLanded = 90;
    /// <summary>
    /// Each unit type owns a block of 48 ids starting at UnitBase, so metrics must stay below 48
    /// for blocks not to overlap; UnitStatCell's ids run 0 to 32. For example, UnitStat(2, 5) =
    /// 1000 + 96 + 5 = 1101.
    /// </summary>
    public const ushort ShotsWasted = 91;

    // Per-attacker damage matrix: DamageBase + (category*2 + targetAir) * 8 + metric
    public const ushort DamageBase = 100;
    public const int DamageMetricHits = 5;
    public const int DamageMetricFloored = 6;
    public const int DamageMetricsPerCell = 8;
    public const ushort UnitBase = 1000;

    public static ushort UnitStat(int unitType, int metric)
    {
        return (ushort)(UnitBase + unitType * 48 + metric);
    }

    /// <summary>
    /// Each category has two cells, selected by air being 0 or 1, and each cell has 8 metric slots.
    /// For example, DamageCell(1, 1, 5) = 100 + 3*8 + 5 = 129.
    /// </summary>
    public static ushort DamageCell(int cat, int air, int metric)
    {
        return (ushort)(DamageBase + (cat * 2 + air) * DamageMetricsPerCell + metric);
    }
}
