/// <summary>
/// TelemetryEvent kinds written by name. The others are written as numbers: 1 marker placed
/// (A = unit), 5 final spawner, 6 units fielded, 7 stat.
/// </summary>
public enum TelemetryKind : byte
{
    /// <summary>A unit upgrade bought (A = unit, B = upgrade index).</summary>
    PurchaseUpgrade = 2,
    /// <summary>An income (miner) upgrade bought (B = miners owned).</summary>
    PurchaseIncome = 3,
    /// <summary>A tier unlocked (B = highest tier).</summary>
    PurchaseTier = 4,
}
