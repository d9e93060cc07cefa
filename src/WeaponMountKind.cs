/// <summary>
/// Named groups of WeaponMount kinds.
/// </summary>
public static class WeaponMountKind
{
    /// <summary>The unit's base mount (kind 0, the ramp beam) that the race lock is drawn for.</summary>
    public const MountKind Base = MountKind.RampBeam;
}
