/*
 * Component locating one player's economy zone: team, slot, float origin and size, and an int grid
 * size.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct EconomyZone : IComponentData
{
    public TeamID Team;
    public int PlayerSlot;
    public float2 Origin;
    public float2 Size;
    public int2 GridSize;
}
