/*
 * Three components: a team anchor with a distance from base, a next-index counter, and a sequence
 * value.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct SpawnAnchor : IComponentData
{
    public TeamID Team;

    public fp DistanceFromBase;
}

public struct SpawnCounter : IComponentData
{
    public int Next;
}

public struct SpawnSequence : IComponentData
{
    public int Value;
}
