// Stands in for Unity (UnityEngine.Rendering: render state enums and graphics settings).
namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    /// <summary>Blend factors a material's blend state names.</summary>
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    /// <summary>Which faces are culled.</summary>
    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    /// <summary>Depth or stencil comparison.</summary>
    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    /// <summary>Standard render queue values.</summary>
    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }

    /// <summary>How a renderer uses light probes.</summary>
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4,
    }

    /// <summary>Size of a mesh's indices.</summary>
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    /// <summary>The graphics API; the stand-in always reports Null (no GPU).</summary>
    public enum GraphicsDeviceType
    {
        Null = 4,
        Direct3D11 = 2,
        OpenGLCore = 17,
        Vulkan = 21,
        Metal = 16,
    }

    /// <summary>A render pipeline asset; none is ever active in the stand-in.</summary>
    public class RenderPipelineAsset : Object
    {
    }

    /// <summary>Project graphics settings.</summary>
    public static class GraphicsSettings
    {
        /// <summary>The active render pipeline; null (built-in) in the stand-in.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
