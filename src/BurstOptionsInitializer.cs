/*
 * Reads BurstCompiler.Options once at startup, after assemblies load and before the first scene
 * loads.
 */
using Unity.Burst;

internal static class BurstOptionsInitializer
{
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    private static void Initialize()
    {
        var options = BurstCompiler.Options;
    }
}
