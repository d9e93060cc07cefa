using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// World velocity per second (the prototype's moving entities).
/// </summary>
public struct Velocity : IComponentData
{
    /// <summary>Velocity.</summary>
    public float3 Value;
}
