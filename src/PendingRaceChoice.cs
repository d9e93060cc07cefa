/*
 * Buffer element queuing a player's race byte with a hidden flag.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PendingRaceChoice : IBufferElementData
{
    public int PlayerId;
    public byte Race;
    public bool Hidden;
}
