using Unity.Entities;

/// <summary>
/// Marks a unit whose hits pop marks (burst the Marked status).
/// </summary>
public struct MarkPopper : IComponentData
{
}
