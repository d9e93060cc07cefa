/*
 * Buffer element pairing a tick with up to 15 earned ints.
 */
using Unity.Collections;
using Unity.Entities;

public struct IncomeSample : IBufferElementData
{
    public int Tick;
    public FixedList64Bytes<int> Earned;
}
