/*
 * Components holding an fp2 position and an fp2 velocity.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct SimPosition : IComponentData
{
    public fp2 Value;
}

public struct SimVelocity : IComponentData
{
    public fp2 Value;
}
