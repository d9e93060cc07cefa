/*
 * Component of one spawner: prefab, team, slot, position, cell, ability choice and unit type.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct SpawnerData : IComponentData
{
    public Entity UnitPrefab;
    public TeamID TeamId;
    public int PlayerSlot;
    public fp2 Position;
    public int2 Cell;

    /// <summary>
    /// AbilityChoice is an int, so it can hold AbilityChoices.Auto (-2) or None (-1).
    /// </summary>
    public int AbilityChoice;
    public byte UnitType;
}
