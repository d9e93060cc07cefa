/*
 * Draws one of a fixed set of small vector glyphs into the element's own content rect whenever UI
 * Toolkit regenerates it. The constructor sizes the element, makes it ignore pointer picking and
 * hooks OnGenerate. Set swaps the glyph, tint, slash and native flags, and asks for a repaint only
 * when something differs. OnGenerate fits a centred square into the rect and builds a mapper from
 * unit coordinates to pixels. It hands that mapper to the Draw routine for the glyph, which draws
 * through the shared Line, Poly and Circle helpers, and may then lay a red slash over the result.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A tiny vector icon drawn with the UI Toolkit's Painter2D, resolution-independent at any size and tintable.
/// With native:true the semantic glyphs use their own fixed colours instead of the tint.
/// </summary>
public class PingIcon : VisualElement
{
    /// <summary>
    /// Only Defend, Flying, Bits, TierUp and Cloak have a native colour; every other glyph always
    /// draws in the tint.
    /// </summary>
    public enum Glyph { Attack, Defend, Flying, Bits, TierUp, Cloak, Wipe, Danger, Chat, PingPin, Cancel }

    /// <summary>
    /// Native colours for Bits and TierUp; the other native colours come from CardStatusIcon.
    /// </summary>
    public static readonly Color BitsPink = new Color(1f, 0.56f, 0.82f, 1f);
    public static readonly Color TierOrange = new Color(1f, 0.64f, 0.29f, 1f);

    Glyph glyph;
    Color color = Color.white;
    /// <summary>
    /// Only Set can turn this on; the constructor leaves it false.
    /// </summary>
    bool slashed;
    bool native;

    /// <summary>
    /// Casts by underlying integer value, so a PingKind maps to the glyph at the same ordinal; the
    /// result is meaningful only while both enums keep matching numbering.
    /// </summary>
    public static Glyph GlyphOf(PingKind kind)
    {
        return (Glyph)kind;
    }

    /// <summary>
    /// size sets both width and height in pixels. Picking is ignored so the icon never takes
    /// pointer events from what lies beneath it, and OnGenerate runs whenever the panel regenerates
    /// this element's mesh.
    /// </summary>
    public PingIcon(Glyph glyph, float size, Color color, bool native = false)
    {
        this.glyph = glyph;
        this.color = color;
        this.native = native;
        style.width = size;
        style.height = size;
        pickingMode = PickingMode.Ignore;
        generateVisualContent += OnGenerate;
    }

    /// <summary>Change what this icon draws (repaints only on an actual change).</summary>
    public void Set(Glyph glyph, Color color, bool slashed = false, bool native = false)
    {
        // Every field is compared, and slashed and native fall back to false when omitted, so
        // calling Set with only glyph and colour also clears an earlier slash or native flag.
        if (this.glyph == glyph && this.color == color && this.slashed == slashed && this.native == native) return;
        this.glyph = glyph;
        this.color = color;
        this.slashed = slashed;
        this.native = native;
        MarkDirtyRepaint();
    }

    void OnGenerate(MeshGenerationContext ctx)
    {
        float w = contentRect.width, h = contentRect.height;
        // Glyphs are drawn in the largest centred square; a 40 by 28 rect gives s = 28 and origin
        // (6, 0). Rects of one pixel or less draw nothing.
        float s = Mathf.Min(w, h);
        if (s <= 1f) return;

        Painter2D p = ctx.painter2D;
        // Stroke width is 7 percent of the square with a 1.5 pixel floor: s = 28 gives 1.96, while
        // s = 18 would give 1.26 and is raised to 1.5.
        p.lineWidth = Mathf.Max(1.5f, s * 0.07f);
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;
        p.strokeColor = color;
        p.fillColor = color;

        Vector2 origin = new Vector2((w - s) * 0.5f, (h - s) * 0.5f);
        // Maps unit coordinates to pixels; with s = 28 and origin (6, 0), at(0.5, 0.5) is (20,
        // 14). y grows downward.
        System.Func<float, float, Vector2> at = (x, y) => origin + new Vector2(x * s, y * s);

        // Attack, Wipe, Danger, Chat, PingPin and Cancel use the tint set above whatever native
        // says.
        switch (glyph)
        {
            case Glyph.Attack:
                DrawSword(p, at);
                break;
            case Glyph.Defend:
                DrawShield(p, at, native ? CardStatusIcon.ShieldColor : color);
                break;
            case Glyph.Flying:
                DrawFlying(p, at, native ? CardStatusIcon.FlyingColor : color);
                break;
            case Glyph.Bits:
                DrawPumpjack(p, at, native ? BitsPink : color);
                break;
            case Glyph.TierUp:
                DrawChip(p, at, native ? TierOrange : color);
                break;
            case Glyph.Cloak:
                DrawCloaked(p, at, native ? CardStatusIcon.CloakedColor : color);
                break;
            case Glyph.Wipe:
                DrawTrefoil(p, at, s);
                break;
            case Glyph.Danger:
                DrawDanger(p, at, s);
                break;
            case Glyph.Chat:
                DrawChat(p, at);
                break;
            case Glyph.PingPin:
                DrawPin(p, at, s);
                break;
            case Glyph.Cancel:
                Line(p, at(0.25f, 0.25f), at(0.75f, 0.75f));
                Line(p, at(0.75f, 0.25f), at(0.25f, 0.75f));
                break;
        }

        // Drawn after the glyph so the slash sits on top, running bottom-left to top-right with
        // its own colour and a wider 2 pixel width floor.
        if (slashed)
        {
            p.strokeColor = new Color(1f, 0.3f, 0.3f, 1f); // universal "not allowed" / "dead" cross-out
            p.lineWidth = Mathf.Max(2f, s * 0.09f);
            Line(p, at(0.12f, 0.88f), at(0.88f, 0.12f));
        }
    }

    static void Line(Painter2D p, Vector2 a, Vector2 b)
    {
        p.BeginPath();
        p.MoveTo(a);
        p.LineTo(b);
        p.Stroke();
    }

    /// <summary>
    /// Needs at least one point, since points[0] is read first. Each call either fills or strokes,
    /// never both, using the painter's current colours.
    /// </summary>
    static void Poly(Painter2D p, bool close, bool fill, params Vector2[] points)
    {
        p.BeginPath();
        p.MoveTo(points[0]);
        for (int i = 1; i < points.Length; i++) p.LineTo(points[i]);
        if (close) p.ClosePath();
        if (fill) p.Fill();
        else p.Stroke();
    }

    /// <summary>
    /// Approximates the circle with 28 straight segments; the loop runs to i == Segments so the
    /// 29th point lands back on the first before the path is closed.
    /// </summary>
    static void Circle(Painter2D p, Vector2 center, float radius, bool fill)
    {
        p.BeginPath();
        const int Segments = 28;
        for (int i = 0; i <= Segments; i++)
        {
            float a = i * Mathf.PI * 2f / Segments;
            Vector2 pt = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
        }
        p.ClosePath();
        if (fill) p.Fill();
        else p.Stroke();
    }

    // Attack: a diagonal blade with a crossguard, pointing up-right like a sword held in the corner.
    static void DrawSword(Painter2D p, System.Func<float, float, Vector2> at)
    {
        Line(p, at(0.80f, 0.18f), at(0.30f, 0.68f)); // blade
        Line(p, at(0.22f, 0.56f), at(0.44f, 0.78f)); // crossguard
        Line(p, at(0.30f, 0.68f), at(0.17f, 0.83f)); // pommel
    }

    /// <summary>
    /// Scales only alpha and keeps the colour's own alpha as a factor: Fade(c, 0.35) of an opaque
    /// colour gives alpha 0.35.
    /// </summary>
    static Color Fade(Color c, float alpha) => new Color(c.r, c.g, c.b, c.a * alpha);

    // Defence: a shield outline with a tinted half, drawn on a 48-unit grid scaled to the rect.
    static void DrawShield(Painter2D p, System.Func<float, float, Vector2> at, Color c)
    {
        // Shield coordinates are on a 48 by 48 grid; dividing by 48 turns them into the unit
        // coordinates at expects, so (24, 4) becomes (0.5, about 0.083).
        System.Func<float, float, Vector2> sP = (x, y) => at(x / 48f, y / 48f);
        // The translucent fill covers only the right half, between the centre line and x = 33,
        // inset inside the outline drawn next.
        p.fillColor = Fade(c, 0.35f);
        p.BeginPath();
        p.MoveTo(sP(24f, 12f));
        p.LineTo(sP(33f, 15.5f));
        p.LineTo(sP(33f, 23f));
        p.BezierCurveTo(sP(33f, 29f), sP(29f, 33.5f), sP(24f, 36f));
        p.ClosePath();
        p.Fill();
        p.strokeColor = c;
        p.BeginPath();
        p.MoveTo(sP(24f, 4f));
        p.LineTo(sP(40f, 10f));
        p.LineTo(sP(40f, 23f));
        p.BezierCurveTo(sP(40f, 33f), sP(33f, 40f), sP(24f, 44f));
        p.BezierCurveTo(sP(15f, 40f), sP(8f, 33f), sP(8f, 23f));
        p.LineTo(sP(8f, 10f));
        p.ClosePath();
        p.Stroke();
        // The centre line is drawn last at 55 percent alpha, along the left edge of the fill.
        p.strokeColor = Fade(c, 0.55f);
        Line(p, sP(24f, 12f), sP(24f, 36f));
    }

    // Flying: a wing arc plus a dot on a 48-unit grid scaled to the rect.
    static void DrawFlying(Painter2D p, System.Func<float, float, Vector2> at, Color c)
    {
        System.Func<float, float, Vector2> sP = (x, y) => at(x / 48f, y / 48f);
        // One grid unit in pixels, equal to s / 48; for s = 48 it is 1, so the dot radius below is
        // 3 pixels.
        float unit = Mathf.Abs(sP(1f, 0f).x - sP(0f, 0f).x); // one source unit, in pixels
        p.strokeColor = c;
        p.fillColor = c;
        p.BeginPath();
        p.MoveTo(sP(3f, 29f));
        // The two quadratic curves meet at (24, 25), forming two wing arcs; the stem and dot are
        // anchored at that same point.
        p.QuadraticCurveTo(sP(12f, 9f), sP(24f, 25f));
        p.QuadraticCurveTo(sP(36f, 9f), sP(45f, 29f));
        p.Stroke();
        Line(p, sP(24f, 25f), sP(24f, 39f));
        Circle(p, sP(24f, 25f), 3f * unit, true);
    }

    // Bits: a pumpjack silhouette.
    static void DrawPumpjack(Painter2D p, System.Func<float, float, Vector2> at, Color c)
    {
        System.Func<float, float, Vector2> sP = (x, y) => at(x / 48f, y / 48f);
        float unit = Mathf.Abs(sP(1f, 0f).x - sP(0f, 0f).x);
        p.strokeColor = c;
        p.fillColor = c;
        Line(p, sP(4f, 42f), sP(44f, 42f)); // ground
        Poly(p, false, false, sP(12f, 42f), sP(12f, 36f), sP(22f, 36f), sP(22f, 42f)); // base feet
        Poly(p, false, false, sP(20f, 36f), sP(25f, 18f), sP(30f, 36f));               // tower lattice
        Line(p, sP(8f, 17f), sP(40f, 12f));  // walking beam
        p.BeginPath();                       // counterweight hook
        p.MoveTo(sP(8f, 17f));
        p.BezierCurveTo(sP(5f, 17f), sP(4f, 20f), sP(6f, 24f));
        p.LineTo(sP(10f, 24f));
        p.Stroke();
        Line(p, sP(36f, 12.5f), sP(36f, 25f)); // polished rod
        Circle(p, sP(35f, 30f), 5f * unit, false); // horsehead
        Circle(p, sP(25f, 18f), 1.6f * unit, true); // pivot cap
    }

    // Tier up: a chip silhouette with 12 pin legs and a corner dot.
    static void DrawChip(Painter2D p, System.Func<float, float, Vector2> at, Color c)
    {
        System.Func<float, float, Vector2> sP = (x, y) => at(x / 48f, y / 48f);
        float unit = Mathf.Abs(sP(1f, 0f).x - sP(0f, 0f).x);
        p.strokeColor = c;
        p.fillColor = Fade(c, 0.3f);
        // Outline only, then a filled inner square at 30 percent alpha of the colour.
        Poly(p, true, false, sP(13f, 13f), sP(35f, 13f), sP(35f, 35f), sP(13f, 35f));
        Poly(p, true, true, sP(19f, 19f), sP(29f, 19f), sP(29f, 29f), sP(19f, 29f));
        // Three offsets on each of the four sides give the 12 legs, each reaching 6 units outward
        // from the body edge.
        foreach (float f in new[] { 17f, 24f, 31f })
        {
            Line(p, sP(f, 13f), sP(f, 7f));
            Line(p, sP(f, 35f), sP(f, 41f));
            Line(p, sP(13f, f), sP(7f, f));
            Line(p, sP(35f, f), sP(41f, f));
        }
        // Restores the full colour so the corner dot is opaque, unlike the inner square.
        p.fillColor = c;
        Circle(p, sP(16.5f, 16.5f), 1.1f * unit, true);
    }

    // Cloak: an eye with a slash through it.
    static void DrawCloaked(Painter2D p, System.Func<float, float, Vector2> at, Color c)
    {
        System.Func<float, float, Vector2> sP = (x, y) => at(x / 48f, y / 48f);
        float unit = Mathf.Abs(sP(1f, 0f).x - sP(0f, 0f).x);
        p.strokeColor = c;
        p.BeginPath();
        // The eye is two quadratic curves between (4, 24) and (44, 24), one bulging up and one
        // down.
        p.MoveTo(sP(4f, 24f));
        p.QuadraticCurveTo(sP(24f, 6f), sP(44f, 24f));
        p.QuadraticCurveTo(sP(24f, 42f), sP(4f, 24f));
        p.ClosePath();
        p.Stroke();
        p.fillColor = Fade(c, 0.55f);
        Circle(p, sP(24f, 24f), 6f * unit, true);
        // The slash is drawn twice: first 2.6 times wider in a dark colour to cut a gap through
        // the eye, then at normal width in the tint on top. The width is put back afterwards.
        float prevW = p.lineWidth;
        p.strokeColor = new Color(0.03f, 0.06f, 0.1f, 1f);
        p.lineWidth = prevW * 2.6f;
        Line(p, sP(9f, 41f), sP(40f, 7f));
        p.strokeColor = c;
        p.lineWidth = prevW;
        Line(p, sP(9f, 41f), sP(40f, 7f));
    }

    // Wipe: a trefoil of three blades around a filled hub.
    static void DrawTrefoil(Painter2D p, System.Func<float, float, Vector2> at, float s)
    {
        Vector2 center = at(0.5f, 0.5f);
        // Blades span from 10 to 34 percent of the square; with s = 28 that is 2.8 to about 9.5
        // pixels from the centre.
        float inner = s * 0.10f;
        float outer = s * 0.34f;
        for (int i = 0; i < 3; i++)
        {
            // Blade centres sit 120 degrees apart starting at -90 degrees, which points up because
            // y grows downward, so the blades point up, lower right and lower left.
            float mid = -Mathf.PI * 0.5f + i * Mathf.PI * 2f / 3f;
            p.BeginPath();
            // Each blade is an annular sector 60 degrees wide: nine points forward along the outer
            // arc, then nine backward along the inner arc, closed and filled.
            for (int k = 0; k <= 8; k++)
            {
                float a = mid - Mathf.PI / 6f + k * (Mathf.PI / 3f) / 8f;
                Vector2 pt = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * outer;
                if (k == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            for (int k = 8; k >= 0; k--)
            {
                float a = mid - Mathf.PI / 6f + k * (Mathf.PI / 3f) / 8f;
                p.LineTo(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * inner);
            }
            p.ClosePath();
            p.Fill();
        }
        // The hub radius of 0.055 s is below the blades' inner radius of 0.10 s, leaving a gap
        // ring around the hub.
        Circle(p, center, s * 0.055f, true);
    }

    static void DrawDanger(Painter2D p, System.Func<float, float, Vector2> at, float s)
    {
        // Warning triangle outline, with an exclamation stroke and dot inside.
        Poly(p, true, false, at(0.5f, 0.16f), at(0.88f, 0.82f), at(0.12f, 0.82f));
        Line(p, at(0.5f, 0.4f), at(0.5f, 0.6f));
        Circle(p, at(0.5f, 0.7f), s * 0.035f, true);
    }

    static void DrawChat(Painter2D p, System.Func<float, float, Vector2> at)
    {
        // Speech bubble with its tail at the lower left, between x 0.28 and 0.46, and two text
        // lines inside.
        Poly(p, true, false, at(0.14f, 0.2f), at(0.86f, 0.2f), at(0.86f, 0.64f), at(0.46f, 0.64f),
             at(0.28f, 0.82f), at(0.30f, 0.64f), at(0.14f, 0.64f));
        Line(p, at(0.28f, 0.36f), at(0.72f, 0.36f));
        Line(p, at(0.28f, 0.50f), at(0.58f, 0.50f));
    }

    static void DrawPin(Painter2D p, System.Func<float, float, Vector2> at, float s)
    {
        // Map-pin teardrop: a round head swelling into a point at the target.
        Circle(p, at(0.5f, 0.36f), s * 0.20f, false);
        // y grows downward in the panel, so the head circle at 0.36 sits above the point at 0.66.
        Poly(p, true, false, at(0.5f, 0.66f), at(0.32f, 0.38f), at(0.38f, 0.22f), at(0.62f, 0.22f), at(0.68f, 0.38f));
        // A small filled dot marks the centre of the pin head.
        Circle(p, at(0.5f, 0.36f), s * 0.05f, true);
    }
}
