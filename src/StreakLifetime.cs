using Unity.Entities;

/// <summary>
/// Life of a sprint streak visual: it shrinks as Remaining runs down from Total.
/// </summary>
public struct StreakLifetime : IComponentData
{
    /// <summary>Seconds left.</summary>
    public float Remaining;
    /// <summary>Seconds it lives in all.</summary>
    public float Total;
}
