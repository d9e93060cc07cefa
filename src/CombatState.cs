/*
 * Component with an entity's current target, attack cooldown, range flag and focus-ramp state.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct CombatState : IComponentData
{
    public Entity Target;

    public fp CooldownRemaining;

    public bool InAttackRange;

    /// <summary>
    /// RampTarget is held apart from Target, so the two can name different entities.
    /// </summary>
    public Entity RampTarget;
    public int SweepIndex;
    public fp FocusTime;

    public bool BaseLocked;
}
