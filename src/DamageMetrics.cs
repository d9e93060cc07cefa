/*
 * Index constants for damage metrics and damage categories, and a buffer cell of long totals with
 * hit counters.
 */
using Unity.Collections;
using Unity.Entities;

public static class DamageMetric
{
    public const int Raw = 0;
    public const int Offered = 1;
    public const int Applied = 2;
    public const int Optimal = 3;
    public const int Shield = 4;
    /// <summary>
    /// Count equals the number of metrics above it (0 to 4) and matches the five long totals in
    /// DamageStatCell.
    /// </summary>
    public const int Count = 5;
}

public static class DamageCat
{
    public const int Weapon = 0;
    public const int Burn = 1;
    public const int Poison = 2;
    public const int Derez = 3;
    public const int Other = 4;
    /// <summary>
    /// Categories also run 0 to 4, with Count 5.
    /// </summary>
    public const int Count = 5;
}

public struct DamageStatCell : IBufferElementData
{
    /// <summary>
    /// Totals are long, which gives far more headroom than int, which wraps past 2,147,483,647.
    /// </summary>
    public long Raw;
    public long Offered;
    public long Applied;
    public long Optimal;
    public long Shield;
    public int Hits;
    public int Floored;
}
