// Stands in for Unity (Unity.Entities.Graphics: RenderFilterSettings); stored, draws nothing.
using Unity.Entities;
using UnityEngine.Rendering;

namespace Unity.Entities.Graphics
{
    /// <summary>Layer and shadow settings of rendered entities.</summary>
    public struct RenderFilterSettings : ISharedComponentData
    {
        public int Layer;
        public uint RenderingLayerMask;
        public ShadowCastingMode ShadowCastingMode;
        public bool ReceiveShadows;
    }
}
