/*
 * Buffer element carrying a world position and radius for one detonation.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct ArcDetonationEvent : IBufferElementData
{
    public float3 WorldPos;
    public float Radius;
}
