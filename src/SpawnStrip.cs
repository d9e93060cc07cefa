/*
 * Component locating a team's spawn strip with an fp2 origin and size and an int grid size.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct SpawnStrip : IComponentData
{
    public TeamID Team;

    public fp2 Origin;

    public fp2 Size;

    public int2 GridSize;
}
