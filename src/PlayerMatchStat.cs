/*
 * Buffer element of one player's match totals, with long fields for damage, healing and bits, and
 * some saved previous values.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PlayerMatchStat : IBufferElementData
{
    public int UnitsFielded;
    public int UnitsLost;
    public int Kills;
    public long DamageDealt;
    public long HealingDone;
    public long BitsEarned;
    public long BitsSpent;
    /// <summary>
    /// HavePreviousCurrency starts false in a zero-initialised element, telling a stored
    /// PreviousCurrency apart from one never written.
    /// </summary>
    public fp PreviousCurrency;
    public bool HavePreviousCurrency;
    public int PreviousIncomeUpgrades;
    public int PreviousTier;
    /// <summary>
    /// Balance and wave-bank values are kept as a sum and a sample count; a mean divides one by the
    /// other and must guard a zero count.
    /// </summary>
    public long BalanceSum;
    public int BalanceSamples;
    public int BalancePeak;
    public long WaveBankSum;
    public int WaveBankSamples;
    public int ShotsLanded;
    public int ShotsWasted;
}
