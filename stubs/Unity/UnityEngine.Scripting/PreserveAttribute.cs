// Stands in for UnityEngine.Scripting (the code-stripping hint).
using System;

namespace UnityEngine.Scripting
{
    /// <summary>Keeps code from being stripped; nothing is stripped here.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
