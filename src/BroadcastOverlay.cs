using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The broadcast chyron. A UIElements layer over the game view for the people watching
/// the stream: round, clock and wave timer, the gold and army leads, zone control, a
/// panel per team and a roll of notable events.
///
/// Everything it shows is read straight off the simulation's own components, every
/// quarter second.
/// </summary>
public class BroadcastOverlay
{
    readonly LockstepClient client;
    readonly VisualElement hudRoot;
    readonly VisualElement root;
    readonly Label roundValue, clockValue, waveValue;
    readonly Label leadText;
    readonly Label zonesText;
    readonly Label footer;
    readonly VisualElement barA, barB;
    readonly Label armyText;
    readonly VisualElement armyBarA, armyBarB;
    readonly VisualElement feed;                               // LIVE roll column

    // The race line: one tile per seat of each team, in that team's panel - so a
    // watcher can always tell who is playing what.
    class Row { public VisualElement Box, Tile, Dots, Wipe; public Label Tier, WipeLetter;
        public readonly VisualElement[] Dot = new VisualElement[3]; }
    /// <summary>
    /// These are indexed [team][slot]. BuildPanel fills them, and BuildRows and Read only restyle
    /// them.
    /// </summary>
    readonly Row[][] rows = { new Row[3], new Row[3] };
    float nextRead;
    string builtFor = "";

    // LIVE roll: notable events, newest at the bottom.
    class Notice { public VisualElement El; public float Born, Life; }
    readonly System.Collections.Generic.List<Notice> notices = new();
    /// <summary>
    /// These arrays are indexed by seat, team*3+slot: two teams of three give six entries.
    /// </summary>
    readonly int[] seenMiners = new int[6], seenTier = new int[6];
    readonly bool[] seenWipe = new bool[6], seatPrimed = new bool[6];

    class BarRow { public VisualElement Box, Fill; public Label Value; }
    readonly VisualElement[] pips = new VisualElement[10];
    /// <summary>
    /// The order here must match the captions in BuildPanel and the slot layout in Read's have
    /// array.
    /// </summary>
    readonly BarRow[][] bars = { new BarRow[4], new BarRow[4] };   // per team: base hp/shield, mini hp/shield
    readonly Label[][] stats = { new Label[2], new Label[2] };     // per team: units, income

    // Team A is always drawn in red and team B in blue, so a broadcast cannot have
    // the two sides confused.
    static readonly Color ColA = new(0.91f, 0.41f, 0.36f), ColB = new(0.31f, 0.61f, 0.94f);
    static readonly Color Muted = new(0.50f, 0.58f, 0.67f), Text = new(0.86f, 0.91f, 0.96f);
    static readonly Color Gold = new(0.94f, 0.76f, 0.42f), Dim = new(0.12f, 0.18f, 0.25f);
    static readonly Color HealthFill = new(0.36f, 0.80f, 0.52f), ShieldFill = new(0.35f, 0.68f, 1.00f);

    /// <summary>
    /// The overlay adds itself to hudRoot and only ever restyles what it builds here.
    /// </summary>
    public BroadcastOverlay(VisualElement hudRoot, LockstepClient client)
    {
        this.hudRoot = hudRoot;
        this.client = client;

        // The root itself takes no clicks - units stay selectable through a broadcast.
        root = new VisualElement { pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.left = 0; root.style.right = 0; root.style.top = 0; root.style.bottom = 0;
        // The root hangs under hudRoot, and Tick hides hudRoot through visibility, which children
        // inherit. Setting Visible here keeps the chyron showing while the player HUD above it is
        // hidden.
        root.style.visibility = Visibility.Visible;

        // ---- the strip along the top: round, clock, next wave, then the gold and army leads
        var strip = Column(0, true);
        strip.style.position = Position.Absolute;
        strip.style.top = 12; strip.style.left = 0; strip.style.right = 0;
        strip.style.alignItems = Align.Center;

        var head = new VisualElement { pickingMode = PickingMode.Ignore };
        head.style.flexDirection = FlexDirection.Row;
        head.Add(Stat("ROUND", out roundValue));
        head.Add(Stat("MATCH", out clockValue));
        head.Add(Stat("NEXT WAVE", out waveValue));
        strip.Add(head);

        strip.Add(LeadRow("gold lead", out leadText, out barA, out barB));
        strip.Add(LeadRow("army value", out armyText, out armyBarA, out armyBarB));

        // ---- the zones: ten pips, red owns the left end
        var pipRow = new VisualElement { pickingMode = PickingMode.Ignore };
        pipRow.style.flexDirection = FlexDirection.Row;
        pipRow.style.marginTop = 8;
        for (int i = 0; i < pips.Length; i++)
        {
            pips[i] = new VisualElement { pickingMode = PickingMode.Ignore };
            pips[i].style.width = 22; pips[i].style.height = 4;
            pips[i].style.marginLeft = 1.5f; pips[i].style.marginRight = 1.5f;
            pipRow.Add(pips[i]);
        }
        strip.Add(pipRow);

        zonesText = Label(11, Muted, false);
        zonesText.style.marginTop = 3;
        strip.Add(zonesText);

        root.Add(strip);

        // ---- one panel per team, hung off that team's own edge
        for (int team = 0; team < 2; team++) root.Add(BuildPanel(team));

        // ---- LIVE roll, centred near the bottom
        feed = new VisualElement { pickingMode = PickingMode.Ignore };
        feed.style.position = Position.Absolute;
        feed.style.left = 0; feed.style.right = 0; feed.style.bottom = 40;
        feed.style.alignItems = Align.Center;
        root.Add(feed);

        // ---- the channel line along the bottom
        footer = Label(13, new Color(0.62f, 0.70f, 0.80f), false);
        footer.style.position = Position.Absolute;
        footer.style.left = 0; footer.style.right = 0; footer.style.bottom = 10;
        footer.style.unityTextAlign = TextAnchor.MiddleCenter;
        root.Add(footer);

        hudRoot.Add(root);
    }

    // ---------------------------------------------------------------- construction

    static VisualElement LeadRow(string tag, out Label text, out VisualElement fillA, out VisualElement fillB)
    {
        var box = new VisualElement { pickingMode = PickingMode.Ignore, style = {
            flexDirection = FlexDirection.Row, alignItems = Align.Center, width = 330, marginTop = 8 } };

        text = Label(13, ColA, bold: true);
        text.style.width = 120;
        text.style.unityTextAlign = TextAnchor.MiddleRight;
        text.style.marginRight = 8;
        box.Add(text);

        // red side on the left, blue growing toward it in the middle: the bar itself
        // shows who is ahead and by how much.
        var track = new VisualElement { pickingMode = PickingMode.Ignore };
        track.style.flexDirection = FlexDirection.Row;
        track.style.flexGrow = 1;
        track.style.height = 6;
        track.style.backgroundColor = Dim;
        fillA = new VisualElement { pickingMode = PickingMode.Ignore };
        fillA.style.backgroundColor = ColA;
        fillA.style.flexGrow = 1;
        fillB = new VisualElement { pickingMode = PickingMode.Ignore };
        fillB.style.backgroundColor = ColB;
        fillB.style.flexGrow = 1;
        track.Add(fillA); track.Add(fillB);
        box.Add(track);

        var tail = Label(12, Muted, false);
        tail.text = tag;
        tail.style.width = 120;
        tail.style.marginLeft = 8;
        box.Add(tail);
        return box;
    }

    /// <summary>One labelled value-and-fill row, laid out the way the caller's side wants.</summary>
    static BarRow MakeBar(string caption, Color fillColor, bool mirror)
    {
        var b = new BarRow();
        b.Box = new VisualElement { pickingMode = PickingMode.Ignore };
        b.Box.style.minWidth = 170;
        b.Box.style.marginTop = 5;

        var head = new VisualElement { pickingMode = PickingMode.Ignore };
        // For team B the caption and value swap sides, keeping the value next to the panel's outer
        // edge.
        head.style.flexDirection = mirror ? FlexDirection.RowReverse : FlexDirection.Row;
        head.style.justifyContent = Justify.SpaceBetween;
        var cap = Label(11, Muted, false); cap.text = caption;
        b.Value = Label(11, Text, false);
        head.Add(cap); head.Add(b.Value);
        b.Box.Add(head);

        // the fill grows from this team's own edge inward, so the two teams are
        // comparable at a glance
        var track = new VisualElement { pickingMode = PickingMode.Ignore };
        track.style.height = 6; track.style.marginTop = 2;
        track.style.backgroundColor = Dim;
        track.style.flexDirection = mirror ? FlexDirection.RowReverse : FlexDirection.Row;
        b.Fill = new VisualElement { pickingMode = PickingMode.Ignore };
        b.Fill.style.backgroundColor = fillColor;
        b.Fill.style.height = Length.Percent(100);
        b.Fill.style.width = Length.Percent(100);
        track.Add(b.Fill);
        b.Box.Add(track);

        return b;
    }

    static void SetBar(BarRow bar, float current, float max)
    {
        // Nothing of this kind on the field: hide the row rather than show an empty bar.
        bool any = max > 0.5f;
        bar.Box.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
        if (!any) return;

        // The fill is clamped to 0..100%: 750 of 1,000 fills 75%, and an overheal still shows
        // full.
        bar.Fill.style.width = Length.Percent(Mathf.Clamp01(current / max) * 100f);
        // The current value is rounded up and floored at zero, so a base on 0.3 health reads 1,
        // not 0.
        bar.Value.text = $"{Mathf.CeilToInt(Mathf.Max(0, current)):N0} / {Mathf.RoundToInt(max):N0}";
    }

    static VisualElement Column(int gap, bool ignore)
    {
        var c = new VisualElement();
        if (ignore) c.pickingMode = PickingMode.Ignore;
        return c;
    }

    static Label Label(int size, Color color, bool bold)
    {
        var l = new Label("") { pickingMode = PickingMode.Ignore };
        l.style.fontSize = size;
        l.style.color = color;
        if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
        return l;
    }

    /// <summary>A caption over a number: <c>ROUND</c> over <c>12</c></summary>
    static VisualElement Stat(string caption, out Label value)
    {
        var box = new VisualElement { pickingMode = PickingMode.Ignore, style = {
            alignItems = Align.Center, marginLeft = 12, marginRight = 12 } };
        var cap = Label(11, Muted, false); cap.text = caption;
        value = Label(24, Text, bold: true);
        box.Add(cap);
        box.Add(value);
        return box;
    }

    VisualElement BuildPanel(int team)
    {
        bool isB = team == 1;
        Color edge = isB ? ColB : ColA;

        var panel = new VisualElement { pickingMode = PickingMode.Ignore };
        panel.style.position = Position.Absolute;
        panel.style.top = 78;
        if (isB)
        {
            panel.style.right = 12;
            panel.style.borderRightWidth = 3; panel.style.borderRightColor = edge;
            panel.style.paddingRight = 10; panel.style.paddingLeft = 12;
            panel.style.alignItems = Align.FlexEnd;
        }
        else
        {
            panel.style.left = 12;
            panel.style.borderLeftWidth = 3; panel.style.borderLeftColor = edge;
            panel.style.paddingLeft = 10; panel.style.paddingRight = 12;
        }
        panel.style.paddingTop = 6; panel.style.paddingBottom = 8;
        panel.style.backgroundColor = new Color(0.03f, 0.05f, 0.08f, 0.72f);

        var name = Label(11, edge, bold: false);
        name.text = team == 0 ? "TEAM A" : "TEAM B";
        name.style.marginBottom = 8;
        panel.Add(name);

        for (int slot = 0; slot < 3; slot++)
        {
            var r = new Row();
            r.Box = new VisualElement { pickingMode = PickingMode.Ignore };
            // Team B's panel is mirrored, so its rows read from the right edge inward.
            r.Box.style.flexDirection = isB ? FlexDirection.RowReverse : FlexDirection.Row;
            r.Box.style.alignItems = Align.Center;
            r.Box.style.marginBottom = 6;

            // the race badge: bordered in the race's colour and filled with the race's
            // own icon - so a watcher knows at a glance who picked what
            r.Tile = new VisualElement { pickingMode = PickingMode.Ignore };
            r.Tile.style.width = 36; r.Tile.style.height = 36;
            r.Tile.style.borderTopWidth = r.Tile.style.borderBottomWidth =
                r.Tile.style.borderLeftWidth = r.Tile.style.borderRightWidth = 2;
            r.Tile.style.borderTopLeftRadius = r.Tile.style.borderTopRightRadius =
                r.Tile.style.borderBottomLeftRadius = r.Tile.style.borderBottomRightRadius = 8;
            r.Tile.style.backgroundColor = new Color(0.06f, 0.09f, 0.13f);

            r.Tier = Label(13, Gold, bold: true);
            r.Tier.style.marginLeft = isB ? 0 : 10; r.Tier.style.marginRight = isB ? 10 : 0;

            r.Dots = new VisualElement { pickingMode = PickingMode.Ignore };
            r.Dots.style.flexDirection = FlexDirection.Row;
            r.Dots.style.marginLeft = isB ? 0 : 10; r.Dots.style.marginRight = isB ? 10 : 0;
            for (int i = 0; i < 3; i++)
            {
                var d = new VisualElement { pickingMode = PickingMode.Ignore };
                d.style.width = 9; d.style.height = 9; d.style.marginLeft = 2; d.style.marginRight = 2;
                d.style.borderTopLeftRadius = d.style.borderTopRightRadius =
                    d.style.borderBottomLeftRadius = d.style.borderBottomRightRadius = 5;
                d.style.borderTopWidth = d.style.borderBottomWidth =
                    d.style.borderLeftWidth = d.style.borderRightWidth = 1.5f;
                r.Dot[i] = d;
                r.Dots.Add(d);
            }

            // The Digital Wipe, in gold: one-shot, once per player.
            r.Wipe = new VisualElement { pickingMode = PickingMode.Ignore };
            r.Wipe.style.width = 18; r.Wipe.style.height = 18;
            r.Wipe.style.marginLeft = isB ? 0 : 10; r.Wipe.style.marginRight = isB ? 10 : 0;
            r.Wipe.style.alignItems = Align.Center; r.Wipe.style.justifyContent = Justify.Center;
            r.Wipe.style.borderTopWidth = r.Wipe.style.borderBottomWidth =
                r.Wipe.style.borderLeftWidth = r.Wipe.style.borderRightWidth = 1.5f;
            r.Wipe.style.borderTopLeftRadius = r.Wipe.style.borderTopRightRadius =
                r.Wipe.style.borderBottomLeftRadius = r.Wipe.style.borderBottomRightRadius = 4;
            r.WipeLetter = Label(10, Gold, bold: true);
            r.WipeLetter.text = "W";
            r.WipeLetter.style.unityTextAlign = TextAnchor.MiddleCenter;
            r.WipeLetter.style.marginLeft = r.WipeLetter.style.marginRight = 0;
            r.WipeLetter.style.marginTop = r.WipeLetter.style.marginBottom =
                r.WipeLetter.style.paddingLeft = r.WipeLetter.style.paddingRight =
                r.WipeLetter.style.paddingTop = r.WipeLetter.style.paddingBottom = 0;
            r.Wipe.Add(r.WipeLetter);

            r.Box.Add(r.Tile);
            r.Box.Add(r.Tier);
            r.Box.Add(r.Dots);
            r.Box.Add(r.Wipe);
            rows[team][slot] = r;
            panel.Add(r.Box);
        }

        var stats = new VisualElement { pickingMode = PickingMode.Ignore };
        stats.style.borderTopWidth = 1;
        stats.style.borderTopColor = new Color(0.12f, 0.18f, 0.25f);
        stats.style.marginTop = 4; stats.style.paddingTop = 6;

        var caps = new[] { "Units", "Income" };
        for (int i = 0; i < caps.Length; i++)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = isB ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.minWidth = 170;
            var c = Label(12, Muted, false); c.text = caps[i];
            var v = Label(12, Text, false);
            this.stats[team][i] = v;
            row.Add(c); row.Add(v);
            stats.Add(row);
        }

        // What is left of each team's bases and mini-bases right now. The bars shrink
        // as they take damage, so a watcher can see a base going down.
        var bar = new[] { "BASE HEALTH", "BASE SHIELD", "MINI-BASE HEALTH", "MINI-BASE SHIELD" };
        var fill = new[] { HealthFill, ShieldFill, HealthFill, ShieldFill };
        for (int i = 0; i < 4; i++)
        {
            bars[team][i] = MakeBar(bar[i], fill[i], isB);
            // Only the first bar gets the wider top margin, separating the bars from the Units and
            // Income lines.
            if (i == 0) bars[team][i].Box.style.marginTop = 8;
            stats.Add(bars[team][i].Box);
        }
        panel.Add(stats);

        return panel;
    }

    // ---------------------------------------------------------------- reading

    /// <summary>Once a frame: decides whether the chyron shows at all and refreshes it on the slow clock.</summary>
    public void Tick(bool hideHud)
    {
        // When the player HUD is hidden, the chyron shows in its place.
        hudRoot.style.visibility = hideHud ? Visibility.Hidden : Visibility.Visible;
        root.style.display = hideHud ? DisplayStyle.Flex : DisplayStyle.None;

        int t = client.SpectatorSeconds;
        // The clock shows minutes and two-digit seconds: 125 seconds reads "2:05".
        clockValue.text = $"{t / 60}:{t % 60:00}";

        footer.text = $"CyberStrike Live - Streaming {client.SpectatorPerTeam}v{client.SpectatorPerTeam} Random Matches at {client.ReplaySpeed:0.##}x speed";

        string key = BroadcastMode.MatchNumber + ":" + client.SpectatorPerTeam;
        // The key changes when the match number or the team size changes. On that change the race
        // tiles are rebuilt, the old feed is cleared and every seat loses its baseline, so a new
        // match's opening values are not announced as news.
        if (key != builtFor) { builtFor = key; BuildRows(); ClearNotices(); System.Array.Clear(seatPrimed, 0, seatPrimed.Length); }

        FadeNotices();

        // The refresh is throttled on unscaled time. Replay speed and a paused timescale therefore
        // never change how often the components are read; reads happen at most four times a
        // second.
        if (Time.unscaledTime < nextRead) return;
        nextRead = Time.unscaledTime + 0.25f;
        Read();
    }

    void BuildRows()
    {
        for (int team = 0; team < 2; team++)
        for (int slot = 0; slot < 3; slot++)
        {
            var r = rows[team][slot];
            // Seats are indexed team*3+slot, with three slots per team. Slots at or past
            // SpectatorPerTeam, and seats with no race, are hidden.
            var race = slot < client.SpectatorPerTeam ? client.SpectatorSeatRace(team * 3 + slot) : null;
            r.Box.style.display = race != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (race == null) continue;

            var icon = RaceCatalog.Icon(race.id);
            // A race with no icon clears the tile's image, so a tile is never left showing the
            // previous match's race.
            r.Tile.style.backgroundImage = icon != null ? new StyleBackground(icon) : default;
            if (icon != null) r.Tile.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);

            Color c = RaceCatalog.ParseColor(race.color);
            r.Tile.style.borderTopColor = r.Tile.style.borderBottomColor =
                r.Tile.style.borderLeftColor = r.Tile.style.borderRightColor = c;
            r.Tile.tooltip = race.displayName;
        }
    }

    /// <summary>
    /// LIVE roll: watches the three numbers that mark a turning point, but only once
    /// this seat has a baseline - otherwise the first read would announce every miner
    /// the player already owns two minutes in.
    /// </summary>
    void DetectNews(int team, int slot, int seat, PlayerEconomy p)
    {
        int miners = p.IncomeUpgradesPurchased;
        // The tier is clamped to 1..3 here and in the panel, so the feed and the T label always
        // agree.
        int tier = Mathf.Clamp(p.HighestTierUnlocked, 1, 3);
        bool wiped = p.DigitalWipeUsed;

        // A seat only reports changes once it has been read before. The first read after a rebuild
        // just records the values.
        if (seatPrimed[seat])
        {
            if (miners > seenMiners[seat])
                Notify(team, slot, $"bought a Bit Miner ({miners} of 3)");
            if (tier > seenTier[seat])
                Notify(team, slot, $"unlocked Tier {tier}");
            if (wiped && !seenWipe[seat])
                Notify(team, slot, $"used a DIGITAL WIPE!", big: true);
        }

        // The baseline is recorded on every read, primed or not, so each event fires once, on the
        // read where the value first rises.
        seatPrimed[seat] = true;
        seenMiners[seat] = miners; seenTier[seat] = tier; seenWipe[seat] = wiped;
    }

    void Notify(int team, int slot, string text, bool big = false)
    {
        Color edge = team == 0 ? ColA : ColB;
        var race = client.SpectatorSeatRace(team * 3 + slot);

        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 4;
        row.style.paddingLeft = 10; row.style.paddingRight = 14;
        row.style.paddingTop = 5; row.style.paddingBottom = 5;
        row.style.backgroundColor = new Color(0.03f, 0.05f, 0.08f, 0.84f);
        row.style.borderLeftWidth = 3; row.style.borderLeftColor = edge;
        if (big)
        {
            // the wipe gets a gold frame: it is the rarest thing that can happen in a
            // match and it should look it
            row.style.borderTopWidth = row.style.borderBottomWidth =
                row.style.borderRightWidth = 1;
            row.style.borderTopColor = row.style.borderBottomColor =
                row.style.borderRightColor = Gold;
        }

        var who = Label(big ? 15 : 13, edge, true);
        // Players are numbered from 1, by slot within the team.
        who.text = $"{(team == 0 ? "TEAM A" : "TEAM B")}: Player {slot + 1}";
        row.Add(who);

        // the badge shows the player's race by its icon
        var badge = new VisualElement { pickingMode = PickingMode.Ignore };
        badge.style.width = 24; badge.style.height = 24;
        badge.style.marginLeft = 8; badge.style.marginRight = 2;
        // A seat with no race still gets an empty badge of the same size, so the row layout stays
        // the same.
        if (race != null)
        {
            var icon = RaceCatalog.Icon(race.id);
            if (icon != null)
            {
                badge.style.backgroundImage = new StyleBackground(icon);
                badge.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            badge.tooltip = race.displayName;
        }
        row.Add(badge);

        var rest = Label(big ? 15 : 13, big ? Gold : Text, big);
        rest.text = $": {text}";
        row.Add(rest);

        feed.Add(row);
        // A wipe notice stays for 10 seconds, any other notice for 6.
        notices.Add(new Notice { El = row, Born = Time.unscaledTime, Life = big ? 10f : 6f });

        // a busy match can earn several in a few seconds - cap the column so the chyron
        // never climbs up the screen
        while (notices.Count > 4) RemoveNotice(0);
    }

    void RemoveNotice(int index)
    {
        notices[index].El.RemoveFromHierarchy();
        notices.RemoveAt(index);
    }

    void ClearNotices()
    {
        while (notices.Count > 0) RemoveNotice(0);
    }

    void FadeNotices()
    {
        float now = Time.unscaledTime;
        // The loop walks backwards because RemoveNotice shifts every later index down.
        for (int i = notices.Count - 1; i >= 0; i--)
        {
            float age = now - notices[i].Born;
            if (age >= notices[i].Life) { RemoveNotice(i); continue; }

            // hold, then fade over the last second
            notices[i].El.style.opacity = Mathf.Clamp01(notices[i].Life - age);
        }
    }

    void Read()
    {
        // Before an Entities world exists, the read is skipped. The next attempt still waits the
        // full quarter second.
        var w = World.DefaultGameObjectInjectionWorld;
        if (w == null) return;
        var em = w.EntityManager;

        // This 15-second interval only applies when there is no WaveTimer. It then feeds the
        // per-wave income.
        float interval = 15f;
        // Every query here is created and disposed within the same read, so no query outlives a
        // call.
        var wq = em.CreateEntityQuery(typeof(WaveTimer));
        if (!wq.IsEmptyIgnoreFilter)
        {
            var wt = wq.GetSingleton<WaveTimer>();
            interval = wt.Interval.ToFloat();
            // Three waves make a round: wave indices 0 to 2 show round 1, and wave index 7 shows
            // round 3.
            roundValue.text = (wt.WaveIndex / 3 + 1).ToString();
            // This shows the seconds left in the wave, rounded up and never negative: 14.2 seconds
            // left reads "0:15".
            waveValue.text = "0:" + Mathf.CeilToInt(Mathf.Max(0f, (wt.Interval - wt.Elapsed).ToFloat())).ToString("00");
        }
        wq.Dispose();

        // ---- zones: how many of the ten belong to red right now
        int oursZones = 5;
        var zq = em.CreateEntityQuery(typeof(ZoneControl));
        if (!zq.IsEmptyIgnoreFilter)
        {
            var zc = zq.GetSingleton<ZoneControl>();
            if (zc.Initialized) oursZones = zc.ZonesOwnedByA;
        }
        zq.Dispose();

        for (int i = 0; i < pips.Length; i++)
            pips[i].style.backgroundColor = i < oursZones ? ColA : ColB;

        zonesText.text = $"zones held {oursZones} - {ZoneControl.ZoneCount - oursZones}";

        // zones held beyond the first five raise that side's income
        const int start = 5;
        // This holds the zones beyond five for each side: red holding 7 gives {2, 0}, and red
        // holding 3 gives {0, 2}.
        int[] heads = { Mathf.Max(0, oursZones - start), Mathf.Max(0, ZoneControl.ZoneCount - oursZones - start) };

        // ---- what a unit is worth, and what each base pays out this wave
        float[] unitValue = System.Array.Empty<float>();
        var uq = em.CreateEntityQuery(typeof(UnitCatalogEntry));
        if (!uq.IsEmptyIgnoreFilter)
        {
            var buffer = uq.GetSingletonBuffer<UnitCatalogEntry>(true);
            unitValue = new float[buffer.Length];
            for (int i = 0; i < buffer.Length; i++) unitValue[i] = buffer[i].Cost.ToFloat();
        }
        uq.Dispose();

        bool haveEcon = false;
        var cq = em.CreateEntityQuery(typeof(EconomyConfig));
        if (!cq.IsEmptyIgnoreFilter) { haveEcon = true; }
        // When there is no EconomyConfig, cfg stays default and is never read, because the income
        // block checks haveEcon.
        EconomyConfig cfg = haveEcon ? cq.GetSingleton<EconomyConfig>() : default;
        cq.Dispose();

        // ---- banked Bits and per-wave income, from the same components the HUD reads
        float[] bit = new float[2], perWave = new float[2];
        var eq = em.CreateEntityQuery(typeof(PlayerEconomy));
        if (!eq.IsEmptyIgnoreFilter)
        {
            var buffer = eq.GetSingletonBuffer<PlayerEconomy>(true);
            for (int team = 0; team < 2; team++)
            for (int slot = 0; slot < client.SpectatorPerTeam; slot++)
            {
                int i = team * 3 + slot;
                // A seat that the economy buffer does not reach is skipped entirely. Its tile and
                // dots keep their last values.
                if (i >= buffer.Length) continue;

                var pe = buffer[i];
                DetectNews(team, slot, i, pe);
                bit[team] += pe.Currency.ToFloat();
                if (haveEcon)
                {
                    // Income is per second: base rate, plus the miner bonus, plus the zone-surplus
                    // term. It becomes per-wave by multiplying by the wave interval.
                    float mini = cfg.BaseIncomePerSecond.ToFloat() + cfg.IncomeBonus(pe.IncomeUpgradesPurchased).ToFloat() +
                                 ZoneControl.IncomeFactor(heads[team]) * cfg.IncomeGain1.ToFloat();
                    perWave[team] += mini * interval;
                }

                var r = rows[team][slot];
                r.Tier.text = $"T{Mathf.Clamp(pe.HighestTierUnlocked, 1, 3)}";

                // Despite its name, this is true while the wipe is still unused. The badge is lit
                // gold while the one-shot is available and goes dim once it has been spent.
                bool wiped = !pe.DigitalWipeUsed;
                r.Wipe.style.backgroundColor = wiped ? new Color(Gold.r, Gold.g, Gold.b, 0.22f) : new Color(0, 0, 0, 0);
                r.Wipe.style.borderTopColor = r.Wipe.style.borderBottomColor =
                    r.Wipe.style.borderLeftColor = r.Wipe.style.borderRightColor = wiped ? Gold : Dim;
                r.WipeLetter.style.color = wiped ? Gold : Dim;

                for (int d = 0; d < 3; d++)
                {
                    bool lit = d < pe.IncomeUpgradesPurchased;
                    // The newest miner, while it still has boot ticks, is drawn as a gold outline
                    // with no fill. Older miners are filled; miners not bought get a muted
                    // outline.
                    bool booting = lit && d == pe.IncomeUpgradesPurchased - 1 && pe.IncomeBootTicks > 0;
                    r.Dot[d].style.backgroundColor = lit && !booting ? Text : new Color(0, 0, 0, 0);
                    r.Dot[d].style.borderTopColor = r.Dot[d].style.borderBottomColor =
                    r.Dot[d].style.borderLeftColor = r.Dot[d].style.borderRightColor =
                        booting ? Gold : (lit ? Text : Muted);
                }
            }
        }
        eq.Dispose();

        // ---- the army: alive units, priced
        var army = new float[2] { 0, 0 };
        var count = new int[2] { 0, 0 };
        var aq = em.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitTypeId>() },
            None = new[] { ComponentType.ReadOnly<Objective>() },
        });
        using (var hp = aq.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (var tm = aq.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (var ty = aq.ToComponentDataArray<UnitTypeId>(Allocator.Temp))
        {
            for (int i = 0; i < hp.Length; i++)
            {
                if (hp[i].IsDead) continue;
                // Any team id other than TeamID.A is counted as team B.
                int team = tm[i].Id == TeamID.A ? 0 : 1;
                count[team]++;
                // A type id past the end of the unit catalog still counts as a unit but adds
                // nothing to the army value.
                if (ty[i].Value < unitValue.Length) army[team] += unitValue[ty[i].Value];
            }
        }
        aq.Dispose();

        // ---- the bars: what each base and mini-base has left, and its maximum
        //
        // bars[team] = {base hp, base shield, mini hp, mini shield}
        var have = new float[2, 8];
        var bq = em.CreateEntityQuery(ComponentType.ReadOnly<Objective>(), ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitHealth>());
        using (var obj = bq.ToComponentDataArray<Objective>(Allocator.Temp))
        using (var tm = bq.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (var hp = bq.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            for (int i = 0; i < obj.Length; i++)
            {
                int team = tm[i].Id == TeamID.A ? 0 : 1;
                int o = obj[i].IsMainBase ? 0 : 4;
                // A dead objective adds nothing to current but still adds its maximum. A destroyed
                // base therefore shows an empty bar instead of vanishing.
                have[team, o]     += hp[i].IsDead ? 0 : hp[i].Current.ToFloat();
                have[team, o + 1] += hp[i].Max.ToFloat();
                have[team, o + 2] += hp[i].IsDead ? 0 : hp[i].ShieldCurrent.ToFloat();
                have[team, o + 3] += hp[i].ShieldMax.ToFloat();
            }
        bq.Dispose();

        for (int team = 0; team < 2; team++)
        {
            stats[team][0].text = count[team].ToString();
            stats[team][1].text = $"{Mathf.RoundToInt(perWave[team])}/wave";

            // A bar whose summed maximum is zero hides itself, as SetBar explains.
            for (int b = 0; b < 4; b++) SetBar(bars[team][b], have[team, b * 2], have[team, b * 2 + 1]);
        }

        // ---- the gold lead: Bits earned over the match by each team's seats
        var spent = new float[2];
        var sq = em.CreateEntityQuery(typeof(PlayerMatchStat));
        if (!sq.IsEmptyIgnoreFilter)
        {
            var st = sq.GetSingletonBuffer<PlayerMatchStat>(true);
            for (int team = 0; team < 2; team++)
                for (int slot = 0; slot < client.SpectatorPerTeam; slot++)
                {
                    int i = team * 3 + slot;
                    if (i < st.Length) spent[team] += st[i].BitsEarned / 65536f;
                }
        }
        sq.Dispose();

        SetLead(leadText, barA, barB, spent[0], spent[1]);
        SetLead(armyText, armyBarA, armyBarB, army[0], army[1]);
    }

    static void SetLead(Label text, VisualElement fillA, VisualElement fillB, float a, float b)
    {
        float lead = a - b;
        // A tie is labelled as team A +0, in red.
        text.text = $"{(lead >= 0f ? "TEAM A +" : "TEAM B +")}{Mathf.RoundToInt(Mathf.Abs(lead)):N0}";
        text.style.color = lead >= 0f ? ColA : ColB;

        // split 50/50 until there is anything to split, leaning toward whoever is ahead otherwise
        float share = a + b > 1f ? Mathf.Clamp(a / (a + b), 0.08f, 0.92f) : 0.5f;
        fillA.style.flexGrow = share;
        // The two fills share the track through flexGrow, so the shares only need to add up to 1,
        // not to a width.
        fillB.style.flexGrow = 1f - share;
    }
}
