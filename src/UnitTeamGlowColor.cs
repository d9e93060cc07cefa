using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// HDR team colour of a unit's glowing parts.
/// </summary>
public struct UnitTeamGlowColor : IComponentData
{
    /// <summary>RGBA, HDR.</summary>
    public float4 Value;
}
