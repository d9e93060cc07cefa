/*
 * Buffer element describing a laser tracer with path shaping, rhythm and colour, and a component
 * holding its remaining time.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct LaserTracerEvent : IBufferElementData
{
    public float3 From;
    public float3 To;
    public TeamID Team;
    public byte Style;
    public byte ShotPath;
    public float PathWidth;
    public float PathCycle;
    public byte Rhythm;
    public uint Color;
}

public struct LaserTracerLifetime : IComponentData
{
    public float Remaining;
}
