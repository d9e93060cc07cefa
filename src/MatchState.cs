/*
 * Component with the match-over flag, the winning team and whether the match ended by forfeit.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct MatchState : IComponentData
{
    public bool MatchOver;

    public TeamID Winner;

    public bool Forfeit;
}
