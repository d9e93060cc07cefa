/*
 * Byte-backed enums for flight path, hit shape and damage falloff, and the AttackProfile struct
 * that gathers an attack's full parameter set. AttackProfile is a plain struct, not a component,
 * so it is stored inside other data. Many of its fields share name and type with
 * InFlightProjectile (Shape, AoeRadius, Falloff, Bonuses, the bounce fields, OwnerPlusOne,
 * LeaveUnitPlusOne and the wing and path fields), so those values can be copied across one to one.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Networking.Transport;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// 0 is Straight, so an unset FlightPath reads as Straight.
/// </summary>
public enum FlightPath : byte
{
    Straight = 0,
    Arc = 1,
    Unguided = 2,
    Drop = 3,
    Instant = 4,
}

/// <summary>
/// As with FlightPath, 0 is the default: an unset HitShape reads as Single and an unset
/// DamageFalloff as None.
/// </summary>
public enum HitShape : byte
{
    Single = 0,
    Circle = 1,
    Cone = 2,
    Line = 3,
    Bounce = 4,
}

public enum DamageFalloff : byte
{
    None = 0,
    FHQ = 1,
    Diminishing = 2,
}

public struct AttackProfile
{
    public bool CanAttack;
    public bool SuicideOnAttack;
    public bool MarksAll;
    public byte TracerStyle;
    public fp Range;
    public fp Damage;
    public fp Cooldown;
    public int HitCount;
    /// <summary>
    /// Up to 29 bytes of UTF-8 fit in a FixedString32Bytes.
    /// </summary>
    public FixedString32Bytes Name;
    public fp ProjectileSpeed;
    public FlightPath Path;
    public HitShape Shape;
    public fp AoeRadius;
    public DamageFalloff Falloff;
    public fp ShapeAngle;
    /// <summary>
    /// ConeCosHalfAngle is a separate field from ShapeAngle; nothing in this struct keeps them in
    /// step, so changing one leaves the other as it was.
    /// </summary>
    public fp ConeCosHalfAngle;
    public fp ShapeWidth;
    public fp LineExtra;
    public DamageBonuses Bonuses;
    public int BounceCount;
    public fp BounceRange;
    public fp BounceDamagePct;
    public fp SkipBlastRadius;
    public fp FocusRampPerSecond;
    public fp FocusRampMax;
    public byte OwnerPlusOne;
    public byte UnitPlusOne;
    public fp ShieldDamageMult;
    public fp LifestealPct;
    public byte LeaveUnitPlusOne;
    public fp CloseRadius;
    public byte LeaveEvery;
    public fp Knockback;
    public bool RetargetAfterHit;
    public byte SweepSteps;
    /// <summary>
    /// The list's capacity is set by its 64-byte size, not by SweepSteps.
    /// </summary>
    public FixedList64Bytes<fp2> SweepTurns;
    /// <summary>
    /// Fields from here on are float or uint rather than fp.
    /// </summary>
    public float WingOffset;
    public float MuzzleHeight;
    public float MuzzleForward;
    public float MuzzleSide;
    public uint TracerColor;
    public float WingHeight;
    public float PathWidth;
    public float PathCycle;
    public byte ShotPath;
    public byte Rhythm;
}
