/// <summary>
/// Hit shapes weapon mounts report in AttackFiredEvent.Shape; the numbers are HitShape's.
/// </summary>
public enum MountShape : byte
{
    /// <summary>An area blast (HitShape.Circle).</summary>
    Blast = 1,
}
