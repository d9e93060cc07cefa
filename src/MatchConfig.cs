using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct MatchConfig : IComponentData
{
    public int PlayersPerTeam;

    public bool LayoutReady;
}
