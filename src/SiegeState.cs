/*
 * Siege phase constants and the component holding the current phase and a timer.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public static class SiegePhase
{
    public const byte Mobile = 0;
    public const byte Deploying = 1;
    public const byte Deployed = 2;
    public const byte Packing = 3;
}

public struct SiegeState : IComponentData
{
    /// <summary>
    /// Phase defaults to 0, which is Mobile, so a zero-initialised state starts mobile.
    /// </summary>
    public byte Phase;
    public fp Timer;
}
