/*
 * Buffer element describing one cone or line effect: origin, current and next direction, interval,
 * range, a shared angle-or-width value, style, team and colour.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct ConeLineEffectEvent : IBufferElementData
{
    public float3 Origin;
    public float3 Direction;
    public float3 NextDirection;
    public float Interval;
    public float Range;
    /// <summary>
    /// One float serves both shapes; IsCone tells which of the two it holds.
    /// </summary>
    public float AngleOrWidth;
    public bool IsCone;
    public byte Style;
    public float Drop;
    public TeamID Team;
    public uint Color;
    public byte Tint;
}
