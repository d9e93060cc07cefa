// Stands in for Unity (Unity.Entities: UnityObjectRef).
using System;

namespace Unity.Entities
{
    /// <summary>A reference to a UnityEngine.Object that can sit in a component.</summary>
    public struct UnityObjectRef<T> : IEquatable<UnityObjectRef<T>> where T : UnityEngine.Object
    {
        /// <summary>
        /// Stores the object itself, where Unity stores its instance ID.
        /// </summary>
        private T value;

        public T Value
        {
            get => value;
            set => this.value = value;
        }

        public static implicit operator UnityObjectRef<T>(T instance) => new UnityObjectRef<T> { value = instance };

        public static implicit operator T(UnityObjectRef<T> reference) => reference.value;

        public bool Equals(UnityObjectRef<T> other) => ReferenceEquals(value, other.value);
        public override bool Equals(object obj) => obj is UnityObjectRef<T> other && Equals(other);
        public override int GetHashCode() => value == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}
