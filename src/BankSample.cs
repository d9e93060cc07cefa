/*
 * Buffer element pairing a wave number with up to 15 ints in Bits.
 */
using Unity.Collections;
using Unity.Entities;

public struct BankSample : IBufferElementData
{
    public int Wave;
    public FixedList64Bytes<int> Bits;
}
