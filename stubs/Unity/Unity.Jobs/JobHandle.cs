// Stands in for Unity (Unity.Jobs: JobHandle).
namespace Unity.Jobs
{
    /// <summary>
    /// A handle to scheduled work. Jobs run at once on the calling thread in the stand-in,
    /// so every handle is already complete.
    /// </summary>
    public struct JobHandle
    {
        /// <summary>Always true: the work ran when it was scheduled.</summary>
        public bool IsCompleted => true;

        /// <summary>Waits for the work; it has already run.</summary>
        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
    }
}
