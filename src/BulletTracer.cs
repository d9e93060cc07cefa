/*
 * A two-value motion style enum and the component state of one tracer streak, all in float and
 * byte fields.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public enum BodyMotionStyle
{
    Hover,
    Walk
}

public struct BulletTracer : IComponentData
{
    public float3 From;
    public float3 To;
    public float Duration;
    public float Elapsed;
    public float Length;
    public float Width;
    public float PathWidth;
    public float PathCycle;
    public byte ShotPath;
    public bool Trail;
    public uint TrailColor;
    /// <summary>
    /// HaveLast starts false in a zero-initialised component, marking LastHeadDist as not yet
    /// written.
    /// </summary>
    public float LastHeadDist;
    public bool HaveLast;
    public float Side;
    public float Lag;
}
