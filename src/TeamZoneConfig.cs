using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// One team's floor block and the recipe that lays its player slots out along it (baked by
/// TeamZoneAuthoring), plus the team's first objective.
/// </summary>
public struct TeamZoneConfig : IComponentData
{
    /// <summary>The team.</summary>
    public TeamID Team;
    /// <summary>Lower corner of the block (x, z).</summary>
    public float2 Origin;
    /// <summary>Size of the block (x, z).</summary>
    public float2 Size;
    /// <summary>Gap between player slots.</summary>
    public float PlayerGap;
    /// <summary>Build grid cells across a slot.</summary>
    public int BuildGridWide;
    /// <summary>Build grid cells along a slot.</summary>
    public int BuildGridDeep;
    /// <summary>Gap between a build grid and its tier and economy zones.</summary>
    public float CompanionGap;
    /// <summary>Tier zone long side.</summary>
    public float TierLongSide;
    /// <summary>Tier zone short side.</summary>
    public float TierShortSide;
    /// <summary>Economy zone long side.</summary>
    public float EconomyLongSide;
    /// <summary>Economy zone short side.</summary>
    public float EconomyShortSide;
    /// <summary>The team's first objective (base); Entity.Null = none.</summary>
    public Entity FirstObjective;
}
