using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

// One match's economy inputs: the starting bank, the base income, and the costs and gains of the tier and income upgrades.
public struct EconomyConfig : IComponentData
{
    /// <summary>
    /// Flag switching the zone bonus off for the match.
    /// </summary>
    public bool NoZoneBonus;

    /// <summary>
    /// Flag switching the mini bounty off for the match.
    /// </summary>
    public bool NoMiniBounty;

    // The starting bank.
    public fp StartingCurrency;

    // The flat base income every side earns per second.
    public fp BaseIncomePerSecond;

    // What the tier upgrade costs; TierUpgradeCost3 applies once a tier beyond the first is unlocked.
    public fp TierUpgradeCost;
    public fp TierUpgradeCost3;

    // The income upgrades: the cost of the first, second and third.
    public fp IncomeCost1, IncomeCost2, IncomeCost3;

    // The income each income upgrade adds.
    public fp IncomeGain1, IncomeGain2, IncomeGain3;

    /// <summary>
    /// IncomeBonus and CostOfNextIncomeUpgrade know only three upgrade levels.
    /// </summary>
    public const int MaxIncomeUpgrades = 3;
    public const int BootSeconds = 15;
    public const int CalibrateSeconds = 90;
    /// <summary>
    /// These tick counts are kept in step with the second counts and the 60 Hz fixed step by hand.
    /// </summary>
    public const int BootTicks = 900;             // 15 s at 60 Hz
    public const int CalibrateTicks = 5400;       // 90 s at 60 Hz

    // The next tier upgrade's cost, by how many tiers beyond the first are already unlocked.
    public fp CostOfNextTierUpgrade(int unlockedBeyondTier1)
        => unlockedBeyondTier1 > 0 ? TierUpgradeCost3 : TierUpgradeCost;

    // The next income upgrade's cost, by how many are already owned.
    public fp CostOfNextIncomeUpgrade(int owned)
        => owned <= 0 ? IncomeCost1 : owned == 1 ? IncomeCost2 : IncomeCost3;

    // The income the owned upgrades add up to.
    public fp IncomeBonus(int owned)
    {
        fp b = fp.zero;
        // Gains are cumulative. Example: owning 2 gives IncomeGain1 + IncomeGain2.
        if (owned >= 1) b += IncomeGain1;
        if (owned >= 2) b += IncomeGain2;
        if (owned >= 3) b += IncomeGain3;
        return b;
    }
}
