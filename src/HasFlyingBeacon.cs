using Unity.Entities;

/// <summary>
/// Marks a flying unit that already has its beacon visual.
/// </summary>
public struct HasFlyingBeacon : IComponentData
{
}
