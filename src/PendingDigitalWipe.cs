/*
 * Buffer of victim teams; up to two fit inline before the buffer moves to the heap.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

[InternalBufferCapacity(2)]
public struct PendingDigitalWipe : IBufferElementData
{
    public TeamID VictimTeam;
}
