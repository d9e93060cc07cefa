/*
 * Buffer element counting units of one type for one slot.
 */
using Unity.Entities;

public struct FieldedByType : IBufferElementData
{
    public byte Slot;
    public byte UnitType;
    public int Count;
}
