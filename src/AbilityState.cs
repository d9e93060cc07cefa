/*
 * Per-entity ability bookkeeping as an ECS component, plus two sentinel values for an ability
 * choice.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct AbilityState : IComponentData
{
    public fp CooldownRemaining;
    public fp ActiveRemaining;
    public bool HadTarget;
    public fp CombatTime;
    public fp StillTime;
    public byte RunPhase;
    public byte BombsDropped;
    public bool DropPending;
    public fp2 Heading;
    public fp2 RunAnchor;
    public fp2 DropPos;
    public Entity BombTarget;
    public byte ImpactAttacksLeft;
    public fp ImpactTimeLeft;
    public fp SteerTime;
    /// <summary>
    /// PrevInit starts false in a zero-initialised component, which tells a never-written
    /// PrevCooldown apart from a stored one.
    /// </summary>
    public fp PrevCooldown;
    public bool PrevInit;
}

public static class AbilityChoices
{
    /// <summary>
    /// Both sentinels are negative and distinct, so they sit apart from any zero-or-positive value
    /// held in the int choice fields.
    /// </summary>
    public const int Auto = -2;
    public const int None = -1;
}
