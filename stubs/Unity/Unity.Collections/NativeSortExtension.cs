// Stands in for Unity (Unity.Collections: NativeSortExtension).
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>In-place sorts of native containers (not stable; the same input always gives the same order).</summary>
    public static class NativeSortExtension
    {
        public static void Sort<T>(this NativeArray<T> array) where T : unmanaged, IComparable<T>
        {
            array.AsSpan().Sort();
        }

        public static void Sort<T>(this NativeList<T> list) where T : unmanaged, IComparable<T>
        {
            list.AsArray().AsSpan().Sort();
        }
    }
}
