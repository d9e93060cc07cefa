/*
 * Buffer element of a player's race with chosen and hidden flags, and the race limits.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PlayerRace : IBufferElementData
{
    public byte Race;
    public bool Chosen;
    public bool Hidden;
}

public static class RaceLimits
{
    public const int MaxRaces = 8;
    /// <summary>
    /// 255 is byte.MaxValue and lies outside 0 to MaxRaces - 1, so it cannot clash with a race
    /// index.
    /// </summary>
    public const byte Unchosen = 255;
}
