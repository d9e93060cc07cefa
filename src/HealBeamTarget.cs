/*
 * Buffer of heal beam targets held as Entity handles.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

/// <summary>
/// Up to 8 elements are stored inline in the chunk; more move the buffer to the heap.
/// </summary>
[InternalBufferCapacity(8)]
public struct HealBeamTarget : IBufferElementData
{
    public Entity Target;
}
