/*
 * Buffer element describing one fired attack: its position, hit flag, style and shape bytes, team
 * and weapon name.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

public struct AttackFiredEvent : IBufferElementData
{
    public float3 WorldPos;
    public bool IsHit;
    public byte Style;
    public byte Shape;
    public byte Team;
    public byte UnitTypePlusOne;
    public bool Shot;
    public bool Air;
    /// <summary>
    /// FixedString32Bytes holds up to 29 bytes of UTF-8 text.
    /// </summary>
    public FixedString32Bytes Weapon;
}
