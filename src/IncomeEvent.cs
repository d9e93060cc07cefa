/*
 * Buffer element logging an income event by tick, kind, slot, team and level.
 */
using Unity.Entities;

public struct IncomeEvent : IBufferElementData
{
    public int Tick;
    public byte Kind;
    public byte Slot;
    public byte Team;
    public byte Level;
}

public static class IncomeEventKind
{
    /// <summary>
    /// Miner is 0, so a zero-initialised event reads as a Miner event.
    /// </summary>
    public const byte Miner = 0;
    public const byte MiniBase = 1;
    public const byte TierUnlock = 2;
}
