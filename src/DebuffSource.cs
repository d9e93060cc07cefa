/*
 * Buffer element pairing a debuff id with a byte unit type.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct DebuffSource : IBufferElementData
{
    public int DebuffId;
    public byte UnitType;
}
