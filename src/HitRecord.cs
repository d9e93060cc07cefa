using Unity.Entities;
using Unity.Mathematics;

// Records how a unit was last hit: the kind of attack and the direction it came from.
public static class HitRecord
{
    public const float MeleeRange = 2.5f;

    /// <summary>
    /// Stores the unit direction from attacker to target.
    /// </summary>
    public static void Mark(ref UnitHealth health, HitKind kind, float2 from, float2 to)
    {
        float2 d = to - from;
        float len = math.length(d);
        health.LastHitKind = (byte)kind;
        // Points closer than 1e-4 apart have no usable direction, so it is stored as zero.
        health.LastHitDir = len > 1e-4f ? d / len : float2.zero;
    }
}
