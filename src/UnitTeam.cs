using Unity.Entities;

/// <summary>
/// The side a unit, base or marker fights for.
/// </summary>
public struct UnitTeam : IComponentData
{
    /// <summary>The side.</summary>
    public TeamID Id;
}
