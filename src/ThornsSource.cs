using Unity.Entities;

/// <summary>
/// Damage and effects a unit returns to attackers that hit it.
/// </summary>
public struct ThornsSource : IComponentData
{
    /// <summary>Status effects applied to the attacker.</summary>
    public StatusEffectApplication Effect;
    /// <summary>Damage dealt back to the attacker.</summary>
    public fp Damage;
    /// <summary>The effect applies to melee attackers only.</summary>
    public bool EffectMeleeOnly;
}
