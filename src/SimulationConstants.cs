using Unity.Mathematics;

public static class SimulationConstants
{
    /// <summary>
    /// Height at which flying units sit.
    /// </summary>
    public const float FlyingHeight = 3f;
    // The simulation's fixed step: 60 steps per second.
    public static readonly fp FixedDeltaTime = fp.FromFloat(1f / 60f);
}
