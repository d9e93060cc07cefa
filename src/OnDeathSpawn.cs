/*
 * Component listing up to three unit types with counts to spawn on death, with spread, launch
 * offsets, a child health multiplier and an on-hit effect.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct OnDeathSpawn : IComponentData
{
    public byte UnitType;
    /// <summary>
    /// Counts are bytes, so each is capped at 255.
    /// </summary>
    public byte Count;
    public fp Spread;

    public byte UnitType2;
    public byte Count2;
    public byte UnitType3;
    public byte Count3;

    public fp LaunchRange;
    public fp LaunchBehind;

    public fp ChildHealthMult;
    public StatusEffectApplication ChildOnHit;
}
