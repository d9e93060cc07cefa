/*
 * Component with a single float of remaining time for a flash.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct FlashLifetime : IComponentData
{
    public float Remaining;
}
