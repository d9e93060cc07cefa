/*
 * Player cap and network port numbers.
 */
using Unity.Entities;
using Unity.Mathematics;

public static class NetworkConstants
{
    public const int MaxPlayers = 6;

    public const ushort Port = 7777;

    /// <summary>
    /// End minus Start is 100.
    /// </summary>
    public const ushort MatchPortRangeStart = 8000;
    public const ushort MatchPortRangeEnd = 8100;
}
