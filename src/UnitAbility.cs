using Unity.Entities;

/// <summary>
/// A unit's active ability and its tuning, from the unit file or a flavor upgrade.
/// </summary>
public struct UnitAbility : IComponentData
{
    /// <summary>What the ability does; None = no ability.</summary>
    public AbilityType Type;
    /// <summary>Who the ability affects.</summary>
    public AbilityTargeting Targeting;
    /// <summary>Status effects the ability applies.</summary>
    public StatusEffectApplication Effect;
    /// <summary>Seconds between uses.</summary>
    public fp Cooldown;
    /// <summary>Seconds the ability lasts.</summary>
    public fp Duration;
    /// <summary>Strength (damage, distance or speed, by type).</summary>
    public fp Magnitude;
    /// <summary>Area radius.</summary>
    public fp Radius;
    /// <summary>Seconds between trigger and effect.</summary>
    public fp CastDelay;
    /// <summary>Cosine of half the cone angle; -1 = whole circle.</summary>
    public fp ConeHalfCos;
    /// <summary>Distance to stop short of the target when moving to it.</summary>
    public fp StopGap;
    /// <summary>Speed of forced moves the ability causes.</summary>
    public fp ForceSpeed;
    /// <summary>Distance to an enemy that triggers the ability.</summary>
    public fp TriggerRange;
    /// <summary>Number of things made or hit (spawns, bombs...).</summary>
    public byte Count;
    /// <summary>Catalog index of the unit the ability spawns.</summary>
    public byte SpawnUnit;
    /// <summary>Cosine of the arc angle.</summary>
    public fp ArcCos;
    /// <summary>Sine of the arc angle.</summary>
    public fp ArcSin;
    /// <summary>Tracer style of the ability's visual; 0 = none.</summary>
    public byte Visual;
    /// <summary>Attacks after a landing that get the impact bonus.</summary>
    public byte ImpactAttacks;
    /// <summary>Damage multiplier of those impact attacks.</summary>
    public fp ImpactMult;
    /// <summary>Seconds the impact bonus lasts.</summary>
    public fp ImpactSeconds;
    /// <summary>Health the caster pays per use.</summary>
    public fp SelfCost;
    /// <summary>The caster pays SelfCost only while above this health.</summary>
    public fp SelfMinHealth;
    /// <summary>Damage dealt around the landing point of a leap.</summary>
    public fp LandingDamage;
    /// <summary>Radius of the landing damage.</summary>
    public fp LandingRadius;
}
