// Stands in for Unity (Unity.Burst: BurstCompile and the Burst compiler options).
using System;

namespace Unity.Burst
{
    /// <summary>Marks code for the Burst compiler; the stand-in runs it as ordinary C#.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }

    /// <summary>The Burst compiler's switches; nothing is compiled, so they only hold values.</summary>
    public static class BurstCompiler
    {
        /// <summary>The global options, one shared instance.</summary>
        public static BurstCompilerOptions Options { get; } = new BurstCompilerOptions();
    }

    /// <summary>Burst's global options; the game only reads the instance.</summary>
    public sealed class BurstCompilerOptions
    {
    }
}
