/*
 * Plain struct gathering the data for one unit to spawn: owner, prefab, type, team, position,
 * attack, ability, on-hit effect, height and a hold flag.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PlannedSpawn
{
    public byte OwnerPlusOne;
    public Entity Prefab;
    public byte UnitType;
    public bool HasOverride;
    public UnitStatOverride Ov;
    public float Height;
    public TeamID Team;
    public fp2 Position;
    public UnitAttackStats Attack;
    public UnitAbility Ability;
    public StatusEffectApplication OnHit;
    public bool Hold;
}
