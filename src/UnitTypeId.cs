using Unity.Entities;

/// <summary>
/// The unit's index in the unit catalog (UnitCatalogEntry buffer).
/// </summary>
public struct UnitTypeId : IComponentData
{
    /// <summary>Catalog index.</summary>
    public byte Value;
}
