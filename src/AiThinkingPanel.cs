/*
 * Builds a draggable UI Toolkit window on a HUD that shows, for two AI seats in a replay, what
 * each last observed and bought. The constructor builds a compact and an expanded layout for both
 * seats once, and ApplyMode only swaps which box is displayed, so switching modes never rebuilds
 * labels. SetData loads a thought file and indexes its feature names, and SetShown positions and
 * reveals the window. Tick is then called every drawn frame: it fetches each seat's latest look
 * and rewrites text only when that look changes. Window position and mode persist through
 * PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The replay window that explains an AI as it plays.
/// </summary>
/// <remarks>
/// Two sizes, because there are two questions. Compact is what the game is doing and what it just
/// bought. Expanded is what it knows and where it is uncertain.
/// </remarks>

public class AiThinkingPanel
{
    /// <summary>
    /// Number of recent decisions listed per seat in the expanded layout; the newest one also fills
    /// the compact layout's second line.
    /// </summary>
    const int DecisionLines = 3;
    const int KnowLines = 7;
    /// <summary>
    /// The compact layout is wider than the expanded one, and Place and KeepOnScreen use these
    /// constants rather than a measured width.
    /// </summary>
    const float CompactWidth = 380f;
    const float ExpandedWidth = 300f;
    const float Margin = 8f;
    /// <summary>
    /// The position keys are written only when a drag ends; the mode key is written on every
    /// toggle.
    /// </summary>
    const string PrefX = "cs_ai_window_x";
    const string PrefY = "cs_ai_window_y";
    const string PrefExpanded = "cs_ai_window_expanded";

    static readonly Color PanelBack = new Color(0.04f, 0.08f, 0.13f, 0.94f);
    static readonly Color TitleBack = new Color(0.07f, 0.11f, 0.17f, 1f);
    static readonly Color Edge = new Color(0.25f, 0.55f, 0.85f);
    static readonly Color Heading = new Color(0.47f, 0.75f, 1f);
    static readonly Color Muted = new Color(0.62f, 0.72f, 0.82f);
    static readonly Color Ink = new Color(0.90f, 0.94f, 0.98f);
    static readonly Color Fresh = new Color(0.31f, 0.82f, 0.65f);

    /// <summary>
    /// The order must match the values array built in Tick (air, antiAir, swarm, armored) and the
    /// four-slot fills and values arrays in Side.
    /// </summary>
    static readonly string[] BarNames = { "Flying", "Can hit air", "Swarm", "Armored" };

    readonly VisualElement hud;
    readonly VisualElement root;
    readonly VisualElement compactBox;
    readonly VisualElement expandedBox;
    readonly Button modeButton;

    /// <summary>
    /// While this is null, Visible is false and Tick returns at once.
    /// </summary>
    AiThoughtFile data;
    bool shown;
    bool expanded;
    /// <summary>
    /// Set by the first Place call, so the saved or default position is loaded once and later shows
    /// keep the current position.
    /// </summary>
    bool placed;
    /// <summary>
    /// Window position in the parent's local coordinates; these fields are what gets written to
    /// root.style.left and top.
    /// </summary>
    float left;
    float top;
    bool dragging;
    /// <summary>
    /// Offset from the window's top-left corner to the pointer at drag start, so the window does
    /// not jump under the cursor.
    /// </summary>
    Vector2 grab;

    /// <summary>
    /// Index 0 holds seat 0 (AI A) and index 1 holds seat 3 (AI B), as set in the constructor.
    /// </summary>
    readonly Side[] sides = new Side[2];

    /// <summary>Raised when the player closes the window.</summary>
    public Action OnClose;

    /// <summary>
    /// Holds one seat's labels for both layouts, plus the tick of the look last drawn for it.
    /// </summary>
    class Side
    {
        /// <summary>
        /// The seat number passed to AiThoughtsIO and tested against 0 to pick A or B and raceA or
        /// raceB.
        /// </summary>
        public int seat;
        public Label compactHead;
        public Label compactLast;
        public Label title;
        public Label summary;
        public Label army;
        public Label situation;
        public Label knowTitle;
        public Label compactKnow;
        /// <summary>
        /// Tick redraws only when the fetched look's tick differs from this. Code that needs a full
        /// redraw resets it to -2. Tick itself stores -1 when the seat has no look yet.
        /// </summary>
        public int stamp = -2;
        public Label[] know = new Label[KnowLines];
        /// <summary>
        /// Four bars, one per BarNames entry.
        /// </summary>
        public VisualElement[] fills = new VisualElement[4];
        public Label[] values = new Label[4];
        public Label[] decisions = new Label[DecisionLines];
    }

    public VisualElement Element => root;
    public bool Visible => shown && data != null;

    public AiThinkingPanel(VisualElement hudRoot)
    {
        hud = hudRoot;
        // Read before ApplyMode runs at the end of the constructor, so the saved mode sets the
        // initial width and visible box.
        expanded = PlayerPrefs.GetInt(PrefExpanded, 0) == 1;

        root = new VisualElement();
        root.style.position = Position.Absolute;
        root.style.backgroundColor = PanelBack;
        SetBorder(root, 1, Edge);
        // Stays hidden until SetShown(true) is called with data loaded.
        root.style.display = DisplayStyle.None;

        var title = new VisualElement();
        title.style.flexDirection = FlexDirection.Row;
        title.style.alignItems = Align.Center;
        title.style.backgroundColor = TitleBack;
        title.style.paddingLeft = 8;
        title.style.paddingRight = 4;
        title.style.paddingTop = title.style.paddingBottom = 3;
        var titleLabel = Text("AI THINKING", 11, Heading, true);
        titleLabel.style.flexGrow = 1;
        titleLabel.tooltip = "Drag to move";
        title.Add(titleLabel);
        modeButton = SmallButton("Expand", ToggleMode);
        title.Add(modeButton);
        // Closing clears shown as well as hiding the window, so Tick stops re-displaying it;
        // OnClose then notifies the owner.
        title.Add(SmallButton("x", () => { SetShown(false); OnClose?.Invoke(); }));
        // Drag handlers sit on the title bar only; OnDragStart ignores presses on its buttons.
        title.RegisterCallback<PointerDownEvent>(OnDragStart);
        title.RegisterCallback<PointerMoveEvent>(OnDragMove);
        title.RegisterCallback<PointerUpEvent>(OnDragEnd);
        root.Add(title);

        compactBox = new VisualElement();
        expandedBox = new VisualElement();
        for (var seat = 0; seat < 2; seat++)
        {
            var s = new Side();
            // Loop index 0 maps to seat 0 and index 1 to seat 3.
            s.seat = seat == 0 ? 0 : 3;
            // Each call appends one box to its container, so both containers hold their children
            // in seat order.
            BuildCompact(s);
            BuildExpanded(s);
            sides[seat] = s;
        }
        root.Add(compactBox);
        root.Add(expandedBox);
        hudRoot.Add(root);
        // Sets the width, the visible box and the button caption from the loaded mode.
        ApplyMode();
    }

    void BuildCompact(Side s)
    {
        var box = new VisualElement();
        box.style.paddingLeft = box.style.paddingRight = 8;
        box.style.paddingTop = 4;
        box.style.paddingBottom = 4;
        box.style.borderBottomWidth = 1;
        // Thin divider between the two seats' blocks.
        box.style.borderBottomColor = new Color(0.10f, 0.17f, 0.25f);
        s.compactHead = Text("", 12, Ink, false);
        s.compactLast = Text("", 12, Muted, false);
        s.compactLast.style.whiteSpace = WhiteSpace.Normal;
        s.compactKnow = Text("", 12, Muted, false);
        s.compactKnow.style.whiteSpace = WhiteSpace.Normal;
        s.compactKnow.style.borderLeftWidth = 2;
        s.compactKnow.style.borderLeftColor = Fresh;
        s.compactKnow.style.paddingLeft = 6;
        s.compactKnow.style.marginTop = 2;
        box.Add(s.compactHead);
        box.Add(s.compactLast);
        box.Add(s.compactKnow);
        compactBox.Add(box);
    }

    void BuildExpanded(Side s)
    {
        var box = new VisualElement();
        box.style.paddingLeft = box.style.paddingRight = 8;
        box.style.paddingTop = 6;
        box.style.paddingBottom = 6;
        box.style.borderBottomWidth = 1;
        box.style.borderBottomColor = new Color(0.10f, 0.17f, 0.25f);

        s.title = Text("", 11, Heading, true);
        s.title.style.marginBottom = 4;
        box.Add(s.title);

        // One row per bar: a fixed 78-wide name, a track that takes the remaining width, and a
        // 36-wide right-aligned percentage.
        for (var i = 0; i < 4; i++)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 2;
            var label = Text(BarNames[i], 12, Muted, false);
            label.style.width = 78;
            var track = new VisualElement();
            track.style.flexGrow = 1;
            track.style.height = 6;
            track.style.backgroundColor = new Color(0.04f, 0.07f, 0.11f);
            SetBorder(track, 1, new Color(0.16f, 0.29f, 0.41f));
            s.fills[i] = new VisualElement();
            // The fill ignores the pointer. Tick sets its width as a percentage of the track, and
            // its height always fills the track.
            s.fills[i].pickingMode = PickingMode.Ignore;
            s.fills[i].style.height = Length.Percent(100);
            s.fills[i].style.backgroundColor = new Color(0.29f, 0.64f, 1f);
            track.Add(s.fills[i]);
            s.values[i] = Text("", 12, Ink, false);
            s.values[i].style.width = 36;
            s.values[i].style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(label);
            row.Add(track);
            row.Add(s.values[i]);
            box.Add(row);
        }

        s.summary = Text("", 12, Muted, false);
        s.summary.style.marginTop = 5;
        box.Add(s.summary);
        s.army = Text("", 12, Muted, false);
        s.army.style.marginTop = 1;
        box.Add(s.army);
        s.situation = Text("", 12, Muted, false);
        s.situation.style.marginTop = 1;
        box.Add(s.situation);

        // Static heading; Tick never changes or clears it, even when the seat has not looked yet.
        s.knowTitle = Text("WHAT I KNOW ABOUT THEM", 11, Heading, true);
        s.knowTitle.style.marginTop = 8;
        s.knowTitle.style.marginBottom = 2;
        box.Add(s.knowTitle);
        for (var i = 0; i < KnowLines; i++)
        {
            s.know[i] = Text("", 12, Ink, false);
            s.know[i].style.whiteSpace = WhiteSpace.Normal;
            s.know[i].style.marginTop = 2;
            s.know[i].style.borderLeftWidth = 2;
            s.know[i].style.borderLeftColor = Fresh;
            s.know[i].style.paddingLeft = 6;
            box.Add(s.know[i]);
        }

        for (var i = 0; i < DecisionLines; i++)
        {
            s.decisions[i] = Text("", 12, Ink, false);
            s.decisions[i].style.whiteSpace = WhiteSpace.Normal;
            // The first decision line gets a larger gap to separate the list from the knowledge
            // lines above it.
            s.decisions[i].style.marginTop = i == 0 ? 5 : 2;
            box.Add(s.decisions[i]);
        }
        expandedBox.Add(box);
    }

    /// <summary>
    /// Every label ignores picking, so a press on the "AI THINKING" caption reaches the title bar's
    /// drag handlers. Spaced text is bold with letter spacing and is used for headings.
    /// </summary>
    static Label Text(string text, int size, Color color, bool spaced)
    {
        var label = new Label(text);
        label.style.fontSize = size;
        label.style.color = color;
        if (spaced) { label.style.letterSpacing = 2; label.style.unityFontStyleAndWeight = FontStyle.Bold; }
        label.pickingMode = PickingMode.Ignore;
        return label;
    }

    static Button SmallButton(string text, Action click)
    {
        var b = new Button(click);
        b.text = text;
        // Not focusable, so clicking it does not take keyboard focus from the game.
        b.focusable = false;
        b.style.fontSize = 12;
        b.style.height = 20;
        b.style.minWidth = 22;
        b.style.marginLeft = 4;
        b.style.marginRight = 0;
        b.style.marginTop = 0;
        b.style.marginBottom = 0;
        b.style.paddingLeft = b.style.paddingRight = 7;
        b.style.paddingTop = b.style.paddingBottom = 0;
        b.style.color = Ink;
        b.style.backgroundColor = new Color(0.05f, 0.09f, 0.14f);
        SetBorder(b, 1, new Color(0.24f, 0.56f, 0.84f));
        return b;
    }

    static void SetBorder(VisualElement e, float width, Color color)
    {
        // Applies the same width and colour to all four sides.
        e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = width;
        e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = color;
    }

    void ToggleMode()
    {
        expanded = !expanded;
        PlayerPrefs.SetInt(PrefExpanded, expanded ? 1 : 0);
        ApplyMode();
        // Forces the next Tick to rewrite every label of both seats.
        foreach (var s in sides) s.stamp = -2;
        // The widths differ (300 expanded, 380 compact), so switching to compact can push the
        // right edge past the HUD; clamping pulls it back.
        KeepOnScreen();
    }

    void ApplyMode()
    {
        root.style.width = expanded ? ExpandedWidth : CompactWidth;
        compactBox.style.display = expanded ? DisplayStyle.None : DisplayStyle.Flex;
        expandedBox.style.display = expanded ? DisplayStyle.Flex : DisplayStyle.None;
        modeButton.text = expanded ? "Compact" : "Expand";
    }

    /// <summary>
    /// Any resolved size not above 10, including NaN before the first layout pass, falls back to
    /// 1280 by 720.
    /// </summary>
    float HudWidth => hud.resolvedStyle.width > 10 ? hud.resolvedStyle.width : 1280;
    float HudHeight => hud.resolvedStyle.height > 10 ? hud.resolvedStyle.height : 720;

    /// <summary>
    /// The first call uses the saved position if one exists. Otherwise it docks top-right: in
    /// compact mode on a 1280-wide HUD, left = 1280 - 380 - 8 = 892 and top = 68. Every call then
    /// clamps.
    /// </summary>
    void Place()
    {
        if (!placed)
        {
            placed = true;
            var width = expanded ? ExpandedWidth : CompactWidth;
            left = PlayerPrefs.HasKey(PrefX) ? PlayerPrefs.GetFloat(PrefX) : HudWidth - width - Margin;
            top = PlayerPrefs.HasKey(PrefY) ? PlayerPrefs.GetFloat(PrefY) : 68;
        }
        KeepOnScreen();
    }

    void KeepOnScreen()
    {
        var width = expanded ? ExpandedWidth : CompactWidth;
        // Uses 120 as the window height until layout gives a real one.
        var height = root.resolvedStyle.height > 10 ? root.resolvedStyle.height : 120;
        // Keeps left in 0 to HudWidth - width; the Max keeps that range valid when the window is
        // wider than the HUD.
        left = Mathf.Clamp(left, 0, Mathf.Max(0, HudWidth - width));
        // Keeps the bottom edge inside the HUD. With height 120 on a 720 HUD, top is at most 600.
        // A window 800 tall is capped at 716 by the Min, so top can still range from 0 to 4.
        top = Mathf.Clamp(top, 0, Mathf.Max(0, HudHeight - Mathf.Min(height, HudHeight - 4)));
        root.style.left = left;
        root.style.top = top;
    }

    void OnDragStart(PointerDownEvent e)
    {
        // Presses on the title buttons must not start a drag, or their clicks would be swallowed.
        if (e.target is Button) return;
        dragging = true;
        // Converts to the parent's local space, the same space as left and top.
        var local = root.parent.WorldToLocal(e.position);
        grab = new Vector2(local.x - left, local.y - top);
        ((VisualElement)e.currentTarget).CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    void OnDragMove(PointerMoveEvent e)
    {
        if (!dragging) return;
        var local = root.parent.WorldToLocal(e.position);
        // The new position keeps the grab offset, then KeepOnScreen clamps it.
        left = local.x - grab.x;
        top = local.y - grab.y;
        KeepOnScreen();
    }

    void OnDragEnd(PointerUpEvent e)
    {
        if (!dragging) return;
        dragging = false;
        ((VisualElement)e.currentTarget).ReleasePointer(e.pointerId);
        // Saved only on release, and the saved values are the clamped ones, so a fast drag does
        // not write prefs on every move.
        PlayerPrefs.SetFloat(PrefX, left);
        PlayerPrefs.SetFloat(PrefY, top);
    }

    /// <summary>
    /// Maps a feature name to its slot in each look's features array; with duplicate names, the
    /// last index wins.
    /// </summary>
    readonly Dictionary<string, int> featureIndex = new Dictionary<string, int>();

    public void SetData(AiThoughtFile file)
    {
        data = file;
        // Cleared first so names from a previous file cannot point into the new file's arrays.
        featureIndex.Clear();
        if (file != null && file.featureNames != null)
            for (var i = 0; i < file.featureNames.Length; i++) featureIndex[file.featureNames[i]] = i;
        foreach (var s in sides)
        {
            // Forces a full redraw on the next Tick, because the new file's looks may share tick
            // numbers with the old one's.
            s.stamp = -2;
            if (file != null)
                s.title.text = "AI " + (s.seat == 0 ? "A" : "B") + ": " + ((s.seat == 0 ? file.raceA : file.raceB).ToUpperInvariant());
        }
    }

    /// <summary>
    /// The shown flag is stored even when data is null; positioning and display happen only when
    /// both are set.
    /// </summary>
    public void SetShown(bool on)
    {
        shown = on;
        if (on && data != null)
        {
            Place();
            root.style.display = DisplayStyle.Flex;
        }
        else root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Changes only the display and leaves shown true, so the next Tick makes the window visible
    /// again.
    /// </summary>
    public void Hide() { root.style.display = DisplayStyle.None; }

    /// <summary>
    /// What this AI knows about the OTHER army.
    /// </summary>
    /// <remarks>
    /// These are its own inputs, read back.
    /// </remarks>
    void ShowKnowledge(Side s, AiLook look)
    {
        // F returns 0 for a name missing from the index or an index past the end of this look's
        // array.
        float F(string name) => featureIndex.TryGetValue(name, out var i) && i < look.features.Length ? look.features[i] : 0f;
        // P turns a 0 to 1 value into a whole percent, for example 0.42 becomes "42%".
        string P(string name) => Mathf.RoundToInt(F(name) * 100) + "%";

        // Uses killTimeEnemy as a marker that the knowledge features were recorded. Without it, or
        // with too short an array, one notice is shown and the other lines are cleared.
        if (!featureIndex.ContainsKey("killTimeEnemy") || look.features == null || look.features.Length <= featureIndex["killTimeEnemy"])
        {
            s.compactKnow.text = "";
            s.know[0].text = "(this replay was recorded before these were logged)";
            for (var i = 1; i < KnowLines; i++) s.know[i].text = "";
            return;
        }

        // The race name shown comes from the file's other seat, not from the features.
        var enemy = s.seat == 0 ? data.raceB : data.raceA;

        // Its best guess at the enemy race: strongest race-machinery activation.
        var bestRace = 0f;
        // Takes the highest of six enemyRace activations. Only above 0.3 is the race named; a peak
        // of 0.25 gives "not known yet".
        for (var i = 0; i < 6; i++) bestRace = Mathf.Max(bestRace, F("enemyRace" + i));
        var raceName = bestRace > 0.3f ? enemy : "not known yet";

        // Stored values are rescaled: hit ×20, rate ×4, armor ×4. For example, enemyHit 0.25 gives
        // 5 damage ("medium") and enemyRate 0.3 gives 1.2 per second ("steady").
        float eHit = F("enemyHit") * 20f, eRate = F("enemyRate") * 4f, eArmor = F("enemyArmor") * 4f;
        string hitWord = eHit < 3 ? "small" : eHit < 8 ? "medium" : "big";
        string rateWord = eRate >= 1.5f ? "fast" : eRate < 0.7f ? "slow" : "steady";
        // Any positive raw enemyHit counts as having seen the enemy; this gates the hits,
        // front-line, kill-time and compact lines.
        var seen = F("enemyHit") > 0;

        var tank = F("enemyTankShare");
        // A tank share of 45% or more adds the break-through advice.
        var tankText = tank >= 0.45f ? " (break through before reaching the rest)" : "";

        float up = F("enemyHealthUp") * 3f, upAtk = F("enemyAttackUp") * 3f, upArm = F("enemyArmorUp") * 3f;
        // Upgrade levels are rescaled ×3, to read out of III. A combined sum with the flavored
        // share of 0.05 or more counts as seen.
        var seenUpgrade = up + upAtk + upArm + F("enemyFlavored") >= 0.05f;
        var flavors = P("enemyFlavored") + " with a flavor";

        // Kill times are rescaled ×120 seconds, so 0.25 reads "30 s". Values of 119 or more read
        // "over 2 min".
        float mine = F("killTimeMine") * 120f, theirs = F("killTimeEnemy") * 120f;
        var mineText = mine >= 119 ? "over 2 min" : Mathf.RoundToInt(mine) + " s";
        var theirText = theirs >= 119 ? "over 2 min" : Mathf.RoundToInt(theirs) + " s";

        s.know[0].text = "Enemy race: " + raceName;
        s.know[1].text = seen ? "Their hits: " + hitWord + " and " + rateWord + " (" + eHit.ToString("0.0") + " damage, " + eRate.ToString("0.0") + " per second, armor " + eArmor.ToString("0.0") + ")" : "Their hits: nothing seen yet";
        s.know[2].text = seen ? "Their front line: " + P("enemyTankShare") + " tanks" + tankText : "Their front line: nothing seen yet";
        s.know[3].text = !seenUpgrade ? "Their upgrades: none seen" : "Their upgrades: Health " + up.ToString("0.0") + ", Attack " + upAtk.ToString("0.0") + ", Armor " + upArm.ToString("0.0") + " (of III), " + flavors;
        s.know[4].text = "One-shot units: " + P("enemyOneShot") + " of their army, " + P("myOneShotSpend") + " of my spending";
        s.know[5].text = seen ? "I need " + mineText + " to kill their army; they need " + theirText + " to kill mine" : "Kill times: nothing to compare yet";
        s.know[6].text = "I can shoot air: " + P("myAntiAir") + " of my army  |  flying: " + P("myFlying");

        // The compact knowledge line is blank until the enemy has been seen.
        s.compactKnow.text = seen ? "Vs " + enemy + ": front line " + P("enemyTankShare") + " tank  |  kill time " + mineText + " vs " + theirText : "";
    }

    /// <summary>Call at the replay's draw rate. Nothing heavier than writing a number.</summary>
    public void Tick(int replayTick)
    {
        if (!shown || data == null) return;
        // Re-asserted every frame, which undoes an earlier Hide.
        root.style.display = DisplayStyle.Flex;

        for (var i = 0; i < sides.Length; i++)
        {
            var s = sides[i];
            // A null look means this seat has no look at this replay tick yet.
            var look = AiThoughtsIO.Latest(data, s.seat, replayTick);
            var stamp = look == null ? -1 : look.tick;
            // When the look is the one already drawn, this frame costs only the lookup.
            if (stamp == s.stamp) continue;
            s.stamp = stamp;

            var describe = s.seat == 0 ? "A " + data.raceA : "B " + data.raceB;
            // Decisions are fetched only when a look exists, at most DecisionLines of them; the
            // first is shown as the compact layout's last purchase.
            var recent = look == null ? new List<string>() : AiThoughtsIO.RecentDecisions(data, s.seat, replayTick, DecisionLines);

            // Clears every line this seat writes, so nothing from a later look survives a seek
            // backwards.
            if (look == null)
            {
                s.compactHead.text = describe + "  |  has not looked yet";
                s.compactLast.text = "";
                for (var c = 0; c < 4; c++) { s.fills[c].style.width = Length.Percent(0); s.values[c].text = ""; }
                s.summary.text = "Has not looked yet.";
                s.army.text = s.situation.text = "";
                s.compactKnow.text = "";
                for (var k = 0; k < KnowLines; k++) s.know[k].text = "";
                for (var d = 0; d < DecisionLines; d++) s.decisions[d].text = "";
                continue;
            }

            // Signed percent: ahead 0.12 gives "+12%", -0.3 gives "-30%", and 0 gives "+0%".
            var fight = (look.ahead >= 0 ? "+" : "") + Mathf.RoundToInt(look.ahead * 100) + "%";
            var roles = "T" + Mathf.RoundToInt(look.roleTank * 100) + " D" + Mathf.RoundToInt(look.roleDamage * 100) + " S" + Mathf.RoundToInt(look.roleSupport * 100) + " C" + Mathf.RoundToInt(look.roleControl * 100);

            s.compactHead.text = describe + "  |  Fight " + fight + "  |  " + roles;
            s.compactLast.text = recent.Count > 0 ? recent[0] : "(nothing bought this look)";

            var values = new[] { look.air, look.antiAir, look.swarm, look.armored };
            for (var c = 0; c < 4; c++)
            {
                // Only the bar width is clamped: a value of 1.3 draws a full bar but still reads
                // "130%".
                s.fills[c].style.width = Length.Percent(Mathf.Clamp01(values[c]) * 100f);
                s.values[c].text = Mathf.RoundToInt(values[c] * 100) + "%";
            }

            // Cloaked and detector counts are printed as stored; bank is rounded and confidence is
            // shown as a percent.
            s.summary.text = "Cloaked " + look.cloaked + "  |  Detection " + look.detectors + "  |  Bank " + Mathf.RoundToInt(look.bank) + "  |  Sure " + Mathf.RoundToInt(look.conf * 100) + "%";
            s.army.text = "My army: Tank " + Mathf.RoundToInt(look.roleTank * 100) + "%  Damage " + Mathf.RoundToInt(look.roleDamage * 100) + "%  Support " + Mathf.RoundToInt(look.roleSupport * 100) + "%  Control " + Mathf.RoundToInt(look.roleControl * 100) + "%";
            s.situation.text = "Fight " + fight + "  |  Mini-bases: mine " + Mathf.RoundToInt(look.myMini * 100) + "%, enemy " + Mathf.RoundToInt(look.enemyMini * 100) + "%";
            ShowKnowledge(s, look);

            // Blanks the unused lines when fewer than DecisionLines decisions exist.
            for (var d = 0; d < DecisionLines; d++)
                s.decisions[d].text = d < recent.Count ? recent[d] : "";
        }
    }
}
