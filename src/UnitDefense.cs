using Unity.Entities;

/// <summary>
/// Per-unit defense values: armor, sight, cloak and detection, damage-over-time and healing multipliers.
/// </summary>
public struct UnitDefense : IComponentData, IQueryTypeParameter
{
    public fp Armor;
    public fp SightRange;
    public bool IsCloaked;
    public bool CanDetect;
    public byte DetectedByMask;
    public fp DotTakenMult;
    public fp HealingTakenMult;

    /// <summary>DotTakenMult, with the unset default (zero or less) read as identity.</summary>
    public fp DotFactor => DotTakenMult.Raw > 0 ? DotTakenMult : fp.FromFloat(1f);

    /// <summary>
    /// A zero or negative multiplier reads as 1, so a default-initialised component leaves healing
    /// unchanged.
    /// </summary>
    public fp HealingFactor => HealingTakenMult.Raw > 0 ? HealingTakenMult : fp.FromFloat(1f);
}
