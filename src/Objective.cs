/*
 * Component for an objective: whether it is the main base, the next objective entity, and a
 * home-in distance on x.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct Objective : IComponentData
{
    public bool IsMainBase;

    public Entity NextObjective;

    public float HomeInDistanceX;
}
