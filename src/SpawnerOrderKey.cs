/*
 * Pairs an entity with an integer key and orders such pairs by the key alone.
 */
using System;
using Unity.Entities;

public struct SpawnerOrderKey : IComparable<SpawnerOrderKey>
{
    public int Key;
    public Entity Entity;

    public int CompareTo(SpawnerOrderKey other)
    {
        if (Key < other.Key)
            return -1;
        if (Key > other.Key)
            return 1;
        // Equal keys compare as equal whatever the entity, so sorting leaves their relative order
        // unspecified.
        return 0;
    }
}
