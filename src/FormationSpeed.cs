/*
 * Component with an fp speed, a released flag and a last-seen health value.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct FormationSpeed : IComponentData
{
    public fp Speed;

    public bool Released;

    public fp LastHealth;
}
