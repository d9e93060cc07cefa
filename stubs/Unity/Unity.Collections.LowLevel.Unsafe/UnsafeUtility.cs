// Stands in for Unity (Unity.Collections.LowLevel.Unsafe: UnsafeUtility).
namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>Low-level memory helpers.</summary>
    public static class UnsafeUtility
    {
    }
}
