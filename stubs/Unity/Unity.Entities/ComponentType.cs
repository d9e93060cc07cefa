// Stands in for Unity (Unity.Entities: ComponentType).
using System;

namespace Unity.Entities
{
    /// <summary>A component type plus how a query uses it (read, write or exclude).</summary>
    public struct ComponentType : IEquatable<ComponentType>
    {
        /// <summary>How a query uses a component type.</summary>
        public enum AccessMode
        {
            ReadWrite,
            ReadOnly,
            Exclude
        }

        /// <summary>The component's CLR type (the element type for buffers).</summary>
        public Type Type;

        public AccessMode AccessModeType;

        /// <summary>
        /// Keeps the CLR type itself, whereas Unity's ComponentType stores a TypeIndex and gives
        /// the CLR type back through GetManagedType.
        /// </summary>
        public ComponentType(Type type, AccessMode accessMode = AccessMode.ReadWrite)
        {
            Type = type;
            AccessModeType = accessMode;
        }

        public static ComponentType ReadWrite<T>() => new ComponentType(typeof(T), AccessMode.ReadWrite);
        public static ComponentType ReadOnly<T>() => new ComponentType(typeof(T), AccessMode.ReadOnly);
        public static ComponentType Exclude<T>() => new ComponentType(typeof(T), AccessMode.Exclude);
        public static ComponentType ReadWrite(Type type) => new ComponentType(type, AccessMode.ReadWrite);
        public static ComponentType ReadOnly(Type type) => new ComponentType(type, AccessMode.ReadOnly);
        public static ComponentType Exclude(Type type) => new ComponentType(type, AccessMode.Exclude);

        public static implicit operator ComponentType(Type type) => new ComponentType(type, AccessMode.ReadWrite);

        public bool Equals(ComponentType other) => Type == other.Type && AccessModeType == other.AccessModeType;
        public override bool Equals(object obj) => obj is ComponentType other && Equals(other);
        public override int GetHashCode() => (Type?.GetHashCode() ?? 0) * 3 + (int)AccessModeType;
        public static bool operator ==(ComponentType a, ComponentType b) => a.Equals(b);
        public static bool operator !=(ComponentType a, ComponentType b) => !a.Equals(b);
        public override string ToString() => Type?.Name ?? "None";
    }
}
