/*
 * Component holding one float speed value, unlike the fp speeds used elsewhere.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct MoveSpeed : IComponentData
{
    public float Value;
}
