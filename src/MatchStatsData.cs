/*
 * Component of match-wide counters: ticks, peak clash totals and when they occurred, per-team zone
 * ticks, lead changes, the first kill, and wipe tick and count per team. All fields are int except
 * the two byte fields.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct MatchStatsData : IComponentData
{
    public int Ticks;
    public int LastCountedSequence;
    public int LastWaveIndex;
    public int PeakClashTotal;
    public int PeakClashTick;
    public int PeakClashA;
    public int PeakClashB;
    public int ZoneTicksA;
    public int ZoneTicksB;
    public int LeadChanges;
    public byte LastLeader;
    public int FirstKillTick;
    public byte FirstKillSlotPlusOne;
    public int WipeTickOnA;
    public int WipeCountOnA;
    public int WipeTickOnB;
    public int WipeCountOnB;
}
