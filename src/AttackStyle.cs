/// <summary>
/// Attack styles weapon mounts report in AttackFiredEvent.Style; the numbers are the weapon
/// tracer styles that index CombatSoundDefs (2 missile, 11 shell).
/// </summary>
public enum AttackStyle : byte
{
    /// <summary>A missile leaving its launcher.</summary>
    RocketLaunch = 2,
    /// <summary>A shell or bomblet bursting.</summary>
    HitBlast = 11,
}
