// Stands in for Unity (Unity.Collections: Allocator, NativeArrayOptions).
namespace Unity.Collections
{
    /// <summary>Where a native container's memory would come from; the stand-in keeps all of it on the managed heap.</summary>
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5,
        Domain = 6,
    }

    /// <summary>Whether a new NativeArray is zeroed; managed storage is always zeroed.</summary>
    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }
}
