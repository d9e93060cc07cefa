using Unity.Entities;

/// <summary>
/// Whether a unit flies, and whether both air and ground weapons can hit it.
/// </summary>
public struct UnitFlight : IComponentData
{
    /// <summary>True for air units.</summary>
    public bool IsFlying;
    /// <summary>True when the unit counts as both an air and a ground target.</summary>
    public bool HitByBoth;
}
