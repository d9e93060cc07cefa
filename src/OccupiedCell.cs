/*
 * Buffer element wrapping one bool per cell.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct OccupiedCell : IBufferElementData
{
    public bool Value;
}
