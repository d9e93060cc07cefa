/*
 * Buffer element queuing an upgrade at a cell for a team and slot.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PendingUpgrade : IBufferElementData
{
    public TeamID Team;

    public int PlayerSlot;

    public int2 CellIndex;

    /// <summary>
    /// IsTierUpgrade and IsUnitUpgrade are separate bools, so nothing here stops both being set or
    /// both clear.
    /// </summary>
    public bool IsTierUpgrade;

    public bool IsUnitUpgrade;

    public byte UnitType;

    public int UpgradeIndex;
}
