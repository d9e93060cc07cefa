/*
 * Byte-backed enums naming whom an ability aims at and which ability a unit has.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Transforms;

public enum AbilityTargeting : byte
{
    Enemies = 0,
    Allies = 1,
    Self = 2,
}

/// <summary>
/// Values are explicit and run without gaps from 0 to 18; None is 0, so a default-initialised field
/// reads as None.
/// </summary>
public enum AbilityType : byte
{
    None = 0,
    EngageSprint = 1,
    AoeStatusPulse = 2,
    BlinkToTarget = 3,
    TargetedStatus = 4,
    PullFarthest = 5,
    PushCone = 6,
    SpawnBehind = 7,
    BlinkBack = 8,
    SlowField = 9,
    BlinkAllyBack = 10,
    PopPulse = 11,
    GrowingField = 12,
    BombRun = 13,
    ThrowSpawn = 14,
    SelfStatus = 15,
    Pounce = 16,
    Grenade = 17,
    LobSpawn = 18,
}
