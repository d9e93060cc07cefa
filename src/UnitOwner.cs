using Unity.Entities;

/// <summary>
/// The player seat that fielded a unit.
/// </summary>
public struct UnitOwner : IComponentData
{
    /// <summary>Player seat, 0-5.</summary>
    public byte Slot;
    /// <summary>True when the unit was summoned by another unit rather than spawned by a marker.</summary>
    public bool Summoned;
}
