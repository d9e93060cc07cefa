using Unity.Entities;

/// <summary>
/// One entry of the match's telemetry log (singleton buffer). Kind is a TelemetryKind value
/// (1 placement, 2-4 purchases, 5 final spawners, 6 units fielded, 7 stats).
/// </summary>
public struct TelemetryEvent : IBufferElementData
{
    /// <summary>Match tick.</summary>
    public int Tick;
    /// <summary>What happened.</summary>
    public byte Kind;
    /// <summary>Player seat.</summary>
    public byte Slot;
    /// <summary>First value (usually a unit type).</summary>
    public ushort A;
    /// <summary>Second value.</summary>
    public int B;
}
