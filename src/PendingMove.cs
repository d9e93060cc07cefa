/*
 * Buffer element queuing a move from a source cell to a destination cell for a team and slot.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PendingMove : IBufferElementData
{
    public TeamID Team;

    public int PlayerSlot;

    public int2 Source;

    public int2 Dest;
}
