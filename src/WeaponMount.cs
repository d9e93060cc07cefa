using Unity.Collections;
using Unity.Entities;

/// <summary>
/// One extra weapon mounted on a unit (buffer): a focus/ramp beam, a lobbed cannon or a cluster
/// missile, each with its own target, cooldown and shell state.
/// </summary>
public struct WeaponMount : IBufferElementData
{
    /// <summary>What the mount is.</summary>
    public MountKind Kind;
    /// <summary>Name shown on the unit panel.</summary>
    public FixedString32Bytes Name;
    /// <summary>Mount position relative to the unit.</summary>
    public fp2 Offset;
    /// <summary>Height the mount's shots and beams start from.</summary>
    public float VisualHeight;
    /// <summary>Reach.</summary>
    public fp Range;
    /// <summary>Damage per hit (per bomblet for missiles).</summary>
    public fp Damage;
    /// <summary>Seconds between shots.</summary>
    public fp Cooldown;
    /// <summary>Seconds left until the next shot.</summary>
    public fp CooldownRemaining;
    /// <summary>The mount can hit air units.</summary>
    public bool HitsAir;
    /// <summary>The mount can hit ground units.</summary>
    public bool HitsGround;
    /// <summary>True while the mount holds a target.</summary>
    public bool Locked;
    /// <summary>The held target.</summary>
    public Entity Target;
    /// <summary>Seconds the beam has held its target.</summary>
    public fp FocusTime;
    /// <summary>Seconds without a lock.</summary>
    public fp FocusIdle;
    /// <summary>Seconds without a lock after which FocusTime resets.</summary>
    public fp IdleResetSeconds;
    /// <summary>Damage ramp per second of focus, as a fraction.</summary>
    public fp RampPerSecond;
    /// <summary>Largest ramp, as a fraction; 0 = no cap.</summary>
    public fp RampMax;
    /// <summary>Blast radius.</summary>
    public fp Radius;
    /// <summary>How far bomblets scatter around the landing point.</summary>
    public fp Spread;
    /// <summary>Blasts per missile.</summary>
    public int Bomblets;
    /// <summary>Seconds from launch to burst.</summary>
    public fp Fuse;
    /// <summary>Where the shell in flight will burst.</summary>
    public fp2 ShellPosition;
    /// <summary>Seconds until the shell in flight bursts; 0 = none in flight.</summary>
    public fp ShellTimeRemaining;
}
