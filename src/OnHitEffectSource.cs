/*
 * Component pairing a status effect application with an air-only flag.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct OnHitEffectSource : IComponentData
{
    public StatusEffectApplication Effect;
    public bool AirOnly;
}
