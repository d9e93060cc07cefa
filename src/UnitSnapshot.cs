using Unity.Entities;

/// <summary>
/// A targetable unit as the combat target searches see it, copied once per step.
/// </summary>
public struct UnitSnapshot
{
    /// <summary>The unit.</summary>
    public Entity Entity;
    /// <summary>Position.</summary>
    public fp2 Position;
    /// <summary>Team.</summary>
    public TeamID Team;
    /// <summary>Spawn order; the lower wins ties.</summary>
    public int SpawnSequence;
    /// <summary>The unit flies.</summary>
    public bool IsFlying;
    /// <summary>The unit counts as both air and ground.</summary>
    public bool IsBoth;
    /// <summary>The unit is cloaked.</summary>
    public bool IsCloaked;
    /// <summary>UnitDefense.DetectedByMask: bit per team that sees the cloaked unit.</summary>
    public byte DetectedMask;
}
