// Stands in for Unity (Gizmos: editor-only scene drawing; nothing is drawn).
namespace UnityEngine
{
    /// <summary>Editor scene-view drawing from OnDrawGizmos; the stand-in keeps the colour and draws nothing.</summary>
    public static class Gizmos
    {
        /// <summary>Colour of the next gizmo.</summary>
        public static Color color { get; set; } = Color.white;

        /// <summary>Draws a wire box in the editor (nothing here).</summary>
        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }
}
