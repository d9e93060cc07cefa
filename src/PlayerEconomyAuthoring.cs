/*
 * Bakes one economy entity. It carries the shared price and income settings, converted from floats
 * to the fixed-point fp type, plus a buffer of six identical starting states.
 */
using Unity.Entities;
using UnityEngine;

public class PlayerEconomyAuthoring : MonoBehaviour
{
    public float startingCurrency = 270;
    public float baseIncomePerSecond = 6;
    public float incomeCost1 = 180f;
    public float incomeCost2 = 210f;
    public float incomeCost3 = 240f;
    /// <summary>
    /// Stored divided by 45, so the default 45 becomes a gain of 1; the same holds for the other
    /// two gains.
    /// </summary>
    public float incomeGainPer45s1 = 45f;
    public float incomeGainPer45s2 = 45f;
    public float incomeGainPer45s3 = 45f;

    public float tierUpgradeCost = 540f;
    public float tierUpgradeCost3 = 1080f;

    class Baker : Baker<PlayerEconomyAuthoring>
    {
        public override void Bake(PlayerEconomyAuthoring authoring)
        {
            var entity = GetEntity(TransformUsageFlags.None);

            AddComponent(entity, new EconomyConfig
            {
                StartingCurrency = fp.FromFloat(authoring.startingCurrency),
                BaseIncomePerSecond = fp.FromFloat(authoring.baseIncomePerSecond),
                TierUpgradeCost = fp.FromFloat(authoring.tierUpgradeCost),
                TierUpgradeCost3 = fp.FromFloat(authoring.tierUpgradeCost3),
                IncomeCost1 = fp.FromFloat(authoring.incomeCost1),
                IncomeCost2 = fp.FromFloat(authoring.incomeCost2),
                IncomeCost3 = fp.FromFloat(authoring.incomeCost3),
                IncomeGain1 = fp.FromFloat(authoring.incomeGainPer45s1 / 45),
                IncomeGain2 = fp.FromFloat(authoring.incomeGainPer45s2 / 45),
                IncomeGain3 = fp.FromFloat(authoring.incomeGainPer45s3 / 45)
            });
            // The buffer always gets exactly six entries, whatever the number of players.
            var buffer = AddBuffer<PlayerEconomy>(entity);

            // Always create 6 states, even if only 2–3 players used
            for (int i = 0; i < 6; i++)
            {
                // Each entry starts with the configured currency, no income upgrades bought, a
                // calibrate counter of 5400, only tier 1 unlocked and formation hold on.
                buffer.Add(new PlayerEconomy
                {
                    Currency = fp.FromFloat(authoring.startingCurrency),
                    IncomeUpgradesPurchased = 0,
                    IncomeCalibrateTicks = 5400,
                    HighestTierUnlocked = 1,  // tier 1 is always available
                    HoldFormation = true
                });
            }
        }
    }
}
