/*
 * Buffer element of one player's economy: fp currency, upgrade and tick counters, highest tier
 * unlocked, and two flags.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct PlayerEconomy : IBufferElementData
{
    public fp Currency;

    public int IncomeUpgradesPurchased;

    public int IncomeBootTicks;

    public int IncomeCalibrateTicks;

    public int HighestTierUnlocked;

    public bool DigitalWipeUsed;

    public bool HoldFormation;
}
