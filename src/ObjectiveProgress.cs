/*
 * Component with an initialized flag and the current objective entity for each team.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct ObjectiveProgress : IComponentData
{
    public bool Initialized;
    public Entity CurrentForTeamA;
    public Entity CurrentForTeamB;
}
