/*
 * Component with a mark's damage, expire damage, duration, interval and cooldown, all as fp.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct MarkSource : IComponentData
{
    public fp Damage;

    public fp ExpireDamage;

    public fp Duration;

    public fp Interval;

    public fp Cooldown;
}
