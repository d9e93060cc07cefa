/*
 * Buffer element queuing a unit type to place at a cell for a team and slot.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PendingPlacement : IBufferElementData
{
    public TeamID Team;

    public int PlayerSlot;

    public int2 CellIndex;

    public byte UnitType;
}
