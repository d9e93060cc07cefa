// Stands in for Unity (UnityEngine.LayerMask and the project's layer names).
using System;

namespace UnityEngine
{
    /// <summary>A bit mask of layers; converts to and from int.</summary>
    [Serializable]
    public struct LayerMask
    {
        /// <summary>Layer names by number: Unity's built-in ones and this game's own (from 6 up).</summary>
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
            "TeamA", "TeamB", "TeamAMarkers", "TeamBMarkers",
        };

        [SerializeField]
        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        /// <summary>The layer number of the name, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] != null && names[i] == layerName) return i;
            }
            return -1;
        }
    }
}
