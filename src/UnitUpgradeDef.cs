using Unity.Collections;
using Unity.Entities;

/// <summary>
/// One upgrade of one unit type (buffer on the catalog entity), baked from the unit files: the
/// unit-specific upgrades, then the generated stat tiers, then the flavor upgrades.
/// </summary>
public struct UnitUpgradeDef : IBufferElementData
{
    /// <summary>Catalog index of the unit the upgrade belongs to.</summary>
    public byte UnitType;
    /// <summary>Index of the upgrade within its unit (bit in the owned-upgrades mask).</summary>
    public byte Index;
    /// <summary>Name shown on the card.</summary>
    public FixedString32Bytes Name;
    /// <summary>Price.</summary>
    public fp Cost;
    /// <summary>Command-card slot 0-8.</summary>
    public byte CardSlot;
    /// <summary>Stat line of a generated tier (1 armor, 2 attack, 3 shields, 4 health); 0 = authored.</summary>
    public byte TierGroup;
    /// <summary>Level within the stat line, 1-3.</summary>
    public byte TierLevel;
    /// <summary>A flavor upgrade (one of the unit's alternative abilities).</summary>
    public bool IsFlavor;
    /// <summary>Changes to the ground weapon.</summary>
    public WeaponModifiers Ground;
    /// <summary>Changes to the air weapon.</summary>
    public WeaponModifiers Air;
    /// <summary>GroundReplace replaces the ground weapon.</summary>
    public bool HasGroundReplace;
    /// <summary>Replacement ground weapon.</summary>
    public AttackProfile GroundReplace;
    /// <summary>AirReplace replaces the air weapon.</summary>
    public bool HasAirReplace;
    /// <summary>Replacement air weapon.</summary>
    public AttackProfile AirReplace;
    /// <summary>Ability the upgrade grants; Type None = none.</summary>
    public UnitAbility Ability;
    /// <summary>Flavor colour, 0xRRGGBB; 0 = none.</summary>
    public int AbilityColorRgb;
    /// <summary>Ability cooldown multiplier.</summary>
    public fp AbilityCooldownMult;
    /// <summary>Seconds added to the ability's duration.</summary>
    public fp AbilityDurationAdd;
    /// <summary>Ability range change, as a fraction.</summary>
    public fp AbilityRangePct;
    /// <summary>Added to the ability's magnitude.</summary>
    public fp AbilityMagnitudeAdd;
    /// <summary>Ability effect change, as a fraction.</summary>
    public fp AbilityEffectPctAdd;
    /// <summary>On-hit effects the upgrade adds.</summary>
    public StatusEffectApplication OnHit;
    /// <summary>OnHit replaces the unit's on-hit effects instead of adding.</summary>
    public bool OnHitReplaces;
    /// <summary>On-hit effects apply to air targets only.</summary>
    public bool OnHitAirOnly;
    /// <summary>On-hit magnitude multiplier.</summary>
    public fp OnHitMagnitudeMult;
    /// <summary>Seconds added to on-hit effects.</summary>
    public fp OnHitDurationAdd;
    /// <summary>Extra units left on death.</summary>
    public byte OnDeathCountAdd;
    /// <summary>Reach within which units left on death are launched.</summary>
    public fp OnDeathLaunchRange;
    /// <summary>Distance past the enemy launched units land.</summary>
    public fp OnDeathLaunchBehind;
    /// <summary>Health multiplier of units left on death.</summary>
    public fp OnDeathChildHealthMult;
    /// <summary>On-hit effects given to units left on death.</summary>
    public StatusEffectApplication OnDeathChildOnHit;
    /// <summary>Move speed change, as a fraction.</summary>
    public fp MoveSpeedPct;
    /// <summary>Health multiplier.</summary>
    public fp HealthMult;
    /// <summary>Health added, as a fraction of base health.</summary>
    public fp HealthFractionAdd;
    /// <summary>Health regen multiplier.</summary>
    public fp HealthRegenMult;
    /// <summary>Health regenerates even right after damage.</summary>
    public bool HealthRegenAlways;
    /// <summary>Armor added.</summary>
    public fp ArmorAdd;
    /// <summary>Shield multiplier.</summary>
    public fp ShieldMult;
    /// <summary>Shields added, as a fraction of base shields.</summary>
    public fp ShieldFractionAdd;
    /// <summary>Shield regen added per second.</summary>
    public fp ShieldRegenAdd;
    /// <summary>Shield regen multiplier.</summary>
    public fp ShieldRegenMult;
    /// <summary>Shields regenerate even right after damage.</summary>
    public bool ShieldRegenAlways;
    /// <summary>Multiplier on damage-over-time taken.</summary>
    public fp DotTakenMult;
    /// <summary>Multiplier on healing received.</summary>
    public fp HealingTakenMult;
    /// <summary>Extra heal-beam targets.</summary>
    public byte HealExtraTargets;
    /// <summary>Heal rate multiplier.</summary>
    public fp HealRateMult;
    /// <summary>Healer's self cost reduction, as a fraction.</summary>
    public fp HealSelfCostReduction;
    /// <summary>Healer's self cost multiplier.</summary>
    public fp HealSelfCostMult;
    /// <summary>The heal beam keeps going while the healer is attacked.</summary>
    public bool HealContinueWhenAttacked;
    /// <summary>Effects the heal beam applies to its targets.</summary>
    public StatusEffectApplication HealTargetEffect;
    /// <summary>Healer stops paying below this fraction of its health.</summary>
    public fp HealFloorFraction;
    /// <summary>Times the heal beam bounces on.</summary>
    public byte HealBounces;
    /// <summary>Range of each heal bounce.</summary>
    public fp HealBounceRange;
    /// <summary>Damage dealt on landing from a leap.</summary>
    public fp LandingDamage;
    /// <summary>Radius of the landing damage.</summary>
    public fp LandingRadius;
    /// <summary>Thorns damage added.</summary>
    public fp ThornsDamageAdd;
    /// <summary>Thorns effects hit melee attackers only.</summary>
    public bool ThornsMelee;
    /// <summary>Thorns effects the upgrade adds.</summary>
    public StatusEffectApplication Thorns;
    /// <summary>The upgrade makes hits plant seeds.</summary>
    public bool GrantsSeed;
    /// <summary>Catalog index of the unit the seeds grow into.</summary>
    public byte SeedUnit;
    /// <summary>Seeds planted per hit.</summary>
    public byte SeedCount;
    /// <summary>Seconds a seed takes to grow.</summary>
    public fp SeedDuration;
    /// <summary>The unit becomes a detector.</summary>
    public bool GrantsDetection;
    /// <summary>The unit becomes cloaked.</summary>
    public bool GrantsCloak;
    /// <summary>Weapon copied from (1 ground, 2 air; 0 = no copy).</summary>
    public byte CopyFrom;
    /// <summary>Weapon copied to (1 ground, 2 air).</summary>
    public byte CopyTo;
    /// <summary>Range of the copied weapon.</summary>
    public fp CopyRange;
    /// <summary>Projectile speed of the copied weapon.</summary>
    public fp CopySpeed;
    /// <summary>The copied weapon hits a single target.</summary>
    public bool CopySingle;
    /// <summary>Mark damage added.</summary>
    public fp MarkDamageAdd;
    /// <summary>Mark the upgrade grants; Damage 0 = none.</summary>
    public MarkSource GrantsMark;
    /// <summary>The unit's hits pop marks.</summary>
    public bool GrantsPopping;
    /// <summary>Siege deploy time multiplier.</summary>
    public fp SiegeDeployMult;
    /// <summary>Siege mode the upgrade grants; DeployTime 0 = none.</summary>
    public SiegeProfile GrantsSiege;
    /// <summary>Aura radius multiplier.</summary>
    public fp AuraRadiusMult;
    /// <summary>Seconds the aura's effect lasts.</summary>
    public fp AuraDuration;
    /// <summary>Effects the upgrade adds to the aura.</summary>
    public StatusEffectApplication AuraAddEffect;
}
