using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The spotlight veil: a full-screen overlay that dims the whole screen and
/// punches an accent-lit hole over each allowed rect. The veil itself ignores
/// picking, so clicks pass through to what lies beneath.
///
/// Must be the last child of the HUD document, above everything else.
/// </summary>
public class TutorialSpotlight : VisualElement
{
    private readonly List<Rect> holes = new List<Rect>();

    public TutorialSpotlight()
    {
        // Only the pointer checks ignore the veil, so clicks reach whatever lies under both the
        // dim area and the holes.
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.left = 0;
        style.top = 0;
        style.right = 0;
        style.bottom = 0;
        generateVisualContent += Draw;
        // Starts hidden; Show makes it visible only when there is at least one hole.
        style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Copies the rects, so later changes to the caller's list don't move the holes. A null or
    /// empty list hides the veil.
    /// </summary>
    public void Show(List<Rect> rects)
    {
        holes.Clear();
        if (rects != null)
            holes.AddRange(rects);
        style.display = holes.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        MarkDirtyRepaint();
    }

    private void Draw(MeshGenerationContext ctx)
    {
        if (holes.Count == 0)
            return;

        Painter2D p = ctx.painter2D;
        // Holes are drawn in this element's own coordinates, which cover the whole screen, so
        // rects must use that space too.
        Rect whole = contentRect;

        // Dim everything with an even-odd path: the screen, then each hole.
        p.fillColor = new Color(0f, 0.02f, 0.05f, 0.66f);
        p.BeginPath();
        p.MoveTo(new Vector2(whole.xMin, whole.yMin));
        p.LineTo(new Vector2(whole.xMax, whole.yMin));
        p.LineTo(new Vector2(whole.xMax, whole.yMax));
        p.LineTo(new Vector2(whole.xMin, whole.yMax));
        p.ClosePath();
        foreach (Rect h in holes)
            AddRect(p, h, false);
        // Odd-even makes each hole a second crossing of the screen path, so it is left undimmed.
        // Overlapping holes cross a third time and get dimmed again.
        p.Fill(FillRule.OddEven);

        // Border the holes with a pulsing accent ring.
        float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);
        p.strokeColor = new Color(0.35f, 0.78f, 1f, pulse);
        p.lineWidth = 3f;
        foreach (Rect h in holes)
        {
            AddRect(p, h, true);
            // Each hole is stroked on its own path, so no hole's ring is drawn twice.
            p.Stroke();
        }
    }

    /// <summary>
    /// With newPath false, the rect joins the current path as another subpath for the even-odd
    /// fill.
    /// </summary>
    private static void AddRect(Painter2D p, Rect r, bool newPath)
    {
        if (newPath)
            p.BeginPath();
        p.MoveTo(new Vector2(r.xMin, r.yMin));
        p.LineTo(new Vector2(r.xMax, r.yMin));
        p.LineTo(new Vector2(r.xMax, r.yMax));
        p.LineTo(new Vector2(r.xMin, r.yMax));
        p.ClosePath();
    }
}
