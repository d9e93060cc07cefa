/*
 * Buffer element queuing an ability choice for a team, slot and cell; the int Choice can hold
 * AbilityChoices.Auto or None.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PendingAbilityChoice : IBufferElementData
{
    public TeamID Team;

    public int PlayerSlot;

    public int2 Cell;

    public int Choice;
}
