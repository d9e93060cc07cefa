using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct MatchConfig : IComponentData
{
    public int PlayersPerTeam;

    public bool LayoutReady;

    /// <summary>Centre of the map (x, z) that team layouts face; added for TeamLayoutSystem, which reads it.</summary>
    public fp2 MapCenter;
}
