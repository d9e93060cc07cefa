using Unity.Entities;

/// <summary>
/// Marks a unit that is off the ground (in a forced move), so ground collisions skip it.
/// </summary>
public struct Airborne : IComponentData
{
}
