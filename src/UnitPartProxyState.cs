using Unity.Entities;
using Unity.Mathematics;

/// <summary>
/// Animation state of a unit part proxy (walk cycle, swing, deploy, aim).
/// </summary>
public struct UnitPartProxyState : IComponentData
{
    /// <summary>Phase of the part's cycle, radians.</summary>
    public float Angle;
    /// <summary>Cycle rate.</summary>
    public float Rate;
    /// <summary>Current speed of the part's motion.</summary>
    public float Speed;
    /// <summary>Seconds since the last swing.</summary>
    public float SwingTime;
    /// <summary>Deploy progress 0-1; below 0 = not yet known.</summary>
    public float Deploy;
    /// <summary>Current aim yaw, radians.</summary>
    public float AimYaw;
    /// <summary>Current aim pitch, radians.</summary>
    public float AimPitch;
    /// <summary>Owner position at the last update.</summary>
    public float3 LastOwnerPosition;
    /// <summary>Nonzero once the state has been initialised.</summary>
    public byte Started;
}
