/*
 * Component state for a missile's visual: hull and glow entities, age, offset, last world position
 * with a has-last flag, rotation, team and colours.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct MissileVisual : IComponentData
{
    public Entity Hull;
    public Entity Glow;
    public float Age;
    public float3 Offset;
    public float3 LastWorld;
    public bool HaveLast;
    public quaternion Rotation;
    public byte Team;
    public uint Color;
    public uint TeamColor;
}
