// Stands in for Unity (Unity.Entities: Entity, component interfaces, built-in tags and attributes).
using System;

namespace Unity.Entities
{
    /// <summary>An entity id: an index into its world's entity table and the version it was created with.</summary>
    [Serializable]
    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;

        /// <summary>The entity that never exists (index 0, version 0).</summary>
        public static Entity Null => default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => Index * 397 ^ Version;

        /// <summary>Orders by index, then version (the fixed iteration order of queries).</summary>
        public int CompareTo(Entity other) => Index != other.Index ? Index.CompareTo(other.Index) : Version.CompareTo(other.Version);

        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => Equals(Null) ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    /// <summary>Marks a struct (or class) as component data.</summary>
    public interface IComponentData : IQueryTypeParameter { }

    /// <summary>Marks a struct as an element of a dynamic buffer component.</summary>
    public interface IBufferElementData { }

    /// <summary>Marks a shared component (stored per entity here).</summary>
    public interface ISharedComponentData : IQueryTypeParameter { }

    /// <summary>Marks a component that can be switched on and off per entity.</summary>
    public interface IEnableableComponent { }

    /// <summary>Marks a type usable as a SystemAPI.Query parameter.</summary>
    public interface IQueryTypeParameter { }

    /// <summary>Tag: the entity is a prefab; default queries skip it and Instantiate drops it on the copies.</summary>
    public struct Prefab : IComponentData { }

    /// <summary>Tag: the entity is switched off; default queries skip it.</summary>
    public struct Disabled : IComponentData { }

    /// <summary>Internal tag on the entities that carry system singletons (skipped unless IncludeSystems).</summary>
    internal struct SystemInstance : IComponentData { }

    /// <summary>Buffer of the entities that are instantiated and destroyed together with the root.</summary>
    [InternalBufferCapacity(1)]
    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;

        public static implicit operator LinkedEntityGroup(Entity e) => new LinkedEntityGroup { Value = e };
    }

    /// <summary>Initial in-chunk capacity of a buffer; has no effect here.</summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class InternalBufferCapacityAttribute : Attribute
    {
        public readonly int Capacity;

        public InternalBufferCapacityAttribute(int capacity)
        {
            Capacity = capacity;
        }
    }

    /// <summary>On an IJobEntity Execute parameter: receives the index of the current chunk (here: the entity's position).</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ChunkIndexInQueryAttribute : Attribute { }

    /// <summary>On an IJobEntity Execute parameter: receives the entity's position in the query.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityIndexInQueryAttribute : Attribute { }
}
