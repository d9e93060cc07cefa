/*
 * Buffer element recording one death, and the byte-backed HitKind enum of damage sources.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct DeathEvent : IBufferElementData
{
    public float3 Position;
    public float Radius;
    public float Height;
    public byte Team;
    public HitKind Kind;
    public float2 Dir;
}

/// <summary>
/// Only Unknown has an explicit value; the rest follow in order, so Direct is 1 and Magic is 13,
/// and inserting a member shifts every later value.
/// </summary>
public enum HitKind : byte
{
    Unknown = 0,
    Direct,
    Melee,
    Projectile,
    Blast,
    Cone,
    Line,
    Bounce,
    Burn,
    Poison,
    Wipe,
    Retaliation,
    Death,
    Magic,
}
