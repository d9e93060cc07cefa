/*
 * Component carrying the state of a projectile in flight: target, speed, damage, path, shape and
 * falloff, launch and aim positions and timing, an optional payload, on-hit effects, bounce data
 * and visuals. Many fields share name and type with AttackProfile. Render-facing values (heights,
 * muzzle offset, wing and path shaping, colour) are float or uint, while the rest use fp types.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct InFlightProjectile : IComponentData
{
    public Entity Target;

    public fp Speed;
    public fp DamagePerHit;

    public int HitCount;

    public FlightPath Path;

    public TeamID AttackerTeam;

    public HitShape Shape;

    public fp AoeRadius;

    public DamageFalloff Falloff;

    public DamageBonuses Bonuses;

    public bool TargetsAir;

    public float LaunchHeight;

    public float AimHeight;

    public float3 MuzzleOffset;

    public fp ElapsedTime;

    public fp2 LaunchPos;

    public fp2 AimPos;

    public fp TotalFlightTime;

    /// <summary>
    /// A zero-initialised component has HasPayload false.
    /// </summary>
    public bool HasPayload;
    public byte PayloadUnit;
    public int PayloadSequence;
    public fp PayloadHealthMult;
    public StatusEffectApplication PayloadOnHit;
    public byte LeaveUnitPlusOne;
    public int LeaveSequence;
    public StatusEffectApplication OnHit;

    public int BounceCount;
    public fp BounceRange;
    public fp BounceDamagePct;
    public fp SkipBlastRadius;

    public byte OwnerPlusOne;
    public bool PopsMarks;

    public fp ShieldDamageMult;

    public byte Visual;

    public byte UnitTypePlusOne;
    public uint Color;

    public float WingOffset;
    public float WingHeight;
    public float PathWidth;
    public float PathCycle;
    public byte ShotPath;

    /// <summary>
    /// Attacker is an Entity handle and can refer to an entity that has since been destroyed, so a
    /// lookup through it can fail.
    /// </summary>
    public Entity Attacker;
}
