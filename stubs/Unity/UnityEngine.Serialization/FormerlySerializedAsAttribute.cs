// Stands in for UnityEngine.Serialization (the renamed-field hint).
using System;

namespace UnityEngine.Serialization
{
    /// <summary>Names a field's former serialized name; no effect here.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        /// <summary>The former name.</summary>
        public string oldName { get; }

        /// <summary>Records the former name.</summary>
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }
    }
}
