using Unity.Entities;

/// <summary>
/// Marks a base that fell in a sandbox match and was kept standing.
/// </summary>
public struct FallenBase : IComponentData
{
}
