/*
 * Rules for how durations stack, and the struct describing a status effect to apply: up to two
 * effect types with magnitudes, a duration, stacking rules, a debuff id, a payload and magnitude
 * caps.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Jobs;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Burst;
using Unity.Networking.Transport;
using Unity.Entities.Serialization;
using Unity.Transforms;

public enum DurationStackRule : byte
{
    /// <summary>
    /// Reset is 0 and MagnitudeStackRule.Overwrite is 0, so a default application resets duration
    /// and overwrites magnitude.
    /// </summary>
    Reset = 0,
    Extend = 1,
}

public struct StatusEffectApplication
{
    public StatusEffectType Type1;

    public fp Magnitude1;

    public StatusEffectType Type2;

    public fp Magnitude2;

    public fp Duration;

    public DurationStackRule DurationStacking;

    public MagnitudeStackRule MagnitudeStacking;

    public int DebuffId;

    public byte PayloadUnit;

    public fp PayloadHealthMult;

    public fp MaxMagnitude;

    public fp MaxMagnitude2;
}
