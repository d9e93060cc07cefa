using Unity.Entities;

/// <summary>
/// Marks a base (main or mini) entity.
/// </summary>
public struct BaseTag : IComponentData
{
}
