/*
 * Component state of one debris cube: velocity, spin, age, size and a gravity scale, all float.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct DebrisCube : IComponentData
{
    public float3 Velocity;
    public float3 Spin;
    public float Age;
    public float Size;
    public float GravityScale;
}
