using Unity.Collections;
using Unity.Entities;

/// <summary>
/// One unit type of the catalog (buffer on the catalog entity); its index is the unit type id.
/// </summary>
public struct UnitCatalogEntry : IBufferElementData
{
    /// <summary>Entity prefab the unit spawns from.</summary>
    public Entity Prefab;
    /// <summary>Name shown to players.</summary>
    public FixedString32Bytes DisplayName;
    /// <summary>Model name: the key for icons and part sets.</summary>
    public FixedString32Bytes IconKey;
    /// <summary>Race index in races.json.</summary>
    public byte Race;
    /// <summary>Tier 1-3.</summary>
    public byte Tier;
    /// <summary>Position within its tier on the build card.</summary>
    public byte SlotInTier;
    /// <summary>Placement cost.</summary>
    public fp Cost;
    /// <summary>True for units only other units spawn (not buyable).</summary>
    public bool SpawnOnly;
}
