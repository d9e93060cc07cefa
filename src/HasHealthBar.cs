using Unity.Entities;

/// <summary>
/// Marks a unit that already has its health bar visual.
/// </summary>
public struct HasHealthBar : IComponentData
{
}
