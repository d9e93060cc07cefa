using Unity.Entities;

/// <summary>
/// State-hash helper of the sim, for cross-machine desync detection.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
public partial struct StateHashSystem : ISystem
{
    private int tickCount;
    private int previousCount;

    /// <summary>
    /// Argument order matters: a is multiplied and shifted while b is only added, so swapping
    /// inputs changes the hash.
    /// </summary>
    private static int Mix(int a, int b)
    {
        // FNV-1a-style mix with a golden-ratio offset.
        unchecked
        {
            // Overflow wraps instead of throwing, and the cast reinterprets the constant's bits as
            // a negative int.
            return (a * 16777619) ^ (b + (int)0x9E3779B9 + (a << 6) + (a >> 2));
        }
    }
}
