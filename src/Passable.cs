using Unity.Entities;

/// <summary>
/// Marks a unit other units can walk through.
/// </summary>
public struct Passable : IComponentData
{
}
