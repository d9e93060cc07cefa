// Stands in for Unity (Unity.Jobs.LowLevel.Unsafe: JobsUtility).
namespace Unity.Jobs.LowLevel.Unsafe
{
    /// <summary>Facts about the job system; the stand-in runs jobs on the calling thread only.</summary>
    public static class JobsUtility
    {
    }
}
