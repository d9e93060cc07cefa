/*
 * Component configuring a heal beam: target count, rate, radius, self cost, whether it heals
 * health or shields and with what multipliers, an effect on targets, recharge and leash flags, and
 * bounce settings.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct HealBeam : IComponentData
{
    public byte Targets;

    public fp RatePerSecond;

    public fp Radius;

    public fp SelfCostFraction;

    public bool HealsHealth;

    public bool HealsShields;

    public bool PriorityShields;

    public fp HealthMult;

    public fp ShieldMult;

    public StatusEffectApplication TargetEffect;

    public bool PayFromShields;

    public bool ContinueWhenAttacked;

    public fp MinSelfFraction;

    public bool PausesRegen;

    public fp ResumeFraction;

    public bool Recharging;

    public bool Leash;

    /// <summary>
    /// Bounces is a byte, so at most 255, and it is held apart from Targets, which is also a byte.
    /// </summary>
    public byte Bounces;

    public fp BounceRange;
}
