/*
 * Component for a forced move with direction, remaining and total time, speed and source, plus its
 * kind constants.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;
using Unity.Burst;
using Unity.Jobs;

public struct ForcedMove : IComponentData
{
    public fp2 Direction;
    public fp Remaining;
    public fp Speed;
    public Entity Source;
    public byte Kind;
    public fp Total;
}

public static class ForcedMoveKind
{
    /// <summary>
    /// Kinds start at 1, so a Kind of 0, the default, matches none of them.
    /// </summary>
    public const byte Pull = 1;
    public const byte Push = 2;
    public const byte Pounce = 3;
}
