/*
 * Component describing an aura: a radius, box half-extents, the status effect it applies, a
 * colour, a PulseTicks count and an Enemies flag.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct AuraZone : IComponentData
{
    public fp Radius;
    public StatusEffectApplication Effect;
    public fp BoxHalfX;
    public fp BoxHalfZ;
    public int CreepColor;
    public int PulseTicks;
    public bool Enemies;
}
