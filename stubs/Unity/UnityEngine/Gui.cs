// Stands in for Unity (immediate-mode GUI: GUI.DrawTexture, ScaleMode, GUIUtility's clipboard; nothing is drawn).
namespace UnityEngine
{
    /// <summary>How an image fits its rectangle.</summary>
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    /// <summary>Immediate-mode GUI calls, made from OnGUI; the stand-in draws nothing.</summary>
    public static class GUI
    {
        /// <summary>Sort order of the current OnGUI script (lower draws on top).</summary>
        public static int depth { get; set; }

        /// <summary>Draws a texture stretched over a rectangle (nothing is drawn).</summary>
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        /// <summary>Draws a texture in a rectangle (nothing is drawn).</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }
    }

    /// <summary>GUI helpers.</summary>
    public static class GUIUtility
    {
        /// <summary>The system clipboard; the stand-in keeps it in memory for this process.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
