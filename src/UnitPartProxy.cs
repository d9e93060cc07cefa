using Unity.Entities;

/// <summary>
/// A render proxy that draws one body part of a unit.
/// </summary>
public struct UnitPartProxy : IComponentData
{
    /// <summary>The unit the part belongs to.</summary>
    public Entity Owner;
    /// <summary>Index of the part set in UnitPartLibrary.</summary>
    public int SetIndex;
    /// <summary>Index of the part in its set.</summary>
    public int PartIndex;
}
