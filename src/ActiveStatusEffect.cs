using System.Runtime;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

/// <summary>
/// Up to 8 effects are stored inline in the chunk. A ninth moves the whole buffer to heap memory.
/// </summary>
[InternalBufferCapacity(8)]
public struct ActiveStatusEffect : IBufferElementData
{
    public StatusEffectType Type;
    public int DebuffId;
    public fp Magnitude;
    public fp TimeRemaining;
    /// <summary>
    /// A Seeded effect's payload unit, same byte form as PendingPlacement.UnitType; on other
    /// effects the unit type that applied it, + 1 (0 is none).
    /// </summary>
    public byte PayloadUnit;
    public fp PayloadHealthMult;
    public fp Aux;
    // Who applied it, as PlayerSlot + 1 (0 is none).
    public byte OwnerPlusOne;
}
