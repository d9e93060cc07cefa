using UnityEngine;
using UnityEngine.UIElements;

// Helpers that give an element a uniform border width, border color and corner radius.
public static class Flair
{
    public static void Border(this VisualElement e, float width, Color color)
    {
        // Writes the same width to all four sides, so per-side widths set before are lost.
        e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = width;
        e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = color;
    }

    public static void Radius(this VisualElement e, float r)
    {
        // Sets all four corners to one radius.
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
    }
}
