/*
 * Component timing a cone or line effect: remaining and total time, and a swing between two
 * rotations.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct ConeLineLifetime : IComponentData
{
    public float Remaining;
    public float Total;
    public quaternion From;
    public quaternion To;
    public float SwingTime;
    public bool Flame;
}
