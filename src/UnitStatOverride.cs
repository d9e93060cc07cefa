using Unity.Entities;

/// <summary>
/// A unit type's baked stats (buffer on the catalog entity, index-aligned with UnitCatalogEntry).
/// HasOverride false = a hand-authored entry that keeps its prefab's own components.
/// </summary>
public struct UnitStatOverride : IBufferElementData
{
    /// <summary>True when the row carries stats.</summary>
    public bool HasOverride;
    /// <summary>Health and shield pools.</summary>
    public UnitHealth Health;
    /// <summary>Armor, sight, cloak and detection.</summary>
    public UnitDefense Defense;
    /// <summary>Air or ground.</summary>
    public UnitFlight Flight;
    /// <summary>Move speed.</summary>
    public MoveSpeed Movement;
    /// <summary>Weapons and targeting.</summary>
    public UnitAttackStats Attack;
    /// <summary>Tags (Light, Heavy...).</summary>
    public UnitTags Tags;
    /// <summary>Heal beam; Targets 0 = none.</summary>
    public HealBeam Heal;
    /// <summary>Aura; Radius 0 = none.</summary>
    public AuraZone Aura;
    /// <summary>Siege deploy; DeployTime 0 = none.</summary>
    public SiegeProfile Siege;
    /// <summary>Mark the unit's hits leave; Damage 0 = none.</summary>
    public MarkSource Mark;
    /// <summary>The unit's hits pop marks.</summary>
    public bool PopsMarks;
    /// <summary>Ability the unit has without upgrades.</summary>
    public UnitAbility InnateAbility;
    /// <summary>On-hit effects the unit has without upgrades.</summary>
    public StatusEffectApplication InnateOnHit;
    /// <summary>On-hit effects apply to air targets only.</summary>
    public bool OnHitAirOnly;
    /// <summary>Damage returned to attackers.</summary>
    public fp ThornsDamage;
    /// <summary>Effects returned to attackers.</summary>
    public StatusEffectApplication Thorns;
    /// <summary>Thorns effects hit melee attackers only.</summary>
    public bool ThornsMelee;
    /// <summary>No weapon can target the unit.</summary>
    public bool Untargetable;
    /// <summary>Other units walk through it.</summary>
    public bool Passable;
    /// <summary>Health bar height above the unit; 0 = default.</summary>
    public float BarHeight;
    /// <summary>Model scale; 1 = as authored.</summary>
    public float ModelScale;
    /// <summary>Seconds the unit lives; 0 = forever.</summary>
    public fp LifetimeSeconds;
    /// <summary>True when OnDeathUnit names a unit.</summary>
    public bool OnDeathHasUnit;
    /// <summary>Catalog index of the unit left on death.</summary>
    public byte OnDeathUnit;
    /// <summary>How many are left on death; 0 = none.</summary>
    public byte OnDeathCount;
    /// <summary>Scatter radius of units left on death.</summary>
    public fp OnDeathSpread;
    /// <summary>Second kind of unit left on death.</summary>
    public byte OnDeathUnit2;
    /// <summary>How many of the second kind.</summary>
    public byte OnDeathCount2;
    /// <summary>Third kind of unit left on death.</summary>
    public byte OnDeathUnit3;
    /// <summary>How many of the third kind.</summary>
    public byte OnDeathCount3;
    /// <summary>Reach within which units left on death are launched at an enemy; 0 = in place.</summary>
    public fp OnDeathLaunchRange;
    /// <summary>Distance past the enemy the launched units land.</summary>
    public fp OnDeathLaunchBehind;
    /// <summary>Health multiplier of units left on death.</summary>
    public fp OnDeathChildHealthMult;
    /// <summary>On-hit effects given to units left on death.</summary>
    public StatusEffectApplication OnDeathChildOnHit;
    /// <summary>Catalog index of the unit the seeds grow into.</summary>
    public byte SeedUnit;
    /// <summary>Seeds planted per hit; 0 = none.</summary>
    public byte SeedCount;
    /// <summary>Seconds a seed takes to grow.</summary>
    public fp SeedDuration;
    /// <summary>Health multiplier of grown seeds.</summary>
    public fp SeedHealthMult;
}
