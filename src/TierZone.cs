using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// A player's tier-upgrade zone, laid out like EconomyZone: GridSize cells over Size, from Origin.
/// </summary>
public struct TierZone : IComponentData
{
    /// <summary>The team.</summary>
    public TeamID Team;
    /// <summary>The player's slot within the team, 0-2.</summary>
    public int PlayerSlot;
    /// <summary>Lower corner (x, z).</summary>
    public float2 Origin;
    /// <summary>Size (x, z).</summary>
    public float2 Size;
    /// <summary>Cells across and along.</summary>
    public int2 GridSize;
}
