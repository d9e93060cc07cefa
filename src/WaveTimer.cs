using Unity.Entities;

/// <summary>
/// Singleton: the wave clock. Every Interval seconds the markers spawn their units.
/// </summary>
public struct WaveTimer : IComponentData
{
    /// <summary>Seconds between waves.</summary>
    public fp Interval;
    /// <summary>Seconds since the last wave.</summary>
    public fp Elapsed;
    /// <summary>Number of waves so far.</summary>
    public int WaveIndex;
}
