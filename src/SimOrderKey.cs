/*
 * A sortable key that orders entities by spawn sequence, then by the raw fixed-point X, then by
 * the raw Y.
 */
using System;
using Unity.Entities;

// Explicit simulation order: spawn sequence, then quantized X, then quantized Y.
public struct SimOrderKey : IComparable<SimOrderKey>
{
    public int Seq;
    public int X, Y;
    public Entity Entity;

    public static SimOrderKey Make(int spawnSequence, fp2 position, Entity entity)
        => new SimOrderKey { Seq = spawnSequence, X = position.x.Raw, Y = position.y.Raw, Entity = entity };

    public int CompareTo(SimOrderKey other)
    {
        if (Seq != other.Seq) return Seq < other.Seq ? -1 : 1;
        if (X != other.X) return X < other.X ? -1 : 1;
        if (Y != other.Y) return Y < other.Y ? -1 : 1;
        // The Entity field is never compared, so keys with equal sequence and position are equal
        // whatever their entities.
        return 0;
    }
}
