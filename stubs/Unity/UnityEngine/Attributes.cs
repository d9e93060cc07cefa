// Stands in for UnityEngine's attributes (inspector hints, component rules, start-up methods) and HideFlags.
using System;

namespace UnityEngine
{
    /// <summary>Marks a private field as serialized (JsonUtility honours it).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Inspector heading above a field; no effect here.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>The heading text.</summary>
        public readonly string header;

        /// <summary>Makes a heading.</summary>
        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    /// <summary>Inspector slider bounds for a number field; no effect here.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        /// <summary>Lower bound.</summary>
        public readonly float min;

        /// <summary>Upper bound.</summary>
        public readonly float max;

        /// <summary>Makes the bounds.</summary>
        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    /// <summary>Components that GameObject.AddComponent adds first when they are missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>First required type.</summary>
        public Type m_Type0;

        /// <summary>Second required type.</summary>
        public Type m_Type1;

        /// <summary>Requires one component type.</summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        /// <summary>Requires two component types.</summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }
    }

    /// <summary>GameObject.AddComponent refuses a second component of a type carrying this.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    /// <summary>Editor-time execution hint; no effect in a player.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }

    /// <summary>When EngineHost.Boot calls a RuntimeInitializeOnLoadMethod.</summary>
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }

    /// <summary>Marks a static method that EngineHost.Boot calls at its load type.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>When to call the method.</summary>
        public RuntimeInitializeLoadType loadType { get; private set; }

        /// <summary>Called at the given load type.</summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }
    }

    /// <summary>Editor visibility and save flags; kept on the object, no effect here.</summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
