using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// A unit's health and shield pools, their regeneration, and the record of who hit it last.
/// </summary>
public struct UnitHealth : IComponentData
{
    /// <summary>Maximum health.</summary>
    public fp Max;
    /// <summary>Current health; zero or below means dying.</summary>
    public fp Current;
    /// <summary>Maximum shields.</summary>
    public fp ShieldMax;
    /// <summary>Current shields.</summary>
    public fp ShieldCurrent;
    /// <summary>Health regained per second once HealthRegenDelay has passed since damage.</summary>
    public fp HealthRegenRate;
    /// <summary>Seconds after health damage before health regenerates.</summary>
    public fp HealthRegenDelay;
    /// <summary>Shields regained per second once ShieldRegenDelay has passed since damage.</summary>
    public fp ShieldRegenRate;
    /// <summary>Seconds after damage before shields regenerate.</summary>
    public fp ShieldRegenDelay;
    /// <summary>Seconds since health last took damage.</summary>
    public fp TimeSinceHealthDamage;
    /// <summary>Seconds since shields (or health) last took damage.</summary>
    public fp TimeSinceShieldDamage;
    /// <summary>Set once the unit has died.</summary>
    public bool IsDead;
    /// <summary>Damage taken, by category and metric.</summary>
    public DamageTally Tally;
    /// <summary>Damage dealt to this unit by each player seat (6 slots, sized on first use).</summary>
    public FixedList32Bytes<fp> DamageBy;
    /// <summary>Player seat + 1 that last damaged the unit; 0 = none.</summary>
    public byte LastHitByPlusOne;
    /// <summary>Catalog index + 1 of the unit type that last damaged it; 0 = none.</summary>
    public byte LastHitUnitPlusOne;
    /// <summary>HitKind of the last hit.</summary>
    public byte LastHitKind;
    /// <summary>Unit direction of the last hit, attacker to target.</summary>
    public float2 LastHitDir;
}
