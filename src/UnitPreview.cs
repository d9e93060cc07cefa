/// <summary>
/// Holds a stat override, attack stats, on-hit effect and ability together.
/// </summary>
public class UnitPreview
{
    public UnitStatOverride Ov;
    public UnitAttackStats Attack;
    public StatusEffectApplication OnHit;
    public UnitAbility Ability;
}
