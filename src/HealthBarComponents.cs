/*
 * Three small components for health bars: a height, a fill flag for shield or health, and a link
 * to the owning entity with a height offset.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct HealthBarHeight : IComponentData
{
    public float Value;
}

public struct HealthBarFill : IComponentData
{
    public bool IsShield;
}

public struct HealthBarLink : IComponentData
{
    public Entity Owner;
    public float WorldHeightOffset;
}
