/*
 * Component of render state for a projectile: child and core entities, direction, style, age and
 * size, spin, last world position, colours, path shaping, and a start point, axis, total and split
 * flag.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Networking.Transport;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

public struct ProjectileFx : IComponentData
{
    /// <summary>
    /// Child and Core are Entity handles and can go stale if those entities are destroyed.
    /// </summary>
    public Entity Child, Core;
    public float3 Dir;
    public byte Style;
    public float Age, Size;
    public float3 SpinAxis;
    public float SpinSpeed;
    public float3 LastWorld;
    /// <summary>
    /// HaveLast starts false in a zero-initialised component, marking LastWorld as not yet set.
    /// </summary>
    public bool HaveLast;
    public uint Color;
    public uint TeamColor;
    public float PathWidth;
    public float PathCycle;
    public byte ShotPath;
    public float Side;

    public float3 Start;
    public float3 Axis;
    public float Total;
    public bool Split;
}
