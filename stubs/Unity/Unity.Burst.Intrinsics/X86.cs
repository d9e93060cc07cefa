// Stands in for Unity (Unity.Burst.Intrinsics: X86 feature checks).
namespace Unity.Burst.Intrinsics
{
    /// <summary>x86 intrinsics; the stand-in reports no special instruction sets.</summary>
    public static class X86
    {
    }
}
