/*
 * Draws a two-ring radial menu on a UIElements HUD, turns pointer positions into a selection
 * index, and tracks a budget of three pings per ten seconds. The constructor builds every element
 * once, hidden. Show places the wheel at the cursor, clamped to the parent, clears the selection
 * and redraws it. UpdatePointer then measures the cursor's distance and angle from the stored
 * centre and maps them to a ping (0-7), an order (8-15), cancel or nothing. ApplyLook pushes that
 * state into the icons, the labels and the Board child, which paints the wedges. RecordSent,
 * PingsLeft, SecondsUntilNext and CanSendSelection all share one pruned list of timestamps.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

// Hold key to open a radial menu, release to send
// ------------------------------------------------
// Inner ring (8 wedges, solid): pings for your team.
// Outer ring (8 wedges, faded amber): orders for computer teammates.
// The middle circle is "cancel".

// Pointer-driven UIElements menu: Show opens it at the cursor, UpdatePointer tracks the cursor each frame, and release sends whatever wedge is under it.
public class PingWheel
{
    // Geometry, all in panel pixels (the panel is 1:1 with screen pixels at scale 1).
    const float WheelSize = 480f;
    /// <summary>
    /// Distances from the centre fall into bands: under 44 is cancel, 44-58 is dead, 58-150 is the
    /// inner ring, 150-158 is a gap, 158-234 is the outer ring, and 234 or more is nothing. Board
    /// draws the wedges from these same constants, so the hit areas match what is drawn.
    /// </summary>
    const float CancelRadius = 44f;
    const float DeadRadius = 58f;
    const float InnerEdge = 150f;
    const float OuterStart = 158f;
    const float OuterEdge = 234f;
    /// <summary>
    /// Icon centres sit inside their bands: 104 lies between 58 and 150, and 196 between 158 and
    /// 234.
    /// </summary>
    const float InnerIconRadius = 104f;
    const float OuterIconRadius = 196f;
    public const float HoldSeconds = 0.2f;
    /// <summary>
    /// Both sentinels are negative, so a real wedge can be tested with the range check
    /// 0..WedgeCount-1, as CanSendSelection and ApplyLook do.
    /// </summary>
    public const int CancelSelection = -2;
    public const int NoSelection = -1;
    /// <summary>
    /// Indices 0-7 are the inner ring and 8-15 the outer ring. For both, index % 8 gives the kind
    /// and the wedge direction.
    /// </summary>
    public const int WedgeCount = 16;

    // Rate limit: at most PingMaxPerWindow pings in any PingWindowSeconds.
    const float PingWindowSeconds = 10f;
    const int PingMaxPerWindow = 3;

    readonly VisualElement root;
    readonly Board board;
    readonly PingIcon[] icons = new PingIcon[WedgeCount];
    readonly VisualElement cancelCircle;
    readonly Label status;
    readonly Label hoverName;
    readonly Label hint;

    public bool IsShown { get; private set; }

    /// <summary>
    /// Holds the clamped centre, not the raw cursor point, so UpdatePointer measures from where the
    /// wheel is actually drawn.
    /// </summary>
    Vector2 centerPanel;
    int selection = NoSelection;
    /// <summary>
    /// Holds PingsLeft &gt; 0 from the last Show or ApplyLook, and drives the greyed look and
    /// Board.CanSend.
    /// </summary>
    bool canSend;

    public PingWheel(VisualElement hudRoot)
    {
        root = new VisualElement();
        root.style.position = Position.Absolute;
        // Fixed-size square; Show recentres it on the cursor.
        root.style.width = root.style.height = WheelSize;
        root.pickingMode = PickingMode.Ignore;
        root.style.display = DisplayStyle.None;

        var backdrop = new VisualElement();
        backdrop.style.position = Position.Absolute;
        // The backdrop is inset 2 px on each side and rounded by half its 476 px width, which
        // makes a circle whose 2 px border stays inside the 480 px root.
        backdrop.style.left = backdrop.style.top = 2;
        backdrop.style.width = backdrop.style.height = WheelSize - 4;
        SetRadius(backdrop, (WheelSize - 4) * 0.5f);
        backdrop.style.backgroundColor = new Color(0.02f, 0.05f, 0.09f, 0.78f);
        SetBorder(backdrop, 2f, new Color(0.88f, 0.6f, 0.2f, 0.9f));
        backdrop.pickingMode = PickingMode.Ignore;
        root.Add(backdrop);

        board = new Board();
        root.Add(board);

        for (int i = 0; i < WedgeCount; i++)
        {
            int kind = i % 8;
            float angle = kind * (Mathf.PI / 4f);
            bool inner = i < 8;
            float radius = inner ? InnerIconRadius : OuterIconRadius;
            float size = inner ? 40f : 34f;
            // The glyph depends only on i % 8, so inner icon 3 and outer icon 11 show the same
            // glyph.
            icons[i] = new PingIcon(PingIcon.GlyphOf((PingKind)(byte)kind), size, Color.white, inner);
            icons[i].style.position = Position.Absolute;
            // Sin on x and minus Cos on y put angle 0 at the top and run clockwise in top-down
            // panel space. For example, inner icon 0 gets left 240 - 20 = 220 and top 240 - 104 -
            // 20 = 116, while kind 2 (90 degrees) lands to the right of centre.
            icons[i].style.left = WheelSize * 0.5f + Mathf.Sin(angle) * radius - size * 0.5f;
            icons[i].style.top = WheelSize * 0.5f - Mathf.Cos(angle) * radius - size * 0.5f;
            root.Add(icons[i]);
        }

        cancelCircle = new VisualElement();
        cancelCircle.style.position = Position.Absolute;
        // Centred in the wheel: 196 + 88 / 2 = 240.
        cancelCircle.style.width = cancelCircle.style.height = 88f;
        cancelCircle.style.left = cancelCircle.style.top = OuterIconRadius;
        cancelCircle.style.alignItems = Align.Center;
        cancelCircle.style.justifyContent = Justify.Center;
        SetRadius(cancelCircle, CancelRadius);
        cancelCircle.pickingMode = PickingMode.Ignore;
        cancelCircle.Add(new PingIcon(PingIcon.Glyph.Cancel, 34f, new Color(1f, 0.45f, 0.45f), false));
        root.Add(cancelCircle);

        hoverName = MakeLabel(13, Color.white, FontStyle.Bold);
        // The labels stack inside the 480 px box: hint at the top edge, hoverName at 288 just
        // below the cancel circle (which ends at 284), and status at 468.
        hoverName.style.top = OuterIconRadius + 92;
        hint = MakeLabel(11, new Color(0.75f, 0.94f, 1f), FontStyle.Normal);
        hint.style.top = 0;
        status = MakeLabel(12, Color.white, FontStyle.Normal);
        status.style.top = 468f;

        hudRoot.Add(root);
    }

    /// <summary>
    /// Each label spans the full wheel width with centred text, so callers only set its top offset.
    /// </summary>
    Label MakeLabel(int size, Color color, FontStyle weight)
    {
        var l = new Label("");
        l.style.position = Position.Absolute;
        l.style.left = 0;
        l.style.width = WheelSize;
        l.style.unityTextAlign = TextAnchor.UpperCenter;
        l.style.fontSize = size;
        l.style.unityFontStyleAndWeight = weight;
        l.style.color = color;
        l.pickingMode = PickingMode.Ignore;
        root.Add(l);
        return l;
    }

    static void SetRadius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r;
        e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r;
        e.style.borderBottomRightRadius = r;
    }

    static void SetBorder(VisualElement e, float width, Color color)
    {
        e.style.borderTopWidth = width;
        e.style.borderBottomWidth = width;
        e.style.borderLeftWidth = width;
        e.style.borderRightWidth = width;
        e.style.borderTopColor = color;
        e.style.borderBottomColor = color;
        e.style.borderLeftColor = color;
        e.style.borderRightColor = color;
    }

    // The ten-second window. Sent pings are remembered by timestamp, so several can be outstanding at once.
    void Prune(float now) { sentTimes.RemoveAll(t => now - t >= PingWindowSeconds); }
    /// <summary>
    /// Stores the send times in the caller's time base. Prune drops entries 10 s old or older, so a
    /// ping sent at 2 stops counting at now = 12.
    /// </summary>
    readonly System.Collections.Generic.List<float> sentTimes = new System.Collections.Generic.List<float>();

    public int PingsLeft(float now)
    {
        Prune(now);
        // Max keeps the result at zero even if more than three entries exist, because RecordSent
        // adds an entry without checking the limit.
        return Mathf.Max(0, PingMaxPerWindow - sentTimes.Count);
    }

    public float SecondsUntilNext(float now)
    {
        Prune(now);
        // Below the limit a ping is available now. At or above it, the wait lasts until the oldest
        // entry ages out.
        if (sentTimes.Count < PingMaxPerWindow) return 0f;
        float oldest = float.MaxValue;
        foreach (float t in sentTimes) if (t < oldest) oldest = t;
        // Example: pings at 2, 5 and 7 with now at 8 give oldest = 2 and a wait of 10 - 6 = 4 s.
        return Mathf.Max(0f, PingWindowSeconds - (now - oldest));
    }

    // Recorded at send time, whether or not the ping arrives.
    public void RecordSent(float now)
    {
        Prune(now);
        sentTimes.Add(now);
    }
    
    // screenPos is in Screen.mousePosition terms (bottom-left origin). The parent HUD may use any panel scale, so we convert rather than assume 1:1.
    public void Show(Vector2 screenPos, float now)
    {
        // With no panel there is nothing to convert coordinates against, so the wheel stays hidden
        // and IsShown keeps its old value.
        if (root.panel == null) return;

        // Screen y is flipped to a top-left origin before ScreenToPanel, the same conversion
        // UpdatePointer uses.
        centerPanel = RuntimePanelUtils.ScreenToPanel(
            root.panel, new Vector2(screenPos.x, Screen.height - screenPos.y));

        // Keep it on screen near the viewport edges, measured against the parent's size.
        var parent = root.parent;
        float pw = parent != null ? parent.resolvedStyle.width : 0f;
        float ph = parent != null ? parent.resolvedStyle.height : 0f;
        Vector2 clamped = centerPanel;
        // Clamping happens only when the parent is larger than the wheel in both directions.
        // Example: with a 1920 px wide parent and cursor x = 100, the centre x becomes 240 and the
        // left edge sits at 0.
        if (pw > WheelSize && ph > WheelSize)
        {
            clamped.x = Mathf.Clamp(clamped.x, WheelSize * 0.5f, pw - WheelSize * 0.5f);
            clamped.y = Mathf.Clamp(clamped.y, WheelSize * 0.5f, ph - WheelSize * 0.5f);
        }
        centerPanel = clamped;

        root.style.left = clamped.x - WheelSize * 0.5f;
        root.style.top = clamped.y - WheelSize * 0.5f;

        root.style.display = DisplayStyle.Flex;
        root.BringToFront();
        IsShown = true;
        // Each opening starts with no selection, so CanSendSelection stays false until
        // UpdatePointer finds a wedge.
        selection = NoSelection;
        canSend = PingsLeft(now) > 0;
        ApplyLook(now);
    }

    public void Hide()
    {
        // Hide leaves the selection untouched; the next Show resets it.
        IsShown = false;
        root.style.display = DisplayStyle.None;
    }

    // Returns the index under the cursor: a ping kind 0-7, an order kind+8 (8-15), CancelSelection, or NoSelection.
    public int UpdatePointer(Vector2 screenPos, float now)
    {
        // When the wheel is hidden or detached, this returns NoSelection without changing the
        // stored selection.
        if (!IsShown || root.panel == null) return NoSelection;
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        Vector2 d = panel - centerPanel;
        float dist = d.magnitude;

        int hit;
        // Bands are tested from the innermost out. The dead zone, the ring gap and everything past
        // OuterEdge all give NoSelection.
        if (dist < CancelRadius) hit = CancelSelection;
        else if (dist < DeadRadius || (dist >= InnerEdge && dist < OuterStart) || dist >= OuterEdge) hit = NoSelection;
        else
        {
            // Up is 0 and clockwise is positive.
            float a = Mathf.Atan2(d.x, -d.y);
            // Atan2 returns -pi..pi, and adding a full turn maps that to 0..2pi. A pointer
            // straight left, d = (-100, 0), becomes 3pi/2.
            if (a < 0f) a += Mathf.PI * 2f;
            // Rounding to the nearest 45 degrees gives each wedge 22.5 degrees either side of its
            // centre. Angles just under 2pi round to 8, which % 8 folds back to 0. Example: d =
            // (50, -50) is 70.7 px out at pi/4, so it selects inner wedge 1; the left-pointing
            // case gives wedge 6.
            int wedge = Mathf.RoundToInt(a / (Mathf.PI / 4f)) % 8;
            // Outer wedges are offset by 8, which matches the ring * 8 + i index that Board
            // compares against.
            hit = dist < InnerEdge ? wedge : 8 + wedge;
        }

        // The look, including the status countdown, is rebuilt only when the hit changes, not on
        // every call.
        if (hit != selection) { selection = hit; ApplyLook(now); }
        return selection;
    }

    /// <summary>
    /// This checks the budget when called instead of reading canSend, so a timestamp that expired
    /// since the last redraw counts again.
    /// </summary>
    public bool CanSendSelection(float now) => selection >= 0 && selection < WedgeCount && PingsLeft(now) > 0;

    void ApplyLook(float now)
    {
        int pingsLeft = PingsLeft(now);
        canSend = pingsLeft > 0;
        board.Selected = selection;
        board.CanSend = canSend;
        // Board draws through generateVisualContent, so it must be marked dirty after its fields
        // change, or it keeps the old highlight.
        board.MarkDirtyRepaint();

        for (int i = 0; i < WedgeCount; i++)
        {
            bool selected = i == selection;
            bool order = i >= 8;
            // With no pings left every icon is grey; otherwise orders are amber and pings white.
            // The selected icon turns white only while sending is possible.
            Color tint = !canSend
                ? new Color(0.5f, 0.55f, 0.6f)
                : (order ? new Color(1f, 0.84f, 0.5f) : Color.white);
            icons[i].Set(PingIcon.GlyphOf((PingKind)(byte)(i % 8)), selected && canSend ? Color.white : tint,
                false, !order && canSend);
        }

        bool onCancel = selection == CancelSelection;
        cancelCircle.style.backgroundColor = onCancel
            ? new Color(0.45f, 0.12f, 0.12f, 0.95f)
            : new Color(0.12f, 0.05f, 0.05f, 0.85f);
        SetBorder(cancelCircle, 2f, onCancel ? new Color(1f, 0.5f, 0.5f) : new Color(0.8f, 0.3f, 0.3f, 0.8f));

        if (selection >= 0 && selection < WedgeCount)
        {
            int kind = selection % 8;
            bool order = selection >= 8;
            // Names, PingHints and OrderHints are all indexed by kind, so each array must keep
            // eight entries in wedge order.
            hoverName.text = order ? "Order: " + Names[kind] : Names[kind];
            hint.text = order
                ? OrderHints[kind] + " (an order for computer teammates)"
                : PingHints[kind] + " (a ping for your team)";
            hint.style.color = order ? new Color(1f, 0.84f, 0.5f) : new Color(0.75f, 0.94f, 1f);
        }
        else
        {
            hoverName.text = onCancel ? "Cancel" : "";
            hint.text = onCancel ? "" : "Inner ring: pings for your team. Outer ring: orders for computer teammates.";
            hint.style.color = new Color(0.75f, 0.94f, 1f);
        }

        if (canSend)
        {
            status.text = $"{pingsLeft} of {PingMaxPerWindow} pings ready";
            status.style.color = new Color(0.75f, 0.94f, 1f);
        }
        else
        {
            // The wait is rounded up to whole seconds, so 3.2 s left shows as 4s.
            status.text = $"No pings left - next in {Mathf.CeilToInt(SecondsUntilNext(now))}s";
            status.style.color = new Color(1f, 0.6f, 0.4f);
        }
    }

    static readonly string[] Names =
        { "Attack", "Defend", "Flying", "Bits", "Tier up", "Cloaked", "Wipe", "Danger" };
    static readonly string[] PingHints =
        { "Push here", "Hold here", "Heavy units here", "Need bits",
          "Tier up", "Cloaked enemies here", "Wipe incoming", "Careful here" };
    static readonly string[] OrderHints =
        { "Computers buy damage units", "Computers buy sturdy units", "Computers buy front-line units",
          "Computers buy their next bit miner", "Computers start saving for a tier",
          "Computers get detection", "Computers hold their wipe, then push", "Computers spend all on sturdy units" };

    /// <summary>
    /// Paints the sixteen wedges behind the icons. ApplyLook writes Selected and CanSend, and Draw
    /// reads them on the next repaint.
    /// </summary>
    class Board : VisualElement
    {
        public int Selected = NoSelection;
        public bool CanSend = true;

        public Board()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            // Board stretches to fill root, so its contentRect centre matches the 240, 240 centre
            // used for the icons and for hit testing.
            style.left = style.top = style.right = style.bottom = 0;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            Vector2 c = new Vector2(contentRect.width * 0.5f, contentRect.height * 0.5f);
            Painter2D p = ctx.painter2D;
            p.lineWidth = 1.5f;

            for (int ring = 0; ring < 2; ring++)
            {
                float inner = ring == 0 ? PingWheel.DeadRadius : PingWheel.OuterStart;
                float outer = ring == 0 ? PingWheel.InnerEdge : PingWheel.OuterEdge;
                for (int i = 0; i < 8; i++)
                {
                    // This uses the same numbering as UpdatePointer, so ring 1, wedge 3 lights up
                    // for selection 11.
                    bool selected = Selected == ring * 8 + i;
                    // Alternate wedge shades so the 8 divisions read - the pie chart look
                    bool alt = i % 2 == 0;
                    Color fill = ring == 0
                        ? (selected ? new Color(0.14f, 0.46f, 0.66f, 0.96f)
                                    : (alt ? new Color(0.06f, 0.16f, 0.26f, 0.92f) : new Color(0.09f, 0.22f, 0.34f, 0.92f)))
                        : (selected ? new Color(0.72f, 0.46f, 0.08f, 0.96f)
                                    : (alt ? new Color(0.2f, 0.13f, 0.05f, 0.92f) : new Color(0.28f, 0.18f, 0.07f, 0.92f)));
                    // When nothing can be sent, a selected wedge turns grey, replacing either
                    // ring's highlight colour.
                    if (selected && !CanSend) fill = new Color(0.25f, 0.27f, 0.3f, 0.95f);

                    // Wedge i is centred on i * 45 degrees, with a sliver shaved off each end so the divisions get a visible gap.
                    float a0 = (i - 0.5f) * (Mathf.PI / 4f) + 0.02f;
                    float a1 = (i + 0.5f) * (Mathf.PI / 4f) - 0.02f;
                    // Painter2D measures angles from +X with Y pointing down, so a quarter turn is taken off to put 0 at the top.
                    float p0 = a0 - Mathf.PI * 0.5f, p1 = a1 - Mathf.PI * 0.5f;

                    p.BeginPath();
                    // The path runs clockwise along the outer arc, straight in to the inner radius
                    // at the end angle, then counter-clockwise back along the inner arc. ClosePath
                    // adds the second radial edge, and Fill and Stroke both reuse this path.
                    p.Arc(c, outer, Angle.Radians(p0), Angle.Radians(p1), ArcDirection.Clockwise);
                    p.LineTo(c + new Vector2(Mathf.Cos(p1), Mathf.Sin(p1)) * inner);
                    p.Arc(c, inner, Angle.Radians(p1), Angle.Radians(p0), ArcDirection.CounterClockwise);
                    p.ClosePath();
                    p.fillColor = fill;
                    p.Fill();
                    p.strokeColor = ring == 0
                        ? new Color(0.27f, 0.59f, 0.86f, selected ? 1f : 0.7f)
                        : new Color(0.88f, 0.6f, 0.2f, selected ? 1f : 0.7f);
                    p.Stroke();
                }
            }
        }

    }
}
