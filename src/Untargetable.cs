using Unity.Entities;

/// <summary>
/// Marks a unit that no weapon or ability can target.
/// </summary>
public struct Untargetable : IComponentData
{
}
