/*
 * Component with an fp remaining time, and the byte-backed rule for how magnitudes stack.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct Lifetime : IComponentData
{
    public fp Remaining;
}

/// <summary>
/// Overwrite is 0, so a default rule reads as Overwrite.
/// </summary>
public enum MagnitudeStackRule : byte
{
    Overwrite = 0,
    Increase = 1,
}
