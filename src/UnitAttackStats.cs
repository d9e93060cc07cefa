using Unity.Entities;

/// <summary>
/// A unit's two weapons (against ground and against air) and how it picks targets.
/// </summary>
public struct UnitAttackStats : IComponentData
{
    /// <summary>Weapon used against ground targets.</summary>
    public AttackProfile Ground;
    /// <summary>Weapon used against air targets.</summary>
    public AttackProfile Air;
    /// <summary>Distance at which the unit notices and turns to enemies.</summary>
    public fp AggroRange;
    /// <summary>Prefer air targets when both are available.</summary>
    public bool PreferAir;
    /// <summary>Shoot an air target already in range before anything else.</summary>
    public bool AirFirstInRange;
    /// <summary>Shoot a ground target already in range before anything else.</summary>
    public bool GroundFirstInRange;
}
