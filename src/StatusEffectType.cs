/// <summary>
/// What a status effect does. Unit files name these (case-insensitive); None = 0 is what a zeroed
/// application reads as.
/// </summary>
public enum StatusEffectType : byte
{
    /// <summary>No effect.</summary>
    None = 0,
    /// <summary>Move speed change, as a fraction.</summary>
    MoveSpeedPct,
    /// <summary>Attack speed change, as a fraction.</summary>
    AttackSpeedPct,
    /// <summary>Damage dealt change, as a fraction.</summary>
    DamageDealtPct,
    /// <summary>Weapon range change, as a fraction.</summary>
    RangePct,
    /// <summary>Armor added.</summary>
    ArmorAdd,
    /// <summary>Damage-over-time resistance, as a fraction.</summary>
    DotResistPct,
    /// <summary>Health regen added per second.</summary>
    HealthRegenAdd,
    /// <summary>Healing per second that ignores the regen delay.</summary>
    Mending,
    /// <summary>Damage per second.</summary>
    DamageOverTime,
    /// <summary>Poison damage per second.</summary>
    Poison,
    /// <summary>Derez damage per second.</summary>
    Derez,
    /// <summary>Bleed damage; stacks separately per source.</summary>
    Bleed,
    /// <summary>Static charge.</summary>
    Static,
    /// <summary>Cannot move.</summary>
    Rooted,
    /// <summary>Cannot attack.</summary>
    Disarmed,
    /// <summary>Marker left when Rooted ends: a short immunity to roots.</summary>
    RootRecovery,
    /// <summary>Marker left when Disarmed ends: a short immunity to disarms.</summary>
    DisarmRecovery,
    /// <summary>A flying unit forced down to the ground.</summary>
    Grounded,
    /// <summary>Marked: a hit from a mark popper bursts it.</summary>
    Marked,
    /// <summary>Carries seeds that grow into units when it dies.</summary>
    Seeded,
    /// <summary>Detects cloaked units.</summary>
    Detection,
    /// <summary>Reveals the area around it.</summary>
    Recon,
}
