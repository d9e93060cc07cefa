/*
 * Component state for a curved streak from From to To, with an offset, a final end point, timing,
 * size, a burst byte and two colours.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct CurvedStreak : IComponentData
{
    public float3 From;
    public float3 To;
    public float3 Offset;
    public float3 FinalTo;
    public float Duration;
    public float Elapsed;
    public float Length;
    public float Width;
    public byte Burst;
    public uint Color;
    public uint TeamColor;
}
