/*
 * Component locating a player's placement zone: team, slot, float origin and size, and grid size,
 * the same shape as EconomyZone.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PlacementZone : IComponentData
{
    public TeamID Team;

    public int PlayerSlot;

    public float2 Origin;

    public float2 Size;

    public int2 GridSize;
}
