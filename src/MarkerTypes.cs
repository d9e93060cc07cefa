/*
 * Components for marker part proxies and ribbon segments, and a bundle of four component lookups
 * used for marks.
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

public struct MarkerPartProxy : IComponentData
{
    public Entity Marker;

    /// <summary>
    /// SetIndex and PartIndex are plain ints with no bounds kept here.
    /// </summary>
    public int SetIndex;

    public int PartIndex;

    public float Angle;

    public float Rate;
}

public struct RibbonSegment : IComponentData
{
    public float Age;
    public float Life;
    public float Length;
    public float Width;
}

/// <summary>
/// Each ComponentLookup must be refreshed with Update in its system before use in a frame; bundling
/// them lets the four travel together.
/// </summary>
public struct MarkLookups
{
    public ComponentLookup<MarkSource> Source;
    public ComponentLookup<MarkPopper> Popper;
    public ComponentLookup<UnitOwner> Owner;
    public ComponentLookup<UnitTypeId> UnitType;
}
