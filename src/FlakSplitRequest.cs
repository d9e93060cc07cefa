/*
 * Component carrying from and to points, a duration and two colours for a flak split.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct FlakSplitRequest : IComponentData
{
    public float3 From;
    public float3 To;
    public float Duration;
    public uint Color;
    public uint TeamColor;
}
