using Unity.Entities;

/// <summary>
/// The unit's body radius on the ground plane, used for spacing, wipes and death effects.
/// </summary>
public struct UnitCollider : IComponentData
{
    /// <summary>Radius in world units.</summary>
    public float Radius;
}
