/*
 * Buffer element of per-tick army figures for two sides.
 */
using Unity.Collections;
using Unity.Entities;

public struct ArmySample : IBufferElementData
{
    public int Tick;
    public int CountA;
    public int CountB;
    public byte ZonesOwnedByA;
    /// <summary>
    /// Each FixedList64Bytes&lt;int&gt; holds at most 15 ints inline, with no heap allocation.
    /// </summary>
    public FixedList64Bytes<int> CountBy;
    public FixedList64Bytes<int> ValueBy;
}
