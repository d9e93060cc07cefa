/*
 * Draws card status, resource, timer and inline glyph icons as vector strokes in a UI Toolkit
 * element, and builds text rows that mix labels with those icons. Inline turns a small markup
 * string into a flex row of Label and CardStatusIcon children. Each icon stores its Kind and
 * colour flags when it is built, then paints itself in OnGenerate whenever UI Toolkit asks for its
 * mesh. OnGenerate maps a 48-unit design box onto the element's largest centred square and picks a
 * branch by Kind: kinds from Instant onward go through DrawGlyph and GlyphColor, and the rest have
 * their own Draw methods. All drawing shares one Painter2D whose stroke colour, fill colour and
 * line width are state, so each method sets what it needs before building a path, and the helpers
 * Line, Chevron, Ring and Diamond draw with whatever state the caller left.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A status-effect glyph, drawn with Painter2D so it scales with the card and can show a
/// "not triggered yet" state (the same shape, greyed out rather than hidden).
/// </summary>
public class CardStatusIcon : VisualElement
{
    // The card status icons: cloaked, detector, flying, air first, ground first, marked, popped,
    // HP, Shield.
    public enum Kind
    {
        /// <summary>
        /// Declaration order matters. OnGenerate sends every value from Instant onward to
        /// DrawGlyph, so status, resource and timer kinds must stay ahead of Instant and glyph
        /// kinds must come after it.
        /// </summary>
        Cloaked, Detector, Flying, AirFirst, GroundFirst, Mark, Pop, Health, Shield,
        // Resource and timer icons: armor, an empty Shield outline, the regenerate arrow for each
        // resource, and the timer faces (stopwatch, duration, cooldown, delay).
        Armor, ShieldEmpty, HealthRegen, ShieldRegen, Stopwatch, Lasts, Cooldown, Delay,
        // The inline glyphs from the {token} markup: travel, shape, fall-off, stats and effects.
        Instant, Lobbed, Unguided, Dropped, Homing, Single, Splash, Cone, Beam, Sweep,
        /// <summary>
        /// No markup token maps to Flying, AirFirst, GroundFirst, ShieldEmpty, Instant, Lobbed,
        /// Unguided, Dropped, Homing, Single, Cone, Sweep, Skull or Arrow, so those kinds can only
        /// come from calling the constructor.
        /// </summary>
        Chain, Skull, FalloffFull, FalloffDiminishing, FalloffStep, Arrow, StatDamage,
        StatHits, StatRange, StatDps, MoveSpeed, Burn, Poison, Derez, Root, Seed, Grounded, Disarmed,
        GroundTarget, AirTarget, Ramp, AttackSpeed
    }

    /// <summary>
    /// Fixed at construction; it chooses the branch in OnGenerate and, for glyph kinds, the group
    /// colour in GlyphColor.
    /// </summary>
    readonly Kind kind;

    /// <summary>
    /// Pixel margin that Inline puts where it trims a space off a label. It goes on the right edge
    /// of a wrapped word, or on either edge of a non-wrapping run.
    /// </summary>
    const float WordGap = 4f;

    /// <summary>
    /// Status colours, read directly by each kind's Draw method. The five status kinds that honour
    /// active (Cloaked, Flying, Mark, Pop, Detector) switch to NotYetColor when it is false. These
    /// fields are static readonly, so other code can read them but cannot reassign them.
    /// </summary>
    public static readonly Color CloakedColor = new Color(0.435f, 0.89f, 1f);
    public static readonly Color FlyingColor = new Color(0.624f, 0.847f, 1f);
    public static readonly Color DetectorColor = new Color(1f, 0.757f, 0.3f);
    public static readonly Color AirFirstColor = new Color(0.769f, 0.71f, 1f);
    public static readonly Color GroundFirstColor = new Color(0.561f, 0.82f, 0.416f);
    public static readonly Color MarkColor = new Color(1f, 0.478f, 0.851f);
    public static readonly Color PopColor = new Color(1f, 0.541f, 0.361f);
    public static readonly Color HealthColor = new Color(0.91f, 0.31f, 0.36f);
    public static readonly Color ShieldColor = new Color(0.3f, 0.58f, 0.95f);
    public static readonly Color ArmorColor = new Color(0.31f, 0.84f, 0.65f);
    public static readonly Color RampTint = new Color(0.88f, 0.50f, 0.92f);      // damage ramp — magenta
    public static readonly Color AttackSpeedTint = new Color(1f, 0.84f, 0.25f);  // firing speed — lightning gold
    /// <summary>
    /// The stopwatch face colour; the other timer faces use LastsColor, CooldownColor and
    /// DelayColor further down.
    /// </summary>
    public static readonly Color StopwatchColor = new Color(0.16f, 0.78f, 0.76f);
    // Glyph tints, so a glossary icon reads the same as the gem it cites.
    public static readonly Color TravelTint = new Color(0.588f, 0.922f, 0.667f);   // #96EBAA shape/travel verbs
    public static readonly Color ShapeTint = new Color(0.588f, 0.843f, 1f);        // #96D7FF general shape nouns
    public static readonly Color SelfTint = new Color(1f, 0.667f, 0.627f);         // #FFAAA0 self
    public static readonly Color FalloffTint = new Color(1f, 0.835f, 0.541f);      // #FFD58A damage fall-off
    public static readonly Color ArrowTint = new Color(0.435f, 0.529f, 0.639f);    // #6F879C
    public static readonly Color StatTint = new Color(0.435f, 0.706f, 0.941f);     // #6FB4F0 tower-card stats
    public static readonly Color MoveTint = new Color(0.725f, 0.902f, 0.416f);     // #B9E66A — mover movement speed
    public static readonly Color BurnTint = new Color(1f, 0.624f, 0.263f);         // #FF9E43 — burn fire
    public static readonly Color PoisonTint = new Color(0.651f, 0.886f, 0.180f);   // #A6E22E — poison green
    public static readonly Color DerezTint = new Color(0.78f, 0.49f, 1f);          // #C77DFF — derezz violet
    public static readonly Color RootTint = new Color(0.36f, 0.6f, 1f);            // #5C99FF — root bonds of light
    public static readonly Color SeedTint = new Color(0.42f, 0.85f, 0.4f);         // #6BD966 — pufflets spawn at death
    public static readonly Color GroundedTint = new Color(0.878f, 0.647f, 0.376f); // #E0A560 — knockback grounds a flier
    public static readonly Color DisarmedTint = new Color(1f, 0.498f, 0.451f);     // #FF7F73 — weapon disabled

    /// <summary>
    /// Used only by DrawCloaked, and it takes precedence over active: a revealed icon draws red
    /// even when active is false.
    /// </summary>
    public static readonly Color RevealedColor = new Color(1f, 0.42f, 0.36f);   // a cloaked tower that has been seen — red
    public static readonly Color LastsColor = new Color(0.25f, 0.82f, 0.78f);
    public static readonly Color CooldownColor = new Color(1f, 0.62f, 0.3f);
    public static readonly Color DelayColor = new Color(0.7f, 0.58f, 1f);
    /// <summary>
    /// The shared grey, at 0.85 alpha, for inactive Cloaked, Flying, Mark, Pop and Detector icons.
    /// Every other kind draws in full colour whatever active is.
    /// </summary>
    public static readonly Color NotYetColor = new Color(0.56f, 0.59f, 0.66f, 0.85f);

    /// <summary>
    /// Flags set at construction. active and revealed matter only to the status kinds named above,
    /// backdrop only to the Cloaked strikethrough, and tint only to glyph kinds through GlyphColor.
    /// All are readonly, so changing an icon's look means building a new element.
    /// </summary>
    readonly bool active;
    readonly Color backdrop;
    readonly Color? tint;
    readonly bool revealed;
    // ---- Markup → inline row. Plain text becomes labels, {token} becomes an icon, {#RRGGBB}
    // tints the text that follows and {/} clears that tint. ----
    public static VisualElement Inline(string markup, string textClass, float size, Color backdrop,
                                       bool wrap = false, Color? textColor = null, float fontSize = 0f)
    {
        // markup must not be null, because its Length is read before anything else. size is the
        // side of each icon in pixels. The row ignores pointer picking, as do the icons inside it;
        // the labels keep their default picking.
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = wrap ? Align.FlexStart : Align.Center;
        row.style.flexWrap = wrap ? Wrap.Wrap : Wrap.NoWrap;
        // With wrap off, the row is exactly size + 2 high and won't shrink. For example, size 16
        // gives an 18px row, matching the height each non-wrapping label gets below. With wrap on,
        // the height is left to layout and children align to the top of each line.
        if (!wrap) { row.style.flexShrink = 0; row.style.height = size + 2; }

        // at is the scan position. tokenColor carries a {#RRGGBB} tint across later text runs
        // until {/} or another colour token replaces it. Icons never take this colour.
        int at = 0;
        Color? tokenColor = null;
        while (at < markup.Length)
        {
            // Each pass takes the plain text up to the next '{' (or to the end), then handles the
            // token at that brace. For example, "Deals {dm} 5" gives the text "Deals ", then the
            // token "dm", then the text " 5" on the next pass.
            int open = markup.IndexOf('{', at);
            string text = open < 0 ? markup.Substring(at) : markup.Substring(at, open - at);
            if (text.Length > 0 && wrap)
            {
                // Wrapping text is one Label per word, so the flex row can break between words —
                // a Label is atomic to flexWrap, so an entire action line would otherwise refuse
                // to fit and stretch the help panel instead of wrapping.
                for (int wordStart = 0; wordStart < text.Length;)
                {
                    // Each word keeps its one trailing space, which becomes a WordGap right
                    // margin. "hit 3 foes" yields the labels "hit", "3" and "foes", the first two
                    // with 4px on the right. Two spaces in a row yield an extra empty label
                    // carrying its own 4px gap. A leading space in a run likewise yields an empty
                    // gapped label.
                    int gap = text.IndexOf(' ', wordStart);
                    int end = gap < 0 ? text.Length : gap + 1;
                    string word = text.Substring(wordStart, end - wordStart);
                    bool gapped = word.EndsWith(" ", StringComparison.Ordinal);
                    var wordLabel = new Label(gapped ? word.TrimEnd(' ') : word);
                    if (!string.IsNullOrEmpty(textClass)) wordLabel.AddToClassList(textClass);
                    // Colour priority is an active markup tint first, then the caller's textColor;
                    // if neither is set, the colour comes from whatever styles textClass applies.
                    if (tokenColor.HasValue) wordLabel.style.color = tokenColor.Value;
                    else if (textColor.HasValue) wordLabel.style.color = textColor.Value;
                    // A fontSize of 0 or below leaves the font size to the class or inherited
                    // style.
                    if (fontSize > 0f) wordLabel.style.fontSize = fontSize;
                    // Words neither grow nor shrink and never wrap inside themselves, so each is
                    // one unbreakable flex item. Margins and padding are zeroed so only WordGap
                    // separates words.
                    wordLabel.style.flexGrow = 0;
                    wordLabel.style.flexShrink = 0;
                    wordLabel.style.whiteSpace = WhiteSpace.NoWrap;
                    wordLabel.style.marginTop = wordLabel.style.marginBottom = 0;
                    wordLabel.style.marginLeft = 0;
                    wordLabel.style.marginRight = gapped ? WordGap : 0;
                    wordLabel.style.paddingTop = wordLabel.style.paddingBottom = 0;
                    wordLabel.style.paddingLeft = wordLabel.style.paddingRight = 0;
                    row.Add(wordLabel);
                    wordStart = end;
                }
            }
            else if (text.Length > 0)
            {
                // Non-wrapping text stays a single Label. Spaces at either end are trimmed off and
                // become one WordGap margin on that side, so " 5 " becomes "5" with 4px on each
                // side, and "   5" still gets just 4px on the left. Only spaces are trimmed, not
                // other whitespace.
                bool leadingGap = text.StartsWith(" ", StringComparison.Ordinal);
                bool trailingGap = text.EndsWith(" ", StringComparison.Ordinal);
                var label = new Label(text.Trim(' '));
                label.style.marginLeft = leadingGap ? WordGap : 0;
                label.style.marginRight = trailingGap ? WordGap : 0;
                if (!string.IsNullOrEmpty(textClass)) label.AddToClassList(textClass);
                if (tokenColor.HasValue) label.style.color = tokenColor.Value;
                else if (textColor.HasValue) label.style.color = textColor.Value;
                if (fontSize > 0f) label.style.fontSize = fontSize;
                label.style.flexGrow = 0;
                label.style.marginTop = label.style.marginBottom = 0;
                label.style.paddingTop = label.style.paddingBottom = 0;
                label.style.flexShrink = 0;
                label.style.whiteSpace = WhiteSpace.NoWrap;
                // Giving the label the row's size + 2 height with middle-left alignment centres
                // the text on the same line as the icons.
                label.style.height = size + 2;
                label.style.unityTextAlign = TextAnchor.MiddleLeft;
                row.Add(label);
            }
            // With no '{' left, the text handled above was the tail of the markup.
            if (open < 0) break;
            int close = markup.IndexOf('}', open);
            // A '{' without a matching '}' ends the row; the characters after it are not shown.
            if (close < 0) break;

            // The token is the text between the first '{' and the first '}' after it. Braces don't
            // nest, so "{a{b}" gives the token "a{b", which matches nothing.
            string token = markup.Substring(open + 1, close - open - 1);
            if (token == "/")
            {
                // A bare {/} clears the tint, falling back to the chip's own text color.
                tokenColor = null;
                at = close + 1;
                continue;
            }
            // A {#RRGGBB} run tints the text that follows.
            if (token.Length == 7 && token[0] == '#' &&
                ColorUtility.TryParseHtmlString(token, out Color parsed))
            {
                tokenColor = parsed;
                at = close + 1;
                continue;
            }
            // A known token becomes an icon at the row's size, always active and with no tint, so
            // glyph kinds use their group colour from GlyphColor. An unknown token is consumed
            // without output.
            Kind? kind = TokenKind(token);
            if (kind.HasValue)
            {
                var icon = new CardStatusIcon(kind.Value, true, size, backdrop);
                icon.style.marginLeft = 2;
                icon.style.marginRight = 2;
                // In wrap mode children sit at the top of their line rather than centred, and the
                // 1px top margin nudges the icon down within it.
                if (wrap) icon.style.marginTop = 1;
                row.Add(icon);
            }
            // Skips past the '}' whether or not the token drew anything, so the next pass starts
            // with the text after it.
            at = close + 1;
        }
        return row;
    }

    // Each markup token's icon; unknown tokens draw nothing.
    static Kind? TokenKind(string token) => token switch
    {
        "hp" => Kind.Health, "sh" => Kind.Shield, "ar" => Kind.Armor,
        "hr" => Kind.HealthRegen, "sr" => Kind.ShieldRegen,
        "sw" => Kind.Stopwatch, "du" => Kind.Lasts, "cd" => Kind.Cooldown, "dl" => Kind.Delay,
        "dm" => Kind.StatDamage, "hi" => Kind.StatHits, "rg" => Kind.StatRange, "dps" => Kind.StatDps,
        "rp" => Kind.Ramp, "as" => Kind.AttackSpeed,
        "cl" => Kind.Cloaked, "dt" => Kind.Detector,
        "gr" => Kind.GroundTarget, "ai" => Kind.AirTarget,
        "mk" => Kind.Mark, "pp" => Kind.Pop, "spl" => Kind.Splash, "bm" => Kind.Beam,
        "mv" => Kind.MoveSpeed, "bn" => Kind.Burn, "ps" => Kind.Poison, "dz" => Kind.Derez,
        "rt" => Kind.Root, "sd" => Kind.Seed, "gd" => Kind.Grounded, "da" => Kind.Disarmed,
        "ch" => Kind.Chain,
        "fF" => Kind.FalloffFull, "fD" => Kind.FalloffDiminishing, "fS" => Kind.FalloffStep,
        _ => null,
    };

    // The armor icon: a diamond plate over two stacked chevrons, the lowest a touch fainter.
    void DrawArmor(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // The plate is a closed diamond spanning x 8..40 and y 6..22. The two chevrons below reuse
        // its stroke width; the lower one is drawn at 60% alpha.
        Color c = ArmorColor;
        p.strokeColor = c;
        // The line width is 3 box units scaled by k but never below 1.5px. A 48px icon strokes at
        // 3px; a 24px icon (k = 0.5) lands exactly on 1.5; a 16px icon is held at 1.5. Most Draw
        // methods repeat this rule.
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        p.BeginPath();
        p.MoveTo(at(8f, 14f));
        p.LineTo(at(24f, 6f));
        p.LineTo(at(40f, 14f));
        p.LineTo(at(24f, 22f));
        p.ClosePath();
        p.Stroke();
        Chevron(p, at(8f, 23f), at(24f, 31f), at(40f, 23f));
        p.strokeColor = new Color(c.r, c.g, c.b, 0.6f);
        Chevron(p, at(8f, 32f), at(24f, 40f), at(40f, 32f));
    }
    /// <summary>
    /// The element is a fixed size-by-size square that won't shrink in a flex row and ignores
    /// pointer picking. Nothing is drawn in the constructor: registering OnGenerate means the
    /// shapes are painted whenever UI Toolkit regenerates this element's mesh, at its laid-out size
    /// rather than the size passed in.
    /// </summary>
    public CardStatusIcon(Kind kind, bool active, float size, Color backdrop, Color? tint = null, bool revealed = false)
    {
        this.kind = kind;
        this.revealed = revealed;
        this.tint = tint;
        this.active = active;
        this.backdrop = backdrop;
        style.width = size;
        style.height = size;
        style.flexShrink = 0;
        pickingMode = PickingMode.Ignore;
        generateVisualContent += OnGenerate;
    }

    void OnGenerate(MeshGenerationContext ctx)
    {
        // Draws into the largest square that fits the content rect. If its shorter side is 1px or
        // less, nothing is drawn.
        float size = Mathf.Min(contentRect.width, contentRect.height);
        if (size <= 1f) return;
        // The shapes sit on a 48px box with 3px strokes.
        float k = size / 48f;
        var origin = new Vector2((contentRect.width - size) * 0.5f, (contentRect.height - size) * 0.5f);
        // Only positions go through at. Radii passed to Circle and CircleOutline are multiplied by
        // k at each call, while DashedRing, RecycleArrow and Diamond take sizes in box units and
        // map them through at.
        Func<float, float, Vector2> at = (x, y) => origin + new Vector2(x, y) * k;

        Painter2D p = ctx.painter2D;
        // Round joins and caps are set once per draw and apply to every stroke that follows, which
        // is why short thick lines such as the StatHits ticks come out as pills.
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;

        // Relies on the enum order: every kind declared from Instant onward is a glyph.
        if (kind >= Kind.Instant)
        {
            // The inline markup icons: a few strokes to distinguish the targeting/travel vocabulary.
            DrawGlyph(p, at, k);
        }
        else switch (kind)
        {
            case Kind.Cloaked: DrawCloaked(p, at, k); break;
            case Kind.Flying: DrawFlying(p, at, k); break;
            case Kind.AirFirst: DrawPreference(p, at, k, true); break;
            case Kind.GroundFirst: DrawPreference(p, at, k, false); break;
            case Kind.Mark: DrawMark(p, at, k); break;
            case Kind.Pop: DrawPop(p, at, k); break;
            case Kind.Health: DrawHealth(p, at, k); break;
            case Kind.Shield: DrawShield(p, at, k); break;
            case Kind.Armor: DrawArmor(p, at, k); break;
            case Kind.ShieldEmpty: DrawShield(p, at, k, hollow: true); break;
            // HealthRegen draws the bare heart without its plus, then sets the arrow colour,
            // because RecycleArrow strokes in whatever colour is current. ShieldRegen draws a
            // full-alpha outline with no fill or seam, then its arrow slightly lower, at y 25.
            case Kind.HealthRegen: DrawHealthShape(p, at, k); p.strokeColor = HealthColor; RecycleArrow(p, at, k, 24f, 22f, 7f); break;
            case Kind.ShieldRegen: DrawShield(p, at, k, hollow: true, outlineAlpha: 1f); p.strokeColor = ShieldColor; RecycleArrow(p, at, k, 24f, 25f, 8f); break;
            case Kind.Stopwatch: DrawStopwatch(p, at, k); break;
            case Kind.Lasts: DrawLasts(p, at, k); break;
            case Kind.Cooldown: DrawCooldown(p, at, k); break;
            case Kind.Delay: DrawDelay(p, at, k); break;
            // Detector, and any status kind below Instant without its own case, falls through to
            // the radar.
            default: DrawDetector(p, at, k); break;
        }
    }

    void DrawPreference(Painter2D p, Func<float, float, Vector2> at, float k, bool air)
    {
        // Used for AirFirst and GroundFirst. These ignore active and always draw in the priority
        // colour.
        Color priority = air ? AirFirstColor : GroundFirstColor;
        p.strokeColor = priority;
        p.fillColor = new Color(priority.r, priority.g, priority.b, 0.16f);
        p.lineWidth = Mathf.Max(1.5f, 3f * k);

        // The same rounded-square outline is built twice: pass 0 fills it at 16% alpha, and pass 1
        // strokes it, so the edge is drawn above the fill.
        for (int pass = 0; pass < 2; pass++)
        {
            p.BeginPath();
            // A rounded square: filled faintly on the first pass, outlined on the second.
            p.MoveTo(at(15f, 6f)); p.LineTo(at(33f, 6f));
            // Each corner is a quarter arc of radius 9 around a centre 9 units in from the
            // square's 6..42 edges. With y pointing down, angles turn clockwise on screen, so -90°
            // to 0° is the top-right corner.
            p.Arc(at(33f, 15f), 9f * k, Angle.Degrees(-90f), Angle.Degrees(0f));
            p.LineTo(at(42f, 33f));
            p.Arc(at(33f, 33f), 9f * k, Angle.Degrees(0f), Angle.Degrees(90f));
            p.LineTo(at(15f, 42f));
            p.Arc(at(15f, 33f), 9f * k, Angle.Degrees(90f), Angle.Degrees(180f));
            p.LineTo(at(6f, 15f));
            p.Arc(at(15f, 15f), 9f * k, Angle.Degrees(180f), Angle.Degrees(270f));
            p.ClosePath();
            if (pass == 0) p.Fill();
            else p.Stroke();
        }

        // A bar across the top, then a chevron pointing up (air first) or down (ground first).
        Line(p, at(8f, 13f), at(40f, 13f));
        if (air)
            Chevron(p, at(14f, 33f), at(24f, 22f), at(34f, 33f));
        else
            Chevron(p, at(14f, 22f), at(24f, 33f), at(34f, 22f));
    }

    // The ground/air targeting glyph: a crosshair with an up chevron pair (air) or a down
    // chevron over a ground line (ground).
    void DrawPriority(Painter2D p, Func<float, float, Vector2> at, float k, bool air)
    {
        // Reached only from DrawGlyph, for GroundTarget and AirTarget. It sets its own stroke
        // colour and a 1.5px minimum width, so these two kinds ignore GlyphColor and any
        // constructor tint.
        Color priority = air ? AirFirstColor : GroundFirstColor;
        p.strokeColor = priority;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        // A ring of radius 16 about the centre spans 8..40. The four ticks run from 3 to 10 units
        // in from each edge, so each one crosses the ring.
        CircleOutline(p, at(24f, 24f), 16f * k);
        Line(p, at(24f, 3f), at(24f, 10f));
        Line(p, at(24f, 38f), at(24f, 45f));
        Line(p, at(3f, 24f), at(10f, 24f));
        Line(p, at(38f, 24f), at(45f, 24f));
        if (air)
        {
            Chevron(p, at(16f, 27f), at(24f, 18f), at(32f, 27f));
            // The second chevron of the air pair, drawn below the first at 55% alpha; the stroke
            // colour stays at that alpha for the rest of this draw.
            p.strokeColor = WithAlpha(priority, 0.55f);
            Chevron(p, at(17f, 34f), at(24f, 26f), at(31f, 34f));
        }
        else
        {
            Chevron(p, at(16f, 17f), at(24f, 26f), at(32f, 17f));
            Line(p, at(14f, 34f), at(34f, 34f));
        }
    }

    // The health status: a heart with a plus inside.
    void DrawHealth(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // The plus is stroked with the colour and width that DrawHealthShape left on the painter.
        DrawHealthShape(p, at, k);
        Line(p, at(24f, 16f), at(24f, 30f));
        Line(p, at(17f, 23f), at(31f, 23f));
    }

    void DrawHealthShape(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // Sets its own colour and width so HealthRegen can use it alone. The six curves trace a
        // heart from the bottom point (24, 42) up the left lobe, into the notch at (24, 11.5), and
        // back down the right lobe.
        p.strokeColor = HealthColor;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        p.BeginPath();
        p.MoveTo(at(24f, 42f));
        p.BezierCurveTo(at(10f, 32f), at(5f, 24f), at(5f, 16.5f));
        p.BezierCurveTo(at(5f, 10.5f), at(9.5f, 6f), at(15f, 6f));
        p.BezierCurveTo(at(19f, 6f), at(22.5f, 8.2f), at(24f, 11.5f));
        p.BezierCurveTo(at(25.5f, 8.2f), at(29f, 6f), at(33f, 6f));
        p.BezierCurveTo(at(38.5f, 6f), at(43f, 10.5f), at(43f, 16.5f));
        p.BezierCurveTo(at(43f, 24f), at(38f, 32f), at(24f, 42f));
        p.ClosePath();
        p.Stroke();
    }

    // The shield status: a crest with its right half filled and a centre seam. Hollow draws only
    // the outline, at the given alpha.
    void DrawShield(Painter2D p, Func<float, float, Vector2> at, float k, bool hollow = false, float outlineAlpha = 0.6f)
    {
        // A solid shield uses the full colour. A hollow shield draws only the outline at
        // outlineAlpha: ShieldEmpty uses the default 0.6, and ShieldRegen uses 1.
        Color c = hollow ? WithAlpha(ShieldColor, outlineAlpha) : ShieldColor;
        if (!hollow)
        {
            // The fill covers the right half of an inner crest from (24, 12) down to (24, 36). It
            // is drawn before the outline so the stroke lands on top.
            p.fillColor = WithAlpha(c, 0.35f);
            p.BeginPath();
            p.MoveTo(at(24f, 12f));
            p.LineTo(at(33f, 15.5f));
            p.LineTo(at(33f, 23f));
            p.BezierCurveTo(at(33f, 29f), at(29f, 33.5f), at(24f, 36f));
            p.ClosePath();
            p.Fill();
        }
        p.strokeColor = c;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        p.BeginPath();
        p.MoveTo(at(24f, 4f));
        p.LineTo(at(40f, 10f));
        p.LineTo(at(40f, 23f));
        p.BezierCurveTo(at(40f, 33f), at(33f, 40f), at(24f, 44f));
        p.BezierCurveTo(at(15f, 40f), at(8f, 33f), at(8f, 23f));
        p.LineTo(at(8f, 10f));
        p.ClosePath();
        p.Stroke();
        if (hollow) return;
        // The centre seam runs along the fill's left edge at 55% alpha.
        p.strokeColor = WithAlpha(c, 0.55f);
        Line(p, at(24f, 12f), at(24f, 36f));
    }

    // A circular regenerate arrow around (cx, cy), in the current stroke colour.
    void RecycleArrow(Painter2D p, Func<float, float, Vector2> at, float k, float cx, float cy, float r)
    {
        // Traces 290° of circle, from -60° to 230°, in 14 straight steps of about 20.7° each. With
        // y pointing down the arc runs clockwise and leaves a 70° gap at the top. cx, cy and r are
        // box units.
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        const float startAngle = -60f;
        const float endAngle = 230f;
        p.BeginPath();
        for (int i = 0; i <= 14; i++)
        {
            float a = Mathf.Lerp(startAngle, endAngle, i / 14f) * Mathf.Deg2Rad;
            Vector2 o = at(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
            if (i == 0) p.MoveTo(o); else p.LineTo(o);
        }
        p.Stroke();
        float end = endAngle * Mathf.Deg2Rad;
        Vector2 tip = at(cx + Mathf.Cos(end) * r, cy + Mathf.Sin(end) * r);
        // At the 230° end, tangent points along the direction of travel and radial points outward.
        // With k = 1, head is 7: the apex sits 1.4 units ahead of the tip, and the two arms reach
        // 7 units back and 6.3 units out or in, so the arrowhead straddles the arc.
        var tangent = new Vector2(-Mathf.Sin(end), Mathf.Cos(end));
        var radial = new Vector2(Mathf.Cos(end), Mathf.Sin(end));
        float head = 5f * k * 1.4f;
        Chevron(p, tip - tangent * head + radial * head * 0.9f, tip + tangent * head * 0.2f, tip - tangent * head - radial * head * 0.9f);
    }

    void DrawStopwatch(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        p.strokeColor = StopwatchColor;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        // The face is a radius-14 ring centred at (24, 28), so its top is at y 14. The stem rises
        // from there to y 8 under the crown bar at y 6.5, a short diagonal button sits to the
        // upper right, and the hand points straight up.
        CircleOutline(p, at(24f, 28f), 14f * k);
        Line(p, at(24f, 8f), at(24f, 14f));
        Line(p, at(19f, 6.5f), at(29f, 6.5f));
        Line(p, at(36f, 14f), at(39f, 11f));
        Line(p, at(24f, 28f), at(24f, 20f));
    }

    // The duration icon: an hourglass with sand settled at the bottom.
    void DrawLasts(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        p.strokeColor = LastsColor;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        Line(p, at(13f, 6f), at(35f, 6f));
        Line(p, at(13f, 42f), at(35f, 42f));
        // Each pass draws one side of the glass, starting at its top corner (x 16 or 32), pinching
        // to the neck at (24, 24) and flaring back out to the bottom. The sides are open paths and
        // are only stroked.
        for (int side = 0; side < 2; side++)
        {
            float x = side == 0 ? 16f : 32f;
            p.BeginPath();
            p.MoveTo(at(x, 6f));
            p.BezierCurveTo(at(x, 19f), at(24f, 21f), at(24f, 24f));
            p.BezierCurveTo(at(24f, 27f), at(x, 29f), at(x, 42f));
            p.Stroke();
        }
        // The settled sand is a triangle filled at 70% alpha and not stroked.
        p.fillColor = WithAlpha(LastsColor, 0.7f);
        p.BeginPath();
        p.MoveTo(at(19f, 40f));
        p.LineTo(at(24f, 31f));
        p.LineTo(at(29f, 40f));
        p.ClosePath();
        p.Fill();
    }

    // The cooldown icon: a clock face with an open arc and an arrowhead at its end.
    void DrawCooldown(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        p.strokeColor = CooldownColor;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        p.BeginPath();
        // The arc runs from 20° to 320° clockwise on screen, leaving a 60° opening on the right
        // around 0°. Two strokes meeting at (36.6, 19.3) form the arrowhead near the upper end of
        // that opening. The hands point up and down-right from the centre.
        p.Arc(at(24f, 26f), 14f * k, Angle.Degrees(20f), Angle.Degrees(320f));
        p.Stroke();
        Line(p, at(36.6f, 19.3f), at(29.6f, 17.3f));
        Line(p, at(36.6f, 19.3f), at(35.8f, 12.1f));
        Line(p, at(24f, 26f), at(24f, 18f));
        Line(p, at(24f, 26f), at(29f, 29f));
    }

    // The delay icon: a pause sign in a circle.
    void DrawDelay(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        p.strokeColor = DelayColor;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        // A radius-17 ring with two vertical bars 10 units apart, each spanning y 16..32.
        CircleOutline(p, at(24f, 24f), 17f * k);
        Line(p, at(19f, 16f), at(19f, 32f));
        Line(p, at(29f, 16f), at(29f, 32f));
    }

    // The mark status: a diamond outline around a small filled diamond.
    void DrawMark(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // Greys out when not active. The outer diamond (half-width 20) is stroked and the inner
        // one (half-width 8) is filled at 55% alpha; both are centred on (24, 24).
        Color color = active ? MarkColor : NotYetColor;
        p.strokeColor = color;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        Diamond(p, at, 20f, false, color);
        Diamond(p, at, 8f, true, WithAlpha(color, 0.55f));
    }

    // The pop status: eight rays bursting from a small core.
    void DrawPop(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        Color color = active ? PopColor : NotYetColor;
        p.strokeColor = color;
        p.lineWidth = Mathf.Max(1.5f, 3f * k);
        // The four axis rays are 10 units long and begin 11 units from the centre. The diagonal
        // rays begin about 12.7 units out. Both leave a clear gap around the core.
        Line(p, at(24f, 3f), at(24f, 13f));
        Line(p, at(24f, 35f), at(24f, 45f));
        Line(p, at(3f, 24f), at(13f, 24f));
        Line(p, at(35f, 24f), at(45f, 24f));
        Line(p, at(9f, 9f), at(15f, 15f));
        Line(p, at(33f, 33f), at(39f, 39f));
        Line(p, at(39f, 9f), at(33f, 15f));
        Line(p, at(15f, 33f), at(9f, 39f));
        // The core is filled at 55% alpha first, then outlined in the full colour so its edge is
        // drawn on top.
        Circle(p, at(24f, 24f), 6f * k, WithAlpha(color, 0.55f));
        CircleOutline(p, at(24f, 24f), 6f * k);
    }

    /// <summary>
    /// Builds a diamond of half-width half around (24, 24), in box units. When filled, it sets the
    /// fill colour and fills; otherwise it strokes with the caller's stroke colour and width, and
    /// fill is not applied.
    /// </summary>
    static void Diamond(Painter2D p, Func<float, float, Vector2> at, float half, bool filled, Color fill)
    {
        p.BeginPath();
        p.MoveTo(at(24f, 24f - half));
        p.LineTo(at(24f + half, 24f));
        p.LineTo(at(24f, 24f + half));
        p.LineTo(at(24f - half, 24f));
        p.ClosePath();
        if (filled)
        {
            p.fillColor = fill;
            p.Fill();
        }
        else p.Stroke();
    }

    // The glyph's colour: the explicit tint if one was given, otherwise its group's tint.
    Color GlyphColor()
    {
        // An explicit tint wins for every glyph kind. Unlisted kinds (Single, Splash, Cone, Beam,
        // Sweep, Chain, GroundTarget, AirTarget) fall to ShapeTint, though DrawPriority paints the
        // last two in its own colours. For a status kind this method is not called.
        if (tint.HasValue) return tint.Value;
        switch (kind)
        {
            case Kind.Instant:
            case Kind.Lobbed:
            case Kind.Unguided:
            case Kind.Dropped:
            case Kind.Homing:
                return TravelTint;
            case Kind.Skull:
                return SelfTint;
            case Kind.FalloffFull:
            case Kind.FalloffDiminishing:
            case Kind.FalloffStep:
                return FalloffTint;
            case Kind.Arrow:
                return ArrowTint;
            case Kind.StatDamage:
            case Kind.StatHits:
            case Kind.StatRange:
            case Kind.StatDps:
                return StatTint;
            case Kind.MoveSpeed: return MoveTint;
            case Kind.Burn: return BurnTint;
            case Kind.Poison: return PoisonTint;
            case Kind.Derez: return DerezTint;
            case Kind.Root: return RootTint;
            case Kind.Ramp: return RampTint;
            case Kind.AttackSpeed: return AttackSpeedTint;
            case Kind.Seed: return SeedTint;
            case Kind.Grounded: return GroundedTint;
            case Kind.Disarmed: return DisarmedTint;
            default: return ShapeTint;
        }
    }

    /// <summary>
    /// Keeps the rgb and replaces the alpha outright. WithAlpha on the 0.85-alpha NotYetColor with
    /// 0.55 gives 0.55, not 0.47.
    /// </summary>
    static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

    // Nine short arcs around (cx, cy), 22° long and 40° apart.
    static void DashedRing(Painter2D p, Func<float, float, Vector2> at, float cx, float cy, float r)
    {
        // Nine dashes at 40° steps cover the full 360°. Each dash spans 22° in four straight
        // pieces of 5.5°, leaving 18° gaps. r is in box units and goes through at, unlike the
        // radius given to Ring.
        for (int dash = 0; dash < 9; dash++)
        {
            float from = dash * 40f;
            float to = from + 22f;
            p.BeginPath();
            for (int i = 0; i <= 4; i++)
            {
                float a = Mathf.Lerp(from, to, i / 4f) * Mathf.Deg2Rad;
                Vector2 o = at(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
                if (i == 0) p.MoveTo(o); else p.LineTo(o);
            }
            p.Stroke();
        }
    }

    // The inline glyphs, each a few strokes in the glyph's tint.
    void DrawGlyph(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // Sets the glyph colour and a stroke width of 3 units (at least 1.4px) before the switch.
        // A case that changes the width or alpha leaves that state for the rest of its own
        // drawing. Every glyph kind has a case, and a new glyph kind without one would draw
        // nothing.
        Color tint = GlyphColor();
        p.strokeColor = tint;
        p.lineWidth = Mathf.Max(1.4f, 3f * k);
        switch (kind)
        {
            case Kind.Instant:   // a thunderbolt
                p.BeginPath();
                // The bolt is one closed six-point outline, stroked only.
                p.MoveTo(at(28f, 4f)); p.LineTo(at(12f, 27f)); p.LineTo(at(24f, 27f));
                p.LineTo(at(20f, 44f)); p.LineTo(at(36f, 21f)); p.LineTo(at(24f, 21f));
                p.ClosePath(); p.Stroke();
                break;
            case Kind.Lobbed:   // an arc into a downward tip
                p.BeginPath();
                p.MoveTo(at(5f, 38f));
                // The control point sits above the box at y -6, yet the curve stays inside: its
                // midpoint is at y = 0.25·38 + 0.5·(−6) + 0.25·36 = 15.5. A dot marks the launch
                // point.
                p.QuadraticCurveTo(at(24f, -6f), at(42f, 36f));
                p.Stroke();
                Chevron(p, at(34f, 33f), at(42f, 37f), at(43f, 28f));
                Circle(p, at(5f, 38f), 3f * k, tint);
                break;
            case Kind.Unguided:   // broken dashes into an arrowhead
                Line(p, at(5f, 24f), at(11f, 24f));
                Line(p, at(15f, 24f), at(21f, 24f));
                Line(p, at(25f, 24f), at(31f, 24f));
                Chevron(p, at(33f, 15f), at(44f, 24f), at(33f, 33f));
                break;
            case Kind.Dropped:   // a trail dropped onto the ground
                Line(p, at(24f, 5f), at(24f, 34f));
                Chevron(p, at(15f, 26f), at(24f, 36f), at(33f, 26f));
                Line(p, at(8f, 42f), at(40f, 42f));
                break;
            case Kind.Homing:   // a shot that bends toward its target
                p.BeginPath();
                p.MoveTo(at(5f, 40f));
                p.BezierCurveTo(at(9f, 10f), at(27f, 42f), at(33f, 20f));
                p.Stroke();
                CircleOutline(p, at(37f, 12f), 7f * k);
                Circle(p, at(37f, 12f), 2.5f * k, tint);
                break;
            case Kind.Single:   // one bullseye
                CircleOutline(p, at(24f, 24f), 14f * k);
                Circle(p, at(24f, 24f), 5f * k, tint);
                break;
            case Kind.Splash:   // a burst from one point
                CircleOutline(p, at(24f, 24f), 12f * k);
                // The solid inner ring uses the full tint. The dashed outer ring at radius 21 uses
                // 70% alpha, and the filled core sets its own fill in the full tint.
                p.strokeColor = WithAlpha(tint, 0.7f);
                DashedRing(p, at, 24f, 24f, 21f);
                Circle(p, at(24f, 24f), 4.5f * k, tint);
                break;
            case Kind.Cone:
                // The wedge is filled at 25% and then stroked along the same outline; a dot marks
                // the apex at (7, 24).
                p.fillColor = WithAlpha(tint, 0.25f);
                p.BeginPath();
                p.MoveTo(at(7f, 24f)); p.LineTo(at(40f, 8f)); p.QuadraticCurveTo(at(47f, 24f), at(40f, 40f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(7f, 24f)); p.LineTo(at(40f, 8f)); p.QuadraticCurveTo(at(47f, 24f), at(40f, 40f));
                p.ClosePath(); p.Stroke();
                Circle(p, at(7f, 24f), 3.5f * k, tint);
                break;
            case Kind.Beam:   // a solid run
                Line(p, at(5f, 17f), at(34f, 17f));
                Line(p, at(5f, 31f), at(34f, 31f));
                Chevron(p, at(34f, 10f), at(45f, 24f), at(34f, 38f));
                break;
            case Kind.Sweep:   // a ray from its pivot plus the arc it turns through
                Line(p, at(8f, 40f), at(42f, 8f));
                // The main ray is drawn at full tint, the two side rays at 50%, and the turning
                // arc at 80%. The pivot dot is filled in the full tint.
                p.strokeColor = WithAlpha(tint, 0.5f);
                Line(p, at(8f, 40f), at(44f, 24f));
                Line(p, at(8f, 40f), at(26f, 6f));
                p.strokeColor = WithAlpha(tint, 0.8f);
                p.BeginPath();
                p.MoveTo(at(30f, 38f));
                p.QuadraticCurveTo(at(40f, 32f), at(40f, 22f));
                p.Stroke();
                Circle(p, at(8f, 40f), 3.5f * k, tint);
                break;
            case Kind.Chain:   // zigzag with nodes
                p.BeginPath();
                p.MoveTo(at(8f, 35f)); p.LineTo(at(24f, 12f)); p.LineTo(at(40f, 33f));
                p.Stroke();
                Circle(p, at(8f, 35f), 4.5f * k, tint);
                Circle(p, at(24f, 12f), 4.5f * k, tint);
                Circle(p, at(40f, 33f), 4.5f * k, tint);
                break;
            case Kind.Skull:
                p.BeginPath();
                p.MoveTo(at(10f, 22f));
                p.BezierCurveTo(at(10f, 14f), at(16f, 8f), at(24f, 8f));
                p.BezierCurveTo(at(32f, 8f), at(38f, 14f), at(38f, 22f));
                p.LineTo(at(38f, 28f)); p.LineTo(at(33f, 31f)); p.LineTo(at(33f, 40f));
                p.LineTo(at(15f, 40f)); p.LineTo(at(15f, 31f));
                p.LineTo(at(10f, 28f));
                p.ClosePath(); p.Stroke();
                // The jaw lines are drawn at 70% alpha, while the eye sockets are filled circles
                // in the full tint.
                p.strokeColor = WithAlpha(tint, 0.7f);
                Line(p, at(21f, 40f), at(21f, 34f));
                Line(p, at(27f, 40f), at(27f, 34f));
                Circle(p, at(18f, 23f), 3.5f * k, tint);
                Circle(p, at(30f, 23f), 3.5f * k, tint);
                break;
            case Kind.FalloffFull:   // a full-strength disc
                // The disc is filled at 85% alpha and outlined at full strength with the same
                // radius of 19.
                Circle(p, at(24f, 24f), 19f * k, WithAlpha(tint, 0.85f));
                CircleOutline(p, at(24f, 24f), 19f * k);
                break;
            case Kind.FalloffDiminishing:   // a diagonal ramp down
                p.fillColor = WithAlpha(tint, 0.35f);
                p.BeginPath();
                p.MoveTo(at(6f, 8f)); p.LineTo(at(6f, 40f)); p.LineTo(at(42f, 40f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(6f, 8f)); p.LineTo(at(6f, 40f)); p.LineTo(at(42f, 40f));
                p.ClosePath(); p.Stroke();
                break;
            case Kind.FalloffStep:   // a staircase
                p.fillColor = WithAlpha(tint, 0.35f);
                p.BeginPath();
                p.MoveTo(at(6f, 8f)); p.LineTo(at(18f, 8f)); p.LineTo(at(18f, 24f));
                p.LineTo(at(30f, 24f)); p.LineTo(at(30f, 32f)); p.LineTo(at(42f, 32f));
                p.LineTo(at(42f, 40f)); p.LineTo(at(6f, 40f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(6f, 8f)); p.LineTo(at(18f, 8f)); p.LineTo(at(18f, 24f));
                p.LineTo(at(30f, 24f)); p.LineTo(at(30f, 32f)); p.LineTo(at(42f, 32f));
                p.LineTo(at(42f, 40f)); p.LineTo(at(6f, 40f));
                p.ClosePath(); p.Stroke();
                break;
            case Kind.MoveSpeed:   // a boot — the mover's movement_speed line
                p.fillColor = WithAlpha(tint, 0.3f);
                p.BeginPath();
                p.MoveTo(at(16f, 6f)); p.LineTo(at(30f, 6f)); p.LineTo(at(30f, 28f));
                p.LineTo(at(44f, 34f)); p.LineTo(at(44f, 42f)); p.LineTo(at(16f, 42f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(16f, 6f)); p.LineTo(at(30f, 6f)); p.LineTo(at(30f, 28f));
                p.LineTo(at(44f, 34f)); p.LineTo(at(44f, 42f)); p.LineTo(at(16f, 42f));
                p.ClosePath(); p.Stroke();
                break;
            case Kind.StatDamage:   // dm — a spiky burst
                p.fillColor = WithAlpha(tint, 0.3f);
                p.BeginPath();
                p.MoveTo(at(24f, 3f)); p.LineTo(at(29f, 15f)); p.LineTo(at(42f, 11f));
                p.LineTo(at(34f, 22f)); p.LineTo(at(45f, 29f)); p.LineTo(at(32f, 31f));
                p.LineTo(at(33f, 45f)); p.LineTo(at(24f, 36f)); p.LineTo(at(15f, 45f));
                p.LineTo(at(16f, 31f)); p.LineTo(at(3f, 29f)); p.LineTo(at(14f, 22f));
                p.LineTo(at(6f, 11f)); p.LineTo(at(19f, 15f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(24f, 3f)); p.LineTo(at(29f, 15f)); p.LineTo(at(42f, 11f));
                p.LineTo(at(34f, 22f)); p.LineTo(at(45f, 29f)); p.LineTo(at(32f, 31f));
                p.LineTo(at(33f, 45f)); p.LineTo(at(24f, 36f)); p.LineTo(at(15f, 45f));
                p.LineTo(at(16f, 31f)); p.LineTo(at(3f, 29f)); p.LineTo(at(14f, 22f));
                p.LineTo(at(6f, 11f)); p.LineTo(at(19f, 15f));
                p.ClosePath(); p.Stroke();
                break;
            case Kind.StatHits:   // hi — three ticks
                // A width of 9 units (at least 2px) with round caps turns each 7-unit tick into a
                // pill about 16 units tall: 7 units plus a 4.5-unit cap at each end.
                p.lineWidth = Mathf.Max(2f, 9f * k);
                Line(p, at(9.5f, 20.5f), at(9.5f, 27.5f));
                Line(p, at(24f, 20.5f), at(24f, 27.5f));
                Line(p, at(38.5f, 20.5f), at(38.5f, 27.5f));
                break;
            case Kind.StatRange:   // rg — a horizontal range bar
                Line(p, at(6f, 12f), at(6f, 36f));
                Line(p, at(42f, 12f), at(42f, 36f));
                Line(p, at(10f, 24f), at(38f, 24f));
                Chevron(p, at(17f, 17f), at(10f, 24f), at(17f, 31f));
                Chevron(p, at(31f, 17f), at(38f, 24f), at(31f, 31f));
                break;
            case Kind.StatDps:   // dps — a speedometer
                p.BeginPath();
                for (int i = 0; i <= 14; i++)
                {
                    // Sweeps 180° to 360° about (24, 36). With y down, that is the upper
                    // half-circle, from (6, 36) over (24, 18) to (42, 36).
                    float a = Mathf.Lerp(180f, 360f, i / 14f) * Mathf.Deg2Rad;
                    Vector2 o = at(24f + Mathf.Cos(a) * 18f, 36f + Mathf.Sin(a) * 18f);
                    if (i == 0) p.MoveTo(o); else p.LineTo(o);
                }
                p.Stroke();
                // The needle is drawn at full tint before the tick marks drop to 70% alpha. The
                // hub dot uses its own fill.
                Line(p, at(24f, 36f), at(34f, 20f));
                p.strokeColor = WithAlpha(tint, 0.7f);
                Line(p, at(10f, 36f), at(14f, 36f));
                Line(p, at(34f, 36f), at(38f, 36f));
                Line(p, at(24f, 14f), at(24f, 18f));
                Circle(p, at(24f, 36f), 3.5f * k, tint);
                break;
            case Kind.Burn:   // bn — a fire: outer flame body then an inner ember teardrop
                p.fillColor = WithAlpha(tint, 0.3f);
                // The flame body is filled at 30% and stroked along the same five curves. The
                // inner ember is filled at 70% and not stroked.
                p.BeginPath();
                p.MoveTo(at(24f, 4f));
                p.BezierCurveTo(at(26f, 13f), at(37f, 17f), at(37f, 30f));
                p.BezierCurveTo(at(37f, 38f), at(31f, 44f), at(24f, 44f));
                p.BezierCurveTo(at(17f, 44f), at(11f, 38f), at(11f, 30f));
                p.BezierCurveTo(at(11f, 23f), at(15f, 19f), at(17f, 12f));
                p.BezierCurveTo(at(19f, 16f), at(21f, 17f), at(24f, 4f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(24f, 4f));
                p.BezierCurveTo(at(26f, 13f), at(37f, 17f), at(37f, 30f));
                p.BezierCurveTo(at(37f, 38f), at(31f, 44f), at(24f, 44f));
                p.BezierCurveTo(at(17f, 44f), at(11f, 38f), at(11f, 30f));
                p.BezierCurveTo(at(11f, 23f), at(15f, 19f), at(17f, 12f));
                p.BezierCurveTo(at(19f, 16f), at(21f, 17f), at(24f, 4f));
                p.ClosePath(); p.Stroke();
                p.fillColor = WithAlpha(tint, 0.7f);
                p.BeginPath();
                p.MoveTo(at(24f, 26f));
                p.BezierCurveTo(at(27f, 30f), at(30f, 31f), at(30f, 36f));
                p.BezierCurveTo(at(30f, 40f), at(27f, 42f), at(24f, 42f));
                p.BezierCurveTo(at(21f, 42f), at(18f, 40f), at(18f, 36f));
                p.BezierCurveTo(at(18f, 32f), at(22f, 31f), at(24f, 26f));
                p.ClosePath(); p.Fill();
                break;
            case Kind.Poison:   // ps — four bubbles of falling size
                // The thinner line (2.6 units, at least 1.3px) applies to all four bubbles. Each
                // bubble is filled at 30% before its outline.
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                Circle(p, at(18f, 31f), 9f * k, WithAlpha(tint, 0.3f));
                CircleOutline(p, at(18f, 31f), 9f * k);
                Circle(p, at(33f, 20f), 6.5f * k, WithAlpha(tint, 0.3f));
                CircleOutline(p, at(33f, 20f), 6.5f * k);
                Circle(p, at(33f, 38f), 5f * k, WithAlpha(tint, 0.3f));
                CircleOutline(p, at(33f, 38f), 5f * k);
                Circle(p, at(17f, 12f), 3.5f * k, WithAlpha(tint, 0.3f));
                CircleOutline(p, at(17f, 12f), 3.5f * k);
                break;
            case Kind.Derez:   // dz — a grid of pixel blocks breaking up
                // DerezBlock sets each square's own fill from GlyphColor or near-white at its
                // given alpha. The squares are filled only, never stroked.
                p.fillColor = tint;
                // A 3x3 grid whose blocks shrink and fade toward the lower right, with a few
                // near-white blocks mixed in.
                DerezBlock(p, at,  5f,  5f, 11f, 1.0f); DerezBlock(p, at, 19f,  5f, 11f, 0.85f, white: true); DerezBlock(p, at, 33f,  5f, 9f,  0.5f);
                DerezBlock(p, at,  5f, 19f, 11f, 0.85f);  DerezBlock(p, at, 19f, 19f, 11f, 0.6f);             DerezBlock(p, at, 34f, 21f, 7f,  0.5f, white: true);
                DerezBlock(p, at,  5f, 33f, 9f,  0.5f);   DerezBlock(p, at, 21f, 35f, 7f,  0.45f, white: true); DerezBlock(p, at, 36f, 37f, 5f,  0.25f);
                break;
            case Kind.Root:   // rt — three spikes rising from one base line
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                // Each tuple is a spike's apex (x, y). Its base runs 7.5 units to either side at y
                // 40, and the shared ground line is drawn last, across all three bases.
                foreach (var s in new[] { (10f, 17f), (24f, 6f), (38f, 17f) })
                {
                    p.fillColor = WithAlpha(tint, 0.3f);
                    p.BeginPath();
                    p.MoveTo(at(s.Item1 - 7.5f, 40f)); p.LineTo(at(s.Item1, s.Item2)); p.LineTo(at(s.Item1 + 7.5f, 40f));
                    p.ClosePath(); p.Fill();
                    p.BeginPath();
                    p.MoveTo(at(s.Item1 - 7.5f, 40f)); p.LineTo(at(s.Item1, s.Item2)); p.LineTo(at(s.Item1 + 7.5f, 40f));
                    p.ClosePath(); p.Stroke();
                }
                Line(p, at(3f, 40f), at(45f, 40f));
                break;
            case Kind.Seed:   // sd — the planted seed: an arched pod with a sprout notch at the top
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                // The lower pod and the upper cap are each filled at 12% and then stroked. The
                // cap's fill overlaps the top of the pod, and the short sprout line rises from the
                // cap's peak at (24, 9).
                p.fillColor = WithAlpha(tint, 0.12f);
                p.BeginPath();
                p.MoveTo(at(12f, 24f));
                p.BezierCurveTo(at(12f, 34f), at(18f, 40f), at(24f, 45f));
                p.BezierCurveTo(at(30f, 40f), at(36f, 34f), at(36f, 24f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(12f, 24f));
                p.BezierCurveTo(at(12f, 34f), at(18f, 40f), at(24f, 45f));
                p.BezierCurveTo(at(30f, 40f), at(36f, 34f), at(36f, 24f));
                p.ClosePath(); p.Stroke();
                p.BeginPath();
                p.MoveTo(at(7f, 26f));
                p.BezierCurveTo(at(7f, 14f), at(15f, 9f), at(24f, 9f));
                p.BezierCurveTo(at(33f, 9f), at(41f, 14f), at(41f, 26f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(7f, 26f));
                p.BezierCurveTo(at(7f, 14f), at(15f, 9f), at(24f, 9f));
                p.BezierCurveTo(at(33f, 9f), at(41f, 14f), at(41f, 26f));
                p.ClosePath(); p.Stroke();
                Line(p, at(24f, 9f), at(25f, 3f));
                break;
            case Kind.Grounded:   // gd — knocked down: the ground line, an arrow driven into it, two wing arcs above
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                Line(p, at(3f, 41f), at(45f, 41f));
                Line(p, at(24f, 5f), at(24f, 30f));
                // The arrowhead is an open two-segment path, filled at 25% and then stroked over
                // the end of the shaft.
                p.fillColor = WithAlpha(tint, 0.25f);
                p.BeginPath();
                p.MoveTo(at(16f, 23f)); p.LineTo(at(24f, 32f)); p.LineTo(at(32f, 23f));
                p.Fill();
                p.BeginPath();
                p.MoveTo(at(16f, 23f)); p.LineTo(at(24f, 32f)); p.LineTo(at(32f, 23f));
                p.Stroke();
                p.BeginPath(); p.MoveTo(at(22f, 10f)); p.BezierCurveTo(at(15f, 8f), at(9f, 11f), at(4f, 18f)); p.Stroke();
                p.BeginPath(); p.MoveTo(at(26f, 10f)); p.BezierCurveTo(at(33f, 8f), at(39f, 11f), at(44f, 18f)); p.Stroke();
                break;
            case Kind.Disarmed:   // da — a crosshair, struck through
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                Circle(p, at(24f, 24f), 13f * k, WithAlpha(tint, 0.12f));
                CircleOutline(p, at(24f, 24f), 13f * k);
                Line(p, at(24f, 4f), at(24f, 13f));
                Line(p, at(24f, 35f), at(24f, 44f));
                Line(p, at(4f, 24f), at(13f, 24f));
                Line(p, at(35f, 24f), at(44f, 24f));
                // The slash is drawn last and wider (3.4 units, at least 1.6px) so it crosses over
                // the ring and ticks.
                p.lineWidth = Mathf.Max(1.6f, 3.4f * k);
                Line(p, at(8f, 40f), at(40f, 8f));
                break;
            case Kind.Ramp:   // rp — a rising wedge on a ground line
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                // The wedge is one right triangle with its high corner at the right, filled at 30%
                // and then stroked.
                p.fillColor = WithAlpha(tint, 0.3f);
                p.BeginPath();
                p.MoveTo(at(5f, 41f)); p.LineTo(at(43f, 41f)); p.LineTo(at(43f, 7f));
                p.ClosePath(); p.Fill();
                p.BeginPath();
                p.MoveTo(at(5f, 41f)); p.LineTo(at(43f, 41f)); p.LineTo(at(43f, 7f));
                p.ClosePath(); p.Stroke();
                break;
            case Kind.AttackSpeed:   // as — stacked fast-forward chevrons: firing speed
                p.lineWidth = Mathf.Max(1.3f, 2.6f * k);
                p.fillColor = WithAlpha(tint, 0.3f);
                for (int i = 0; i < 2; i++)
                {
                    // Two triangles 18 units wide start at x 5 and x 25, so they span 5..23 and
                    // 25..43 with a 2-unit gap.
                    float x = 5f + i * 20f;
                    p.BeginPath();
                    p.MoveTo(at(x, 9f));
                    p.LineTo(at(x + 18f, 24f));
                    p.LineTo(at(x, 39f));
                    p.ClosePath(); p.Fill();
                    p.BeginPath();
                    p.MoveTo(at(x, 9f));
                    p.LineTo(at(x + 18f, 24f));
                    p.LineTo(at(x, 39f));
                    p.ClosePath(); p.Stroke();
                }
                break;
            case Kind.GroundTarget:
            case Kind.AirTarget:
                // Passes true for AirTarget and false for GroundTarget.
                DrawPriority(p, at, k, kind == Kind.AirTarget);
                break;
            case Kind.Arrow:
                // A shaft from x 8 to 36 with a chevron head whose apex, at x 38, lies just past
                // the shaft's end.
                Line(p, at(8f, 24f), at(36f, 24f));
                Chevron(p, at(26f, 14f), at(38f, 24f), at(26f, 34f));
                break;
        }
    }

    // One derez square: the glyph colour at the given opacity, or a near-white block when white.
    void DerezBlock(Painter2D p, Func<float, float, Vector2> at, float x, float y, float size, float alpha, bool white = false)
    {
        // Calls GlyphColor for each block, so an explicit tint recolours every square that isn't
        // white. x, y and size are box units mapped through at.
        Color c = white ? new Color(0.96f, 0.92f, 1f, 1f) : GlyphColor();
        p.fillColor = WithAlpha(c, alpha);
        p.BeginPath();
        p.MoveTo(at(x, y)); p.LineTo(at(x + size, y));
        p.LineTo(at(x + size, y + size)); p.LineTo(at(x, y + size));
        p.ClosePath(); p.Fill();
    }

    /// <summary>
    /// Strokes the open polyline a-b-c in the current stroke colour and width. The points are
    /// already in pixels, so callers pass the results of at.
    /// </summary>
    static void Chevron(Painter2D p, Vector2 a, Vector2 b, Vector2 c)
    {
        p.BeginPath();
        p.MoveTo(a); p.LineTo(b); p.LineTo(c);
        p.Stroke();
    }

    // The flying status: a wing pair over a small stem.
    void DrawFlying(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // Two quadratic wings meet at (24, 25), where the stem starts and a filled dot covers the
        // joint. The line here is slightly heavier than the usual 3 units.
        Color color = active ? FlyingColor : NotYetColor;
        p.strokeColor = color;
        p.lineWidth = Mathf.Max(1.5f, 3.2f * k);
        p.BeginPath();
        p.MoveTo(at(3f, 29f));
        p.QuadraticCurveTo(at(12f, 9f), at(24f, 25f));
        p.QuadraticCurveTo(at(36f, 9f), at(45f, 29f));
        p.Stroke();
        Line(p, at(24f, 25f), at(24f, 39f));
        Circle(p, at(24f, 25f), 3f * k, color);
    }

    // The cloaked status: an eye crossed through.
    void DrawCloaked(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // revealed takes precedence over active, then active chooses between the cloaked colour
        // and grey.
        Color color = revealed ? RevealedColor : (active ? CloakedColor : NotYetColor);
        p.strokeColor = color;
        p.lineWidth = Mathf.Max(1.4f, 2.5f * k);
        p.BeginPath();
        p.MoveTo(at(4f, 24f));
        p.QuadraticCurveTo(at(24f, 6f), at(44f, 24f));
        p.QuadraticCurveTo(at(24f, 42f), at(4f, 24f));
        p.ClosePath();
        p.Stroke();
        // Revealed: the iris goes solid red and the strikethrough is dropped.
        Circle(p, at(24f, 24f), 6f * k, new Color(color.r, color.g, color.b, revealed ? 0.9f : 0.55f));
        if (!revealed)
        {
            // The strikethrough wears the card's own backdrop on a wider stroke so it reads as erasing
            // the lines underneath it, then the status colour sits on top of that.
            p.strokeColor = backdrop;
            // The backdrop band is 8k wide with no minimum. At k = 1 it is 8 units against the
            // 3.2-unit coloured line drawn over it, leaving 2.4 units of backdrop on each side.
            p.lineWidth = 8f * k;
            Line(p, at(9f, 41f), at(40f, 7f));
            p.strokeColor = color;
            p.lineWidth = Mathf.Max(1.6f, 3.2f * k);
            Line(p, at(9f, 41f), at(40f, 7f));
        }
    }

    // The detector status: a radar — two rings, a filled sweep wedge behind a centre stick,
    // and a small detected dot.
    void DrawDetector(Painter2D p, Func<float, float, Vector2> at, float k)
    {
        // The outer ring is drawn in the full colour; the inner ring is thinner and at 60% alpha.
        // Like the other status kinds that honour active, it greys out when active is false.
        Color color = active ? DetectorColor : NotYetColor;
        p.strokeColor = color;
        p.lineWidth = Mathf.Max(1.4f, 2.5f * k);
        CircleOutline(p, at(24f, 24f), 18f * k);
        p.strokeColor = new Color(color.r, color.g, color.b, 0.6f);
        p.lineWidth = Mathf.Max(1f, 1.5f * k);
        CircleOutline(p, at(24f, 24f), 9f * k);
        p.fillColor = new Color(color.r, color.g, color.b, 0.45f);
        p.BeginPath();
        p.MoveTo(at(24f, 24f));
        for (int i = 0; i <= 6; i++)
        {
            // The wedge runs from -90° (straight up) to -29.4° in six steps of about 10.1°, fanned
            // from the centre out to radius 18 to match the outer ring. The stick is then drawn up
            // along the wedge's starting edge.
            float a = Mathf.Lerp(-90f, -29.4f, i / 6f) * Mathf.Deg2Rad;
            p.LineTo(at(24f + Mathf.Cos(a) * 18f, 24f + Mathf.Sin(a) * 18f));
        }
        p.ClosePath();
        p.Fill();
        p.strokeColor = color;
        p.lineWidth = Mathf.Max(1.3f, 2.2f * k);
        Line(p, at(24f, 24f), at(24f, 6f));
        Circle(p, at(33f, 31f), 3.2f * k, color);
    }

    static void Line(Painter2D p, Vector2 a, Vector2 b)
    {
        // Each call begins a fresh path, so successive lines never join. Colour and width come
        // from the painter's current state.
        p.BeginPath();
        p.MoveTo(a);
        p.LineTo(b);
        p.Stroke();
    }

    /// <summary>
    /// Strokes only; the default colour is never applied to the painter.
    /// </summary>
    static void CircleOutline(Painter2D p, Vector2 center, float radius) => Ring(p, center, radius, false, default);

    /// <summary>
    /// Sets the painter's fill colour to fill, so any later fill in the same draw that doesn't set
    /// its own colour inherits it.
    /// </summary>
    static void Circle(Painter2D p, Vector2 center, float radius, Color fill) => Ring(p, center, radius, true, fill);

    static void Ring(Painter2D p, Vector2 center, float radius, bool filled, Color fill)
    {
        p.BeginPath();
        // Approximates a circle with 28 straight segments of about 12.9° each. The last point
        // repeats the first before ClosePath. center is already in pixels and radius is expected
        // pre-scaled by k.
        const int segments = 28;
        for (int i = 0; i <= segments; i++)
        {
            float a = i * Mathf.PI * 2f / segments;
            Vector2 o = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            if (i == 0) p.MoveTo(o); else p.LineTo(o);
        }
        p.ClosePath();
        if (filled)
        {
            p.fillColor = fill;
            p.Fill();
        }
        else p.Stroke();
    }
}
