using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// A gust of wind an ability blew this step (singleton buffer), drawn as gale streaks.
/// </summary>
public struct WindGustEvent : IBufferElementData
{
    /// <summary>Where the gust starts.</summary>
    public float3 Origin;
    /// <summary>Heading of the gust.</summary>
    public float3 Direction;
    /// <summary>Full spread of the gust, degrees.</summary>
    public float AngleDegrees;
    /// <summary>Reach of the gust.</summary>
    public float Range;
}
