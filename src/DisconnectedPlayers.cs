/*
 * Component with one byte mask; a byte's eight bits cover MaxPlayers (6) at one bit each.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct DisconnectedPlayers : IComponentData
{
    public byte Mask;
}
