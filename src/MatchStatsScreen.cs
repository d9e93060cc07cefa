/*
 * Builds and runs the end-of-match overlay. Show is the entry point: it reads the match statistics
 * singleton once through the default world's EntityManager and turns it into per-player rows. From
 * those rows it builds award cards, a table and up to two switchable graphs, then starts a timed
 * reveal. Each graph copies what it needs from the ECS buffers into managed lists while it is
 * built. Each graph also keeps its view state (team or player, count or value, current hover) in
 * local variables shared by its closures, so every change to that state is followed by a repaint
 * request. The instance keeps the current client, panel, reveal timer and skip action between
 * calls, and the overlay's pointer handler and the buttons read them.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UIElements;

// End-of-match results: who won, per-player stats, awards for the standout players and
// moments, graphs of army size and income over time, and (for matches that went out of sync)
// a way to send a report. Shown as an overlay on the HUD, scaled down to fit the window, with
// hover tooltips on the graphs and a reveal animation that a click skips.
public class MatchStatsScreen {

    private struct Row {
        /// <summary>
        /// Per-slot integers copied from the stats buffer. FavouriteCount is the count behind
        /// Favourite and starts at 0, so a unit type needs at least one fielded unit to replace the
        /// "-" placeholder.
        /// </summary>
        public int Slot, Fielded, Lost, Kills, Upgrades, FlyingOrCloaked, FavouriteCount;
        /// <summary>
        /// Damage, healing and bits are the stored integers divided by 65536. Dps and Hps divide by
        /// the match length in whole seconds, which is never less than 1.
        /// </summary>
        public float Damage, Healing, Dps, Hps, BitsEarned, BitsSpent;
        /// <summary>
        /// Name comes from the client and Race from the race label array, both by slot. Favourite
        /// is a catalog display name, or "unit " plus the type number when the catalog lacks that
        /// type.
        /// </summary>
        public string Name, Race, Favourite;
    }

    /// <summary>
    /// Column captions in the order TableRow lays out cells. Each index pairs with the same index
    /// in Widths, and BuildTable fills exactly this many cells per row.
    /// </summary>
    private static readonly string[] Headers = {
        "Player", "Race", "Fielded", "Lost", "Kills", "Damage", "DPS", "Healing", "HPS", "Bits", "Upgr." };
    /// <summary>
    /// Column widths in pixels, indexed like Headers. The first width is shared by the badge cell
    /// and the name, see BadgeColumn.
    /// </summary>
    private static readonly float[] Widths = { 190, 112, 64, 54, 54, 78, 56, 72, 56, 72, 54 };

    /// <summary>
    /// Indexed by slot modulo its length, so each of the six slots gets its own colour in
    /// per-player graph lines and tier markers.
    /// </summary>
    private static readonly Color[] PlayerColors = {
        new Color(1.00f, 0.30f, 0.30f), new Color(1.00f, 0.65f, 0.23f), new Color(1.00f, 0.88f, 0.29f),
        new Color(0.24f, 0.48f, 1.00f), new Color(0.21f, 0.88f, 1.00f), new Color(0.72f, 0.52f, 1.00f) };
    /// <summary>
    /// Line colours for the by-team graph views and for team-coloured event markers.
    /// </summary>
    private static readonly Color TeamLineA = new Color(1f, 0.32f, 0.32f);
    private static readonly Color TeamLineB = new Color(0.30f, 0.72f, 1.00f);
    /// <summary>
    /// Backgrounds that Mark gives a switch button when it is, or is not, the selected option.
    /// </summary>
    private static readonly Color ToggleOn = new Color(0.20f, 0.40f, 0.60f);
    private static readonly Color ToggleOff = new Color(0.10f, 0.16f, 0.24f);

    /// <summary>
    /// Width the badge cell takes out of the first column: its 20 pixel width plus its 4 pixel
    /// right margin.
    /// </summary>
    private const float BadgeColumn = 24f;

    /// <summary>
    /// Parent that receives the overlay, the show button and any report form this screen opens.
    /// </summary>
    private readonly VisualElement hudRoot;
    /// <summary>
    /// Full-window dimming layer that holds the results panel; it is cleared and refilled on every
    /// Show.
    /// </summary>
    private readonly VisualElement overlay;
    /// <summary>
    /// Brings the results back after Hide. SetHidden switches it and the overlay together, so only
    /// one of the two is visible at a time.
    /// </summary>
    private readonly Button showButton;
    /// <summary>
    /// Created once and reused by each new button row, so its click handler and label reset stay
    /// the same across Show calls.
    /// </summary>
    private readonly Button copyIdButton;
    /// <summary>
    /// Set by Show. OnCopyId, WatchBestFight, BuildTable and BuildButtons all read it.
    /// </summary>
    private LockstepClient client;
    /// <summary>
    /// Last panel built, which FitToWindow scales; null until the first Show.
    /// </summary>
    private VisualElement resultsPanel;

    /// <summary>
    /// Builds the hidden overlay and the show button once and adds both to hudRoot; nothing is
    /// visible until Show.
    /// </summary>
    public MatchStatsScreen(VisualElement hudRoot) {
        this.hudRoot = hudRoot;

        // Absolute positioning with all four insets at zero makes the overlay cover hudRoot, and
        // centring its children places the panel in the middle.
        overlay = new VisualElement();
        overlay.style.position = Position.Absolute;
        overlay.style.top = overlay.style.left = overlay.style.right = overlay.style.bottom = 0;
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;
        overlay.style.backgroundColor = new Color(0, 0, 0, 0.62f);
        // Starts hidden; SetHidden(false) at the end of Show makes it visible.
        overlay.style.display = DisplayStyle.None;
        // A window resize changes the overlay's geometry, which re-runs the fit.
        overlay.RegisterCallback<GeometryChangedEvent>(_ => FitToWindow());

        showButton = new Button(() => SetHidden(false)) { text = "Show results" };
        showButton.AddToClassList("game-menu-item");
        showButton.style.position = Position.Absolute;
        showButton.style.top = 10;
        showButton.style.left = new Length(50, LengthUnit.Percent);
        // A negative left margin of half the 140 pixel width centres the button on the 50% point.
        showButton.style.marginLeft = -70;
        showButton.style.width = 140;
        showButton.style.display = DisplayStyle.None;

        // Registered for the trickle-down phase, so the overlay sees a press before the element
        // under the pointer. A press on a panel button therefore skips the reveal and still
        // reaches the button. When no reveal is running, skipReveal is null and the press does
        // nothing here.
        overlay.RegisterCallback<PointerDownEvent>(_ => skipReveal?.Invoke(), TrickleDown.TrickleDown);

        copyIdButton = new Button(OnCopyId) { text = "Copy Game ID" };
        // The overlay is added before the show button; SetHidden brings the overlay to the front
        // whenever it opens.
        hudRoot.Add(overlay);
        hudRoot.Add(showButton);
    }

    // Shrink the results panel to fit the window instead of overflowing it; scaling shrinks
    // its layout box too, so the overlay's centring stays exact.
    private void FitToWindow() {
        // The overlay's geometry callback can fire before the first Show, so the fit waits until a
        // panel exists.
        if (resultsPanel == null) return;
        float overlayW = overlay.resolvedStyle.width, overlayH = overlay.resolvedStyle.height;
        float panelW = resultsPanel.resolvedStyle.width, panelH = resultsPanel.resolvedStyle.height;
        // Before layout has run, resolved sizes can be NaN or zero, which would produce an
        // infinite or NaN scale; the fit then waits for the next geometry change.
        if (float.IsNaN(overlayW) || float.IsNaN(overlayH) || float.IsNaN(panelW) || float.IsNaN(panelH)
            || overlayW <= 0f || overlayH <= 0f || panelW <= 0f || panelH <= 0f) return;
        // Keeps a 2% horizontal and 3% vertical margin and never enlarges the panel. Example: with
        // an overlay of 800 by 600 and a panel of 960 by 700, min(1, 784/960, 582/700) gives about
        // 0.817, so width is the tighter limit.
        float scale = Mathf.Min(1f, overlayW * 0.98f / panelW, overlayH * 0.97f / panelH);
        resultsPanel.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
    }

    private void SetHidden(bool hidden) {
        // hidden true hides the overlay and shows the button; false does the reverse.
        overlay.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
        showButton.style.display = hidden ? DisplayStyle.Flex : DisplayStyle.None;
        // Moves the overlay above any HUD elements added to hudRoot after it.
        if (!hidden) overlay.BringToFront();
    }

    private void OnCopyId() {
        // Does nothing without a game id; BuildButtons also adds this button only when an id
        // exists.
        if (client == null || string.IsNullOrEmpty(client.GameId)) return;
        GUIUtility.systemCopyBuffer = client.GameId;
        copyIdButton.text = "Copied!";
        // The label returns to its normal text after 2000 milliseconds, through the button's own
        // scheduler.
        copyIdButton.schedule.Execute(() => copyIdButton.text = "Copy Game ID").StartingIn(2000);
    }

    /// <summary>
    /// Rebuilds the whole panel on each call: it stores the client, reads the stats singleton, then
    /// builds the title, subtitle, optional desync note, awards, table, graphs and buttons in that
    /// order. Finally it shows the overlay and starts the reveal. resultWord is only passed on to
    /// the report form.
    /// </summary>
    public void Show(LockstepClient lockstepClient, MatchState match, string resultWord) {
        client = lockstepClient;
        // Removes any panel from an earlier Show, so a second call replaces the results instead of
        // stacking them.
        overlay.Clear();
        // Compares the winning team with the local team; the title colour and the border follow
        // this value, for a spectator too.
        bool won = match.Winner == client.LocalTeam;

        var panel = new VisualElement();
        panel.style.width = 960;
        panel.style.flexShrink = 0;
        panel.style.backgroundColor = new Color(0.03f, 0.055f, 0.095f, 0.97f);
        // Green border for a local win, red otherwise.
        SetBorder(panel, 2f, won ? new Color(0.3f, 1f, 0.4f) : new Color(1f, 0.3f, 0.3f));
        SetRadius(panel, 8);
        // Padding is set on the content container, which is where the panel's children go.
        panel.contentContainer.style.paddingTop = panel.contentContainer.style.paddingBottom = 10;
        panel.contentContainer.style.paddingLeft = panel.contentContainer.style.paddingRight = 18;

        // A spectator sees which team won, a player their own team's outcome.
        var title = new Label(client.IsSpectator ? match.Winner == 0 ? "TEAM A WINS" : "TEAM B WINS"
            : won ? "VICTORY" : "DEFEAT") { style = {
            fontSize = 24, unityFontStyleAndWeight = FontStyle.Bold, unityTextAlign = TextAnchor.MiddleCenter,
            color = won ? new Color(0.3f, 1f, 0.4f) : new Color(1f, 0.3f, 0.3f) } };
        panel.Add(title);

        // Stats are read straight from the default world's EntityManager; the query only locates
        // the single MatchStatsData entity.
        var world = World.DefaultGameObjectInjectionWorld;
        var em = world.EntityManager;
        var q = em.CreateEntityQuery(typeof(MatchStatsData));
        // With no stats entity, every buffer stays default and only the "no statistics" line is
        // added below, so no builder touches the default buffers.
        bool hasStats = !q.IsEmptyIgnoreFilter;
        MatchStatsData data = default;
        DynamicBuffer<PlayerMatchStat> players = default;
        DynamicBuffer<FieldedByType> fielded = default;
        DynamicBuffer<ArmySample> samples = default;
        DynamicBuffer<IncomeSample> incomeSamples = default;
        DynamicBuffer<IncomeEvent> incomeEvents = default;
        if (hasStats) {
            // GetSingletonEntity expects exactly one matching entity, and that same entity carries
            // all five buffers read below.
            var statsEntity = q.GetSingletonEntity();
            data = em.GetComponentData<MatchStatsData>(statsEntity);
            players = em.GetBuffer<PlayerMatchStat>(statsEntity);
            fielded = em.GetBuffer<FieldedByType>(statsEntity);
            samples = em.GetBuffer<ArmySample>(statsEntity);
            incomeSamples = em.GetBuffer<IncomeSample>(statsEntity);
            incomeEvents = em.GetBuffer<IncomeEvent>(statsEntity);
        }

        // Disposing the query frees only the query. The buffers fetched through it are used within
        // this call, and the builders copy what they keep into managed lists.
        q.Dispose();

        // Ticks divided by 60 give whole seconds, with a floor of 1 so the per-second rates never
        // divide by zero. Example: 3599 ticks gives 59 seconds, and 30 ticks gives 1.
        int seconds = hasStats ? Mathf.Max(1, data.Ticks / 60) : 1;
        // Stored for the best-fight button, which appears only when this value is above zero.
        bestFightTick = hasStats ? data.PeakClashTick : 0;
        // These stay null when there are no stats; PlayReveal skips any null part.
        VisualElement awardsRow = null;
        VisualElement tableBlock = null;
        VisualElement tabBlock = null;

        // The caption says how the game ended; a forfeit reads as itself, not as an outright loss.
        string outcome = match.Forfeit
            ? (won ? "The other team left the match" : "Your team left the match")
            : $"Team {match.Winner} wins";
        // An empty id or server name also drops its separator, so the subtitle never shows a
        // dangling dot.
        string ids = string.IsNullOrEmpty(client.GameId) ? "" : "  ·  Game ID " + client.GameId;
        string server = string.IsNullOrEmpty(MatchSession.OnlineServerName) ? "" : "  ·  " + MatchSession.OnlineServerName;
        // Example for a 125 second match: the outcome, then "2:05", then the optional id and
        // server parts, then the version.
        var subtitle = new Label($"{outcome}  ·  {Clock(seconds)}{ids}{server}  ·  {GameVersion.Name} version") {
            style = { unityTextAlign = TextAnchor.MiddleCenter, color = new Color(0.65f, 0.75f, 0.85f), marginBottom = 4 } };
        panel.Add(subtitle);

        // Out of sync: say so, and offer a report with the desync time already filled in, right
        // here rather than after a trip to the menu.
        if (client.Desynced) {
            var note = new VisualElement();
            note.style.flexDirection = FlexDirection.Row;
            note.style.alignItems = Align.Center;
            note.style.marginTop = 2;
            note.style.marginBottom = 6;
            note.style.paddingLeft = note.style.paddingRight = 10;
            note.style.paddingTop = note.style.paddingBottom = 6;
            note.style.backgroundColor = new Color(0.165f, 0.100f, 0.063f, 1f);
            SetBorder(note, 1f, new Color(0.42f, 0.29f, 0.16f));
            SetRadius(note, 6);

            var warn = new Label("This match went out of sync, so it does not count: no rating changes were made. The replay was saved for review.") {
                style = { flexGrow = 1, flexShrink = 1, whiteSpace = WhiteSpace.Normal, color = new Color(0.89f, 0.81f, 0.71f) } };
            // The desync tick in whole seconds, not below zero. The detail text shows it as
            // minutes and two-digit seconds, so tick 7530 becomes 125 seconds and "2:05".
            int at = Mathf.Max(0, client.DesyncTick / 60);
            string detail = $"The relay found the players' games out of sync at {at / 60}:{at % 60:00}. What I saw:\n";
            // Capture runs at click time, not when the note is built. The preset then adds the
            // desync category and the prefilled detail before the form opens.
            var reportBtn = new Button(() => ReportForm.Show(hudRoot, WithDesyncPreset(
                ReportForm.Capture(client, resultWord), detail))) {
                text = "Send details" };
            reportBtn.style.marginLeft = 10;
            note.Add(warn);
            note.Add(reportBtn);
            panel.Add(note);
        }

        if (!hasStats) {
            var none = new Label("No match statistics were recorded.") {
                style = { color = new Color(0.8f, 0.85f, 0.9f) } };
            panel.Add(none);
        } else {
            // Rows are built first because the awards, the table and both graphs read them. Only
            // slots with a player name get a row.
            var rows = BuildRows(em, client, players, fielded, seconds);
            var awards = BuildAwards(rows, data, samples, client, seconds);
            awardsRow = awards;
            panel.Add(awards);

            var table = BuildTable(rows);
            tableBlock = table;
            panel.Add(table);

            // The army graph needs at least two samples, and BuildTimeline reads the last sample
            // without a check, so this test must stay in front of it.
            var armyTab = samples.Length >= 2 ? BuildTimeline(samples, incomeEvents, data, rows) : null;
            // Graph 2: income. Too short a match has nothing to draw.
            var incomeTab = BuildIncomeGraph(incomeSamples, incomeEvents, players, data, rows);
            // Either graph may be null. With both null, no tabs block is added and tabBlock stays
            // null for the reveal.
            var tabs = BuildGraphTabs(armyTab, incomeTab);
            if (tabs != null) panel.Add(tabs);
            tabBlock = tabs;
        }

        var buttons = BuildButtons(resultWord);
        panel.Add(buttons);

        overlay.Add(panel);
        // Stored before the geometry callback is registered, so FitToWindow finds the panel on the
        // first layout pass.
        resultsPanel = panel;
        // The panel's own size is only known after layout, so the fit also runs when the panel's
        // geometry changes.
        panel.RegisterCallback<GeometryChangedEvent>(_ => FitToWindow());
        SetHidden(false);
        // Started last, once every element is in the tree, because it writes their opacity and
        // transforms.
        PlayReveal(panel, title, subtitle, awardsRow, tableBlock, tabBlock, buttons, won);
    }

    // The results come in beats: the result line lands (with a settling bounce on a win), the
    // award cards follow one by one (rising on a win), the table's header fades in and its rows
    // slide in, then the graphs fade in and the buttons rise. Every element starts transparent;
    // a click anywhere on the screen snaps the rest into place, and FlairSettings can switch the
    // animation off.
    private struct Beat {
        /// <summary>
        /// Element this beat animates; the reveal makes it transparent first.
        /// </summary>
        public VisualElement El;
        /// <summary>
        /// Start and Dur are in seconds since the reveal began; a beat is at rest once the elapsed
        /// time passes Start plus Dur.
        /// </summary>
        public float Start, Dur;
        public int Kind; // 0 fade, 1 bounce, 2 rise, 3 slide
    }

    /// <summary>
    /// Handle to the running reveal timer, kept so a new reveal or a skip can pause it.
    /// </summary>
    private IVisualElementScheduledItem revealTimer;
    private System.Action skipReveal;

    private void PlayReveal(VisualElement panel, VisualElement title, VisualElement sub,
        VisualElement awards, VisualElement table, VisualElement graphs, VisualElement buttons,
        bool win) {
        // Stops a reveal left running by an earlier Show, whose timer would otherwise keep writing
        // to the old panel's elements.
        revealTimer?.Pause();
        skipReveal = null;
        // Returning before any opacity is set leaves every element at its normal, fully visible
        // state.
        if (FlairSettings.ReduceEffects) return;

        var beats = new List<Beat> {
            new Beat { El = title, Start = 0f, Dur = 0.6f, Kind = win ? 1 : 0 },
            new Beat { El = sub, Start = 0.5f, Dur = 0.5f, Kind = 0 },
        };
        // Counter for the award loop, which starts each card 0.16 seconds after the one before:
        // 0.9, 1.06, 1.22 and so on.
        int i = 0;
        if (awards != null) foreach (var c in awards.Children())
            beats.Add(new Beat { El = c, Start = 0.9f + 0.16f * i++, Dur = 0.5f, Kind = win ? 2 : 0 });
        if (table != null) {
            int r = 0;
            // Relies on BuildTable adding the header before the player rows. Rows start 0.09
            // seconds apart from 1.9, so the fourth player row starts at 2.17.
            foreach (var c in table.Children()) { // header, then one row per player
                beats.Add(r == 0
                    ? new Beat { El = c, Start = 1.8f, Dur = 0.4f, Kind = 0 }
                    : new Beat { El = c, Start = 1.9f + 0.09f * (r - 1), Dur = 0.4f, Kind = 3 });
                r++;
            }
        }
        if (graphs != null)
            beats.Add(new Beat { El = graphs, Start = 2.4f, Dur = 0.9f, Kind = 0 });
        // The buttons finish at 4.4 seconds as the last beat; Tick keeps running until 4.6 so the
        // final frame lands at rest.
        beats.Add(new Beat { El = buttons, Start = 3.9f, Dur = 0.5f, Kind = 2 });
        // Every beat starts invisible, and Render raises each one's opacity as its start time
        // arrives.
        foreach (var b in beats) b.El.style.opacity = 0f;

        // Uses real time since startup, so the reveal runs at the same pace whatever the game's
        // time scale.
        float t0 = Time.realtimeSinceStartup;
        void Render(float t) {
            foreach (var b in beats) {
                // Progress of this beat from 0 to 1. Before Start it stays 0, so the element stays
                // invisible.
                float p = Mathf.Clamp01((t - b.Start) / b.Dur);
                // Cubic ease-out, fast at first and slowing into place. Example: p = 0.5 gives e =
                // 1 - 0.125 = 0.875.
                float e = 1f - Mathf.Pow(1f - p, 3f);
                // A bounce beat becomes fully opaque after a third of its duration while its scale
                // keeps settling. The other kinds fade in linearly over the whole beat.
                b.El.style.opacity = b.Kind == 1 ? Mathf.Clamp01(p * 3f) : p;
                // At rest, every beat clears its translate and scale whatever its kind, so Skip
                // leaves nothing offset or enlarged.
                if (p >= 1f) {
                    b.El.style.translate = new Translate(0, 0);
                    b.El.style.scale = new Scale(Vector3.one);
                } else if (b.Kind == 1) {
                    // Worked value: at p = 0.5, e = 0.875 gives s = 2.2 - 1.05 = 1.15.
                    float s = 2.2f - 1.2f * e; // settling bounce: from large down to 1
                    b.El.style.scale = new Scale(new Vector3(s, s, 1f));
                } else if (b.Kind == 2) {
                    // Rise: the element starts 10 pixels low and eases up into place.
                    b.El.style.translate = new Translate(0, 10f * (1f - e));
                } else if (b.Kind == 3) {
                    // Slide: the element starts 14 pixels to the left and eases right into place.
                    b.El.style.translate = new Translate(-14f * (1f - e), 0);
                }
            }
        }
        // Called by the scheduler; it renders at the elapsed real time.
        void Tick() {
            float t = Time.realtimeSinceStartup - t0;
            Render(t);
            // Past 4.6 seconds the timer stops, and later clicks no longer call Skip.
            if (t > 4.6f) { revealTimer.Pause(); skipReveal = null; }
        }
        void Skip() {
            revealTimer?.Pause();
            // 99 seconds is past every beat's end, so every progress value clamps to 1.
            Render(99f); // every beat to its rest state
            skipReveal = null;
        }
        skipReveal = Skip;
        // Runs Tick every 16 milliseconds on the panel's scheduler.
        revealTimer = panel.schedule.Execute(Tick).Every(16);
    }

    // Tick of the match's biggest clash, for the "Watch the best fight" button.
    private int bestFightTick;

    /// <summary>
    /// Called from the best-fight button's clicked handler, with the button passed in so failures
    /// can be shown on it. The replay restarts 480 ticks before bestFightTick, floored at tick 0;
    /// that is 8 seconds by the divide-by-60 used for every clock here.
    /// </summary>
    private void WatchBestFight(Button button) {
        // The replay path is read at click time; a failed TryRead covers missing and unreadable
        // files alike.
        string path = client != null ? client.LastSavedReplayPath : null;
        if (string.IsNullOrEmpty(path) || !ReplayFile.TryRead(path, out var replay, out _)) {
            button.text = "Replay not available";
            // The text reverts after 2500 milliseconds, so the button can be tried again.
            button.schedule.Execute(() => button.text = "Watch the best fight").StartingIn(2500);
            return;
        }
        // Start some seconds before the fight, so the player can orient themselves.
        MatchSession.RestartReplay(replay, Mathf.Max(0, bestFightTick - 480), 1f, false);
    }

    // --- data ---

    // One line per player: which race, what they did, and their most-fielded unit.
    private static List<Row> BuildRows(EntityManager em, LockstepClient client,
        DynamicBuffer<PlayerMatchStat> players, DynamicBuffer<FieldedByType> fielded, int seconds) {
        // Rows come out in slot order with empty slots skipped. AddAward's tie-break and the order
        // of per-player graph lines both rest on this order.
        var rows = new List<Row>();
        // Indexed by slot below, so the label array must hold an entry for every named slot.
        string[] races = CommsPanel.ReadRaceLabels();

        // Unit names come from the catalog, flying and cloaking from the stat overrides.
        var catQuery = em.CreateEntityQuery(typeof(UnitCatalogEntry));
        var statsQuery = em.CreateEntityQuery(typeof(UnitStatOverride));
        DynamicBuffer<UnitCatalogEntry> catalog = default;
        DynamicBuffer<UnitStatOverride> stats = default;
        // Both singletons are required together. Without either one, favourites fall back to "unit
        // N" and no unit counts as flying or cloaked.
        bool hasCatalog = !catQuery.IsEmptyIgnoreFilter && !statsQuery.IsEmptyIgnoreFilter;
        if (hasCatalog) {
            catalog = em.GetBuffer<UnitCatalogEntry>(catQuery.GetSingletonEntity());
            stats = em.GetBuffer<UnitStatOverride>(statsQuery.GetSingletonEntity());
        }
        catQuery.Dispose();
        statsQuery.Dispose();

        var upgQuery = em.CreateEntityQuery(typeof(PlayerUnitUpgrades));
        DynamicBuffer<PlayerUnitUpgrades> upgrades = default;
        bool hasUpgrades = !upgQuery.IsEmptyIgnoreFilter;
        // Without the upgrades singleton, unit upgrades add nothing to a row's count.
        if (hasUpgrades) upgrades = em.GetBuffer<PlayerUnitUpgrades>(upgQuery.GetSingletonEntity());
        upgQuery.Dispose();

        // Income upgrades and tier unlocks live on the economy singleton, one entry per slot.
        var ecoQuery = em.CreateEntityQuery(typeof(PlayerEconomy));
        DynamicBuffer<PlayerEconomy> economy = default;
        bool hasEconomy = !ecoQuery.IsEmptyIgnoreFilter;
        if (hasEconomy) economy = em.GetBuffer<PlayerEconomy>(ecoQuery.GetSingletonEntity());
        ecoQuery.Dispose();
        // The upgrades buffer is read as six equal blocks, one per slot. Example: 24 entries gives
        // 4 per slot, and slot 2 reads entries 8 to 11.
        int upgradesPerType = hasUpgrades ? upgrades.Length / 6 : 0;

        // Covers at most six slots and never reads past the stats buffer's length.
        for (int slot = 0; slot < 6 && slot < players.Length; slot++) {
            // An empty name marks an unused slot, which gets no row and so no awards, table line
            // or player graph line.
            if (string.IsNullOrEmpty(client.PlayerNames[slot])) continue;
            var s = players[slot];
            var row = new Row {
                Slot = slot, Name = client.NameOfPlayer(slot), Race = races[slot],
                Fielded = s.UnitsFielded, Lost = s.UnitsLost, Kills = s.Kills,
                Damage = s.DamageDealt / 65536f, Healing = s.HealingDone / 65536f,
                BitsEarned = s.BitsEarned / 65536f, BitsSpent = s.BitsSpent / 65536f, Favourite = "-"
            };
            // Rates are taken over the whole match: 1200 damage over 600 seconds gives 2.0.
            row.Dps = row.Damage / seconds;
            row.Hps = row.Healing / seconds;
            int upg = 0;
            // Each set bit in a mask counts as one owned upgrade; countbits adds them up across
            // the slot's block.
            if (hasUpgrades) for (int u = 0; u < upgradesPerType; u++) upg += math.countbits(upgrades[slot * upgradesPerType + u].OwnedMask);
            // Each income upgrade counts as one, and each tier above the first counts as one. A
            // highest tier of 3 adds 2, and a tier of 1 or 0 adds nothing.
            if (hasEconomy && slot < economy.Length) upg += economy[slot].IncomeUpgradesPurchased + Mathf.Max(0, economy[slot].HighestTierUnlocked - 1);
            row.Upgrades = upg;

            for (int t = 0; t < fielded.Length; t++) {
                if (fielded[t].Slot != slot) continue;
                int type = fielded[t].UnitType;
                // The test is strictly greater, so on a tie the entry found first in the buffer
                // stays the favourite.
                if (fielded[t].Count > row.FavouriteCount) {
                    row.FavouriteCount = fielded[t].Count;
                    row.Favourite = hasCatalog && type < catalog.Length ? catalog[type].DisplayName.ToString() : "unit " + type;
                }
                // Types past the override buffer, or without an override, never add to
                // FlyingOrCloaked.
                if (!hasCatalog || type >= stats.Length || !stats[type].HasOverride) continue;
                // A unit type that both flies and cloaks is counted once.
                if (stats[type].Flight.IsFlying || stats[type].Defense.IsCloaked) row.FlyingOrCloaked += fielded[t].Count;
            }
            rows.Add(row);
        }
        return rows;
    }

    // A card for each thing the match was about: aggression, healing, flying or cloaked units,
    // upgrades, bits earned, the biggest clash, the zone tug of war and any Digital Wipe. Each
    // player award goes to the single best player across both teams.
    private VisualElement BuildAwards(List<Row> rows, MatchStatsData data, DynamicBuffer<ArmySample> samples,
        LockstepClient client, int seconds) {
        // Cards wrap onto further lines when they do not fit on one row.
        var grid = new VisualElement();
        grid.style.flexDirection = FlexDirection.Row;
        grid.style.flexWrap = Wrap.Wrap;
        grid.style.marginBottom = 2;
        // Each player award is left out when no player scores above zero.
        AddAward(grid, "Aggro", rows, r => r.Dps, v => $"{v:0.0} damage per second");
        AddAward(grid, "Healer", rows, r => r.Hps, v => $"{v:0.0} healing per second");
        AddAward(grid, "Specialist", rows,
            r => r.FlyingOrCloaked, v => $"{(int)v} flying or cloaked units");
        AddAward(grid, "Techy", rows, r => r.Upgrades, v => $"{(int)v} upgrades");
        AddAward(grid, "Bit tycoon", rows, r => r.BitsEarned, v => $"{(int)v:N0} bits earned");
        // A zero total means no clash was recorded, so no card is added.
        if (data.PeakClashTotal > 0)
            grid.Add(Card("Biggest clash", $"{data.PeakClashTotal} units",
                $"{data.PeakClashA} vs {data.PeakClashB}, at {Clock(data.PeakClashTick / 60)}"));
        // Zone time in whole seconds across both teams; with less than one second in total, the
        // card is left out.
        int zoneSeconds = (data.ZoneTicksA + data.ZoneTicksB) / 60;
        if (zoneSeconds > 0) {
            // When the two teams have equal zone time, Team A is named as the leader.
            bool aLed = data.ZoneTicksA >= data.ZoneTicksB;
            // The share is of the whole match, not of the zone time. Example: a 600 second match
            // is 36000 ticks, so Team A with 20000 zone ticks gets round(55.6) = 56%.
            int share = Mathf.RoundToInt(100f * (aLed ? data.ZoneTicksA : data.ZoneTicksB) / (seconds * 60f));
            grid.Add(Card("Tug of war", $"Team {(aLed ? "A" : "B")} led {share}% of the time",
                $"the zone lead changed hands {data.LeadChanges} time{(data.LeadChanges == 1 ? "" : "s")}"));
        }
        // A wipe tick of zero means that team suffered no wipe.
        if (data.WipeTickOnA > 0)
            grid.Add(Card("Digital Wipe", $"Team A lost {data.WipeCountOnA} units",
                "at " + Clock(data.WipeTickOnA / 60)));
        if (data.WipeTickOnB > 0)
            grid.Add(Card("Digital Wipe", $"Team B lost {data.WipeCountOnB} units",
                "at " + Clock(data.WipeTickOnB / 60)));
        return grid;
    }

    /// <summary>
    /// Scans the rows for the largest value and adds one card that names that player and describes
    /// the value.
    /// </summary>
    private static void AddAward(VisualElement grid, string title, List<Row> rows,
        System.Func<Row, float> value, System.Func<float, string> describe) {
        int best = -1;
        float bestValue = 0f;
        for (int i = 0; i < rows.Count; i++) {
            float v = value(rows[i]);
            // bestValue starts at 0, so only a positive value can win. On a tie the earlier row,
            // the lower slot, keeps the award.
            if (v > bestValue) { bestValue = v; best = i; }
        }
        if (best < 0) return; // nobody distinguished themselves: the award stays unawarded
        // Coloured by team, so both teams' winners read at a glance.
        grid.Add(Card(title, rows[best].Name, describe(bestValue),
            rows[best].Slot < 3 ? CommsPanel.TeamAColor : CommsPanel.TeamBColor));
    }

    /// <summary>
    /// A card with fixed styling: title and headline on one line, detail below. headlineColor
    /// defaults to a pale blue-white.
    /// </summary>
    private static VisualElement Card(string title, string headline, string detail,
        Color? headlineColor = null) {
        var card = new VisualElement();
        card.style.minWidth = 130;
        card.style.maxWidth = 300;
        card.style.marginRight = 6;
        card.style.marginBottom = 6;
        card.style.paddingTop = card.style.paddingBottom = 3;
        card.style.paddingLeft = card.style.paddingRight = 9;
        card.style.backgroundColor = new Color(0.08f, 0.12f, 0.18f, 1f);
        SetRadius(card, 6);
        var top = new VisualElement();
        top.style.flexDirection = FlexDirection.Row;
        top.style.alignItems = Align.Center;
        top.Add(new Label(title) { style = { fontSize = 11, marginRight = 6, color = new Color(0.55f, 0.65f, 0.75f) } });
        var h = new Label(headline) { style = { fontSize = 13, unityFontStyleAndWeight = FontStyle.Bold,
            color = headlineColor ?? new Color(0.88f, 0.95f, 1f) } };
        // Player names appear as headlines, so rich text is off and any tags in a name show as
        // typed.
        h.enableRichText = false;
        top.Add(h);
        card.Add(top);
        var d = new Label(detail) { style = { fontSize = 11, color = new Color(0.6f, 0.7f, 0.8f) } };
        card.Add(d);
        return card;
    }

    // The match's two graphs behind one toggle, so the panel keeps its height: army size over
    // time, and income. Either one alone is shown without the toggle.
    private static VisualElement BuildGraphTabs(VisualElement army, VisualElement income) {
        // A lone graph is returned without a wrapper, so no switch row is built; if both are null,
        // the result is null.
        if (army == null) return income;
        if (income == null) return army;
        var wrap = new VisualElement();
        var switchRow = new VisualElement();
        switchRow.style.flexDirection = FlexDirection.Row;
        switchRow.style.marginBottom = 3;
        Button armyTab = null;
        Button incomeTab = null;
        // Shows exactly one graph and sets the other to display none, so it takes no space; the
        // tab buttons' backgrounds follow.
        void Show(bool showArmy) {
            army.style.display = showArmy ? DisplayStyle.Flex : DisplayStyle.None;
            income.style.display = showArmy ? DisplayStyle.None : DisplayStyle.Flex;
            Mark(armyTab, showArmy);
            Mark(incomeTab, !showArmy);
        }
        armyTab = SwitchButton("Army size", () => Show(true));
        incomeTab = SwitchButton("Income", () => Show(false));
        switchRow.Add(armyTab);
        switchRow.Add(incomeTab);
        wrap.Add(switchRow);
        wrap.Add(army);
        wrap.Add(income);
        // Must run after both buttons exist, because Mark writes to their style. The army graph is
        // shown first.
        Show(true);
        return wrap;
    }

    /// <summary>
    /// The header gets an empty badge cell and each player row gets its rank badge, so the name
    /// column lines up under the header.
    /// </summary>
    private VisualElement BuildTable(List<Row> rows) {
        var wrap = new VisualElement();
        wrap.style.marginBottom = 6;
        // The header has no separate name colour.
        var header = TableRow(Headers, new Color(0.55f, 0.65f, 0.75f), null, header: true);
        AddBadgeCell(header, null, header: true);
        wrap.Add(header);
        foreach (var row in rows) {
            var r = row;
            // Eleven cells in Headers order. Damage, healing and bits are truncated to whole
            // numbers with thousands separators, and rates are shown to one decimal.
            string[] cells = { r.Name + (r.Slot == client.PlayerId ? " (you)" : ""), r.Race,
                r.Fielded.ToString(), r.Lost.ToString(), r.Kills.ToString(),
                ((int)r.Damage).ToString("N0"), r.Dps.ToString("0.0"), ((int)r.Healing).ToString("N0"),
                r.Hps.ToString("0.0"), ((int)r.BitsEarned).ToString("N0"), r.Upgrades.ToString() };
            // The name takes its team's colour, so the teams read at a glance down the column.
            Color nameColor = r.Slot < 3 ? CommsPanel.TeamAColor : CommsPanel.TeamBColor;
            // The local player's row gets the highlighted background.
            var line = TableRow(cells, new Color(0.85f, 0.9f, 0.95f), nameColor,
                header: false, highlight: r.Slot == client.PlayerId);
            // The badge may be null; the cell then stays empty but keeps its width.
            AddBadgeCell(line, client.BadgeOfPlayer(r.Slot), header: false);
            wrap.Add(line);
        }
        return wrap;
    }

    // The rank badge goes in front of the name; the name cell gives up the badge's width, so
    // every other column stays aligned.
    private static void AddBadgeCell(VisualElement row, AccountClient.RankInfo badge, bool header) {
        // A 20 by 20 cell plus a 4 pixel margin, BadgeColumn wide in total.
        var cell = new VisualElement();
        cell.style.width = 20;
        cell.style.height = 20;
        cell.style.marginRight = 4;
        cell.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
        cell.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
        cell.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
        // Header rows always get an empty cell.
        if (!header && badge != null) RankStyle.ApplyBadge(cell, badge);
        // Inserted at index 0, ahead of the name label, which becomes child 1.
        row.Insert(0, cell);
        // Narrowing the name by BadgeColumn keeps the row's total width: 190 becomes 166, plus the
        // 24 the badge takes.
        if (row.childCount > 1 && row[1] is Label name)
            name.style.width = Widths[0] - BadgeColumn;
    }

    /// <summary>
    /// Builds one flex row of fixed-width labels, taking each width from Widths by column index, so
    /// cells must not outnumber the widths.
    /// </summary>
    private static VisualElement TableRow(string[] cells, Color color, Color? nameColor,
        bool header, bool highlight = false) {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.height = header ? 20 : 22;
        row.style.alignItems = Align.Center;
        if (highlight) row.style.backgroundColor = new Color(0.12f, 0.30f, 0.45f, 0.6f);
        if (header) {
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = new Color(0.27f, 0.35f, 0.45f);
        }
        for (int i = 0; i < cells.Length; i++) {
            var label = new Label(cells[i]);
            // Cell text, including player names, is shown literally.
            label.enableRichText = false;
            label.style.width = Widths[i];
            label.style.fontSize = 12;
            label.style.overflow = Overflow.Hidden;
            // Name and race align left; the numeric columns align right so their digits line up.
            label.style.unityTextAlign = i < 2 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            // Only the first column takes nameColor, and only when one is given.
            label.style.color = i == 0 && nameColor != null ? nameColor.Value : color;
            if (i == 0 && !header) label.style.unityFontStyleAndWeight = FontStyle.Bold;
            row.Add(label);
        }
        return row;
    }

    // --- army-size graph ---

    // Army size (or value) over time, by team or by player, with Digital Wipes marked as white
    // lines and tier unlocks marked on a strip below.
    private VisualElement BuildTimeline(DynamicBuffer<ArmySample> samples, DynamicBuffer<IncomeEvent> events,
        MatchStatsData data, List<Row> rows) {
        // Samples and tier-unlock events are copied into lists, so the drawing and hover closures
        // never read the ECS buffers after this call returns.
        var points = new List<ArmySample>();
        for (int i = 0; i < samples.Length; i++) points.Add(samples[i]);
        var evs = new List<IncomeEvent>();
        for (int i = 0; i < events.Length; i++)
            if (events[i].Kind == IncomeEventKind.TierUnlock) evs.Add(events[i]); // tier unlocked

        // The time axis runs to the later of the last sample and the match's final tick, and every
        // x position is a tick divided by this value.
        int lastTick = Mathf.Max(points[points.Count - 1].Tick, data.Ticks);
        int wipeA = data.WipeTickOnA, wipeB = data.WipeTickOnB;
        // View state shared by the closures below. The switches change byPlayer and asValue, the
        // pointer handlers change the hover indices, and the paint callbacks read all of them.
        bool byPlayer = false;
        bool asValue = false;
        // -1 means nothing is hovered. hoverTick holds the tick of whichever sample or event is
        // hovered.
        int hoverTick = -1, hoverSample = -1;
        int hoverEvent = -1;

        // Vertical inset in pixels, so the top and bottom of each line are not cut off at the
        // graph's edges.
        const float pad = 4f;
        List<IncomeSeries> series = null;
        // Never below 1, which keeps the y mapping from dividing by zero when every value is zero.
        float maxValue = 1f;

        // One point's value from a sample: a unit count or an army value, 0 past the slots it holds.
        float Value(int slot, int i) {
            // Reads the per-slot value list or the count list, whichever the Value switch chose.
            FixedList64Bytes<int> list = asValue ? points[i].ValueBy : points[i].CountBy;
            return slot >= list.Length ? 0f : list[slot];
        }

        // Player lines come only from rows, so empty slots draw no line. Team lines sum slots 0 to
        // 2 and slots 3 to 5 at every sample, whether or not those slots have players.
        List<IncomeSeries> BuildArmySeries() {
            var result = new List<IncomeSeries>();
            const int teamSize = 3;
            if (byPlayer) {
                foreach (var row in rows) {
                    var y = new float[points.Count];
                    for (int i = 0; i < y.Length; i++) y[i] = Value(row.Slot, i);
                    // Slots 3 and above are drawn dashed and belong to Team B.
                    result.Add(new IncomeSeries { Y = y, Color = PlayerColors[row.Slot % PlayerColors.Length],
                        Dashed = row.Slot >= teamSize, Name = row.Name, Team = row.Slot >= teamSize ? 1 : 0 });
                }
            } else {
                for (int team = 0; team < 2; team++) {
                    var y = new float[points.Count];
                    for (int i = 0; i < y.Length; i++)
                        for (int slot = team * teamSize; slot < team * teamSize + teamSize; slot++) y[i] += Value(slot, i);
                    result.Add(new IncomeSeries { Y = y, Color = team == 0 ? TeamLineA : TeamLineB,
                        Name = team == 0 ? "Team A" : "Team B", Team = team });
                }
            }
            return result;
        }

        var wrap = new VisualElement();
        wrap.style.backgroundColor = new Color(0.08f, 0.12f, 0.18f, 1f);
        SetRadius(wrap, 6);
        wrap.style.paddingTop = wrap.style.paddingBottom = 6;
        wrap.style.paddingLeft = wrap.style.paddingRight = 10;
        wrap.style.marginBottom = 8;

        // Caption describes whatever the switches last chose.
        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.justifyContent = Justify.SpaceBetween;
        header.style.alignItems = Align.Center;
        var caption = new Label() { style = { fontSize = 11, color = new Color(0.55f, 0.65f, 0.75f) } };
        header.Add(caption);
        var switches = new VisualElement();
        switches.style.flexDirection = FlexDirection.Row;
        header.Add(switches);
        // Declared before the closures that use them and assigned further down; Refresh must not
        // run until they are assigned.
        Button teamButton = null, playerButton = null, countButton = null, valueButton = null;
        // Shows the top of the y scale; it ignores picking so it does not block hover on the
        // graph.
        var maxLabel = new Label() { pickingMode = PickingMode.Ignore,
            style = { position = Position.Absolute, left = 2, top = 0, fontSize = 10, color = new Color(0.55f, 0.65f, 0.75f) } };
        wrap.Add(header);

        var graph = new VisualElement();
        graph.style.height = 70;
        graph.style.marginTop = 4;
        graph.Add(maxLabel);
        var axis = new VisualElement();
        axis.style.flexDirection = FlexDirection.Row;
        axis.style.justifyContent = Justify.SpaceBetween;
        axis.Add(SmallLabel("0:00"));
        axis.Add(SmallLabel(Clock(lastTick / 60)));
        var strip = new VisualElement();
        strip.style.height = 36; // row A y=0.25, middle line y=0.5, row B y=0.75 of the content height
        strip.style.marginTop = 2;
        // Label tops of 1 and 21 place "A" and "B" beside the two event rows.
        Label stripA = SmallLabel("A"), stripB = SmallLabel("B");
        stripA.pickingMode = stripB.pickingMode = PickingMode.Ignore;
        stripA.style.position = stripB.style.position = Position.Absolute;
        stripA.style.left = stripB.style.left = 2;
        stripA.style.top = 1;
        stripB.style.top = 21;
        strip.Add(stripA);
        strip.Add(stripB);

        // Positioned absolutely within wrap and ignoring picking, so the pointer keeps reaching
        // the graph beneath it.
        var tip = new VisualElement();
        tip.pickingMode = PickingMode.Ignore;
        tip.style.position = Position.Absolute;
        tip.style.display = DisplayStyle.None;
        tip.style.backgroundColor = new Color(0.04f, 0.08f, 0.12f, 0.97f);
        SetBorder(tip, 1f, new Color(0.23f, 0.32f, 0.41f));
        SetRadius(tip, 6);
        tip.style.paddingTop = tip.style.paddingBottom = 5;
        tip.style.paddingLeft = tip.style.paddingRight = 9;

        var legend = new VisualElement();
        legend.style.flexDirection = FlexDirection.Row;
        legend.style.flexWrap = Wrap.Wrap;
        legend.style.alignItems = Align.Center;
        legend.style.marginTop = 0;

        // With per-player lines, a team tag heads each team's entries.
        void RefreshLegend() {
            legend.Clear();
            // Series arrive with Team A before Team B, so each team's tag is added once, where the
            // team changes. The team view adds no tags.
            int last = -1;
            foreach (var s in series) {
                if (byPlayer && s.Team != last) {
                    last = s.Team;
                    var tag = SmallLabel(s.Team == 0 ? "TEAM A" : "TEAM B");
                    tag.style.marginLeft = s.Team == 0 ? 0 : 10;
                    tag.style.marginRight = 6;
                    legend.Add(tag);
                }
                legend.Add(LegendEntry(s));
            }
        }

        // Falls back to a one-based label when the slot has no row.
        string PlayerName(int slot) {
            foreach (var row in rows) if (row.Slot == slot) return row.Name;
            return "Player " + (slot + 1);
        }
        // A tier unlock takes its player's colour in the per-player view, its team's otherwise.
        Color EventColor(IncomeEvent e) => byPlayer ? PlayerColors[e.Slot % PlayerColors.Length]
            : e.Team == 0 ? TeamLineA : TeamLineB;
        // Tier events sit at a quarter of the height for Team A and three quarters for Team B,
        // with x clamped to the strip.
        Vector2 EventPos(IncomeEvent e, float w, float h) => new Vector2(
            Mathf.Clamp(w * e.Tick / lastTick, 0f, w), e.Team == 0 ? h * 0.25f : h * 0.75f);

        // A tooltip row: an optional colour swatch, then the text.
        void AddTipLine(string text, Color swatch, bool isHeader = false) {
            var line = new VisualElement();
            line.pickingMode = PickingMode.Ignore;
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.Center;
            // Passing default, a colour with zero alpha, leaves the swatch out; the clock header
            // lines use this.
            if (swatch.a > 0f) {
                var box = new VisualElement();
                box.pickingMode = PickingMode.Ignore;
                box.style.width = box.style.height = 9;
                box.style.marginRight = 6;
                box.style.backgroundColor = swatch;
                SetRadius(box, 2);
                line.Add(box);
            }
            var label = new Label(text);
            label.pickingMode = PickingMode.Ignore;
            label.enableRichText = false;
            label.style.fontSize = 12;
            label.style.color = isHeader ? new Color(0.55f, 0.65f, 0.75f) : new Color(0.9f, 0.94f, 0.97f);
            label.style.marginTop = label.style.marginBottom = 0;
            label.style.paddingTop = label.style.paddingBottom = 0;
            line.Add(label);
            tip.Add(line);
        }

        // Builds the tooltip for the hovered event if there is one, otherwise for the hovered
        // sample with one line per series.
        void RefreshTip() {
            tip.Clear();
            if (hoverEvent >= 0) {
                var ev = evs[hoverEvent];
                AddTipLine(Clock(ev.Tick / 60), default, true);
                AddTipLine($"{PlayerName(ev.Slot)} unlocked Tier {ev.Level} ({(ev.Team == 0 ? "Team A" : "Team B")})",
                    EventColor(ev));
                return;
            }
            AddTipLine(Clock(points[hoverSample].Tick / 60), default, true);
            foreach (var s in series) {
                // Values are truncated to whole units or bits for display.
                int v = (int)s.Y[hoverSample];
                AddTipLine(asValue ? $"{s.Name}: {v:N0} bits" : $"{s.Name}: {v} units", s.Color);
            }
        }
        // Shared hover update for the graph and the strip. It stores the indices, repaints both so
        // the guide moves on each, and then hides or places the tip.
        void SetHover(int sample, int eventIndex, Vector2 worldPos) {
            // The tip's contents are rebuilt only when the hovered sample or event changes, not on
            // every pointer move; its position still follows the pointer.
            bool changed = sample != hoverSample || eventIndex != hoverEvent;
            hoverSample = sample;
            hoverEvent = eventIndex;
            hoverTick = eventIndex >= 0 ? evs[eventIndex].Tick : sample >= 0 ? points[sample].Tick : -1;
            graph.MarkDirtyRepaint();
            strip.MarkDirtyRepaint();
            // Both indices at -1 mean nothing is hovered, which hides the tip.
            if (hoverTick < 0) { tip.style.display = DisplayStyle.None; return; }
            if (changed) RefreshTip();
            tip.style.display = DisplayStyle.Flex;
            // Converts the pointer position from world space into wrap's space, because the tip is
            // a child of wrap.
            var local = wrap.WorldToLocal(worldPos);
            // Beside the pointer, flipped left near the right edge and below it near the top.
            float tipWidth = tip.resolvedStyle.width, tipHeight = tip.resolvedStyle.height;
            // Before the tip's first layout its size is unknown, so an estimate of 190 by 60 is
            // used for the flip tests.
            if (float.IsNaN(tipWidth) || tipWidth < 1f) tipWidth = 190f;
            if (float.IsNaN(tipHeight) || tipHeight < 1f) tipHeight = 60f;
            float left = local.x + 16f;
            // Example: wrap 900 wide, pointer at x 800, tip 190 wide. 816 + 190 passes 896, so the
            // tip moves to 800 - 190 - 16 = 594.
            if (left + tipWidth > wrap.layout.width - 4f) left = local.x - tipWidth - 16f;
            float top = local.y - tipHeight - 10f;
            if (top < 4f) top = local.y + 14f;
            tip.style.left = left;
            tip.style.top = top;
        }

        // Rebuilds the series from the current switches, rescales to the new maximum, and updates
        // the captions, button marks and legend. It also clears the hover, since a held hover
        // would point into the old series.
        void Refresh() {
            series = BuildArmySeries();
            maxValue = 1f;
            foreach (var s in series) foreach (float v in s.Y) maxValue = Mathf.Max(maxValue, v);
            maxLabel.text = asValue ? $"{(int)maxValue:N0} bits" : $"{(int)maxValue} units";
            caption.text = (asValue ? "Army value over time" : "Army size over time")
                + (byPlayer ? " (by player)" : " (by team)") + "  -  a white line marks a Digital Wipe";
            Mark(teamButton, !byPlayer);
            Mark(playerButton, byPlayer);
            Mark(countButton, !asValue);
            Mark(valueButton, asValue);
            RefreshLegend();
            SetHover(-1, -1, Vector2.zero);
            graph.MarkDirtyRepaint();
            strip.MarkDirtyRepaint();
        }
        // Each switch sets its flag and refreshes; pressing the option already selected just
        // rebuilds the same view.
        void SetByPlayer(bool v) { byPlayer = v; Refresh(); }
        void SetAsValue(bool v) { asValue = v; Refresh(); }
        teamButton = SwitchButton("By team", () => SetByPlayer(false));
        playerButton = SwitchButton("By player", () => SetByPlayer(true));
        countButton = SwitchButton("Count", () => SetAsValue(false));
        valueButton = SwitchButton("Value", () => SetAsValue(true));
        switches.Add(teamButton);
        switches.Add(playerButton);
        playerButton.style.marginRight = 10;
        switches.Add(countButton);
        switches.Add(valueButton);

        // Runs whenever a repaint is requested and reads the shared state as it is at that moment.
        graph.generateVisualContent += ctx => {
            var p = ctx.painter2D;
            float w = graph.contentRect.width, h = graph.contentRect.height;
            // Skips painting until layout gives a usable size and Refresh has built the series.
            if (w < 10f || h < 10f || lastTick <= 0 || series == null) return;
            p.lineWidth = 1f;
            p.strokeColor = new Color(0.55f, 0.65f, 0.75f, 0.18f);
            for (int g = 1; g <= 3; g++) { // three gridlines
                // Gridlines at a quarter, a half and three quarters of the padded height. On a 70
                // pixel graph, g = 2 gives 66 - 62 * 0.5 = 35.
                float y = h - pad - (h - 2 * pad) * g / 4f;
                p.BeginPath();
                p.MoveTo(new Vector2(0, y));
                p.LineTo(new Vector2(w, y));
                p.Stroke();
            }
            p.lineWidth = 2f;
            p.lineJoin = LineJoin.Round;
            var pts = new List<Vector2>();
            foreach (var s in series) {
                pts.Clear();
                for (int i = 0; i < points.Count; i++) {
                    float x = w * points[i].Tick / lastTick;
                    // A value of 0 maps to h - pad and maxValue maps to pad. Example: h 70 and a
                    // value of half the maximum give 66 - 31 = 35.
                    float y = h - pad - (h - 2 * pad) * s.Y[i] / maxValue;
                    pts.Add(new Vector2(x, y));
                }
                p.strokeColor = s.Color;
                if (s.Dashed) StrokeDashed(p, pts, 6f, 4f); // Team B's players
                else {
                    p.BeginPath();
                    p.MoveTo(pts[0]);
                    for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
                    p.Stroke();
                }
            }

            // Digital Wipes as white vertical lines.
            p.strokeColor = new Color(1f, 1f, 1f, 0.8f);
            p.lineWidth = 1f;
            // Both teams' wipe ticks; zero means no wipe.
            foreach (int wipe in new[] { wipeA, wipeB }) {
                if (wipe <= 0) continue;
                float wx = Mathf.Clamp(w * wipe / lastTick, 0f, w);
                p.BeginPath();
                p.MoveTo(new Vector2(wx, 0));
                p.LineTo(new Vector2(wx, h));
                p.Stroke();
            }

            if (hoverTick < 0) return;
            // Draws the guide at the hovered tick. For an event hover, hoverSample is -1, so only
            // the guide is drawn and no dots.
            float hx = Mathf.Clamp(w * hoverTick / lastTick, 0f, w);
            DrawGuide(p, hx, h);
            if (hoverSample >= 0) foreach (var s in series) {
                p.fillColor = s.Color;
                p.BeginPath();
                p.Arc(new Vector2(hx, h - pad - (h - 2 * pad) * s.Y[hoverSample] / maxValue),
                      3.5f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.ClosePath();
                p.Fill(UnityEngine.UIElements.FillRule.NonZero);
            }
        };

        // The strip shares hoverTick with the graph, so hovering either one draws the guide on
        // both.
        strip.generateVisualContent += ctx => {
            var p = ctx.painter2D;
            float w = strip.contentRect.width, h = strip.contentRect.height;
            if (w < 10f || h < 10f || lastTick <= 0) return;
            p.lineWidth = 1f;
            p.strokeColor = new Color(0.55f, 0.65f, 0.75f, 0.22f); // top and bottom edges and middle line
            // Lines along the top edge, the middle and the bottom edge; the half-pixel offsets
            // keep the 1 pixel edge lines inside the strip.
            foreach (float y in new float[] { 0.5f, h * 0.5f, h - 0.5f }) {
                p.BeginPath();
                p.MoveTo(new Vector2(0, y));
                p.LineTo(new Vector2(w, y));
                p.Stroke();
            }
            if (hoverTick >= 0) DrawGuide(p, Mathf.Clamp(w * hoverTick / lastTick, 0f, w), h);
            for (int i = 0; i < evs.Count; i++)
                DrawTierIcon(p, EventPos(evs[i], w, h), EventColor(evs[i]), evs[i].Level, i == hoverEvent);
        };

        // Hovering the graph picks a sample and clears any event hover.
        graph.RegisterCallback<PointerMoveEvent>(e => {
            var r = graph.contentRect;
            if (r.width < 10f || lastTick <= 0) return;
            // Converts the pointer's x to a tick, clamped to the axis range.
            float tick = Mathf.Clamp01(e.localPosition.x / r.width) * lastTick;
            int nearest = 0;
            // Linear scan for the sample with the closest tick; at equal distance the earlier
            // sample wins.
            for (int i = 1; i < points.Count; i++) // few hundred samples; fine per move
                if (Mathf.Abs(points[i].Tick - tick) < Mathf.Abs(points[nearest].Tick - tick)) nearest = i;
            SetHover(nearest, -1, e.position);
        });
        graph.RegisterCallback<PointerLeaveEvent>(_ => SetHover(-1, -1, Vector2.zero));
        strip.RegisterCallback<PointerMoveEvent>(e => {
            var r = strip.contentRect;
            if (r.width < 10f || lastTick <= 0) return;
            int nearest = -1;
            // Only an event within 12 pixels of the pointer is hovered; otherwise nearest stays -1
            // and the tip hides.
            float best = 12f;
            for (int i = 0; i < evs.Count; i++) {
                float d = (EventPos(evs[i], r.width, r.height) - (Vector2)e.localPosition).magnitude;
                if (d < best) { best = d; nearest = i; }
            }
            SetHover(-1, nearest, e.position);
        });
        strip.RegisterCallback<PointerLeaveEvent>(_ => SetHover(-1, -1, Vector2.zero));

        // Key for the strip's icons, shown next to the line legend.
        var iconKey = new VisualElement();
        iconKey.style.flexDirection = FlexDirection.Row;
        iconKey.style.flexWrap = Wrap.Wrap;
        iconKey.style.alignItems = Align.Center;
        iconKey.style.marginTop = 0;
        iconKey.style.marginLeft = 14;
        // The key shows only tiers 2 and 3, matching DrawTierIcon's two pin counts.
        iconKey.Add(TierKeyEntry(2, new Color(0.8f, 0.87f, 0.94f), "Tier 2 unlocked (two lit pins)"));
        iconKey.Add(TierKeyEntry(3, new Color(0.8f, 0.87f, 0.94f), "Tier 3 unlocked (three lit pins)"));
        wrap.Add(graph);
        wrap.Add(axis);
        wrap.Add(strip);
        var legendLine = new VisualElement();
        legendLine.style.flexDirection = FlexDirection.Row;
        legendLine.style.flexWrap = Wrap.Wrap;
        legendLine.style.alignItems = Align.Center;
        legendLine.style.marginTop = 4;
        legendLine.Add(legend);
        legendLine.Add(iconKey);
        wrap.Add(legendLine);
        // Added last so the tooltip draws above the other children.
        wrap.Add(tip);
        // Runs once now that every button and element exists, filling in the starting
        // team-and-count view.
        Refresh();
        return wrap;
    }

    // Tier-unlock marker: a chip outline with legs and lit pins, two for tier 2, three for
    // tier 3, ringed while hovered.
    private static void DrawTierIcon(Painter2D p, Vector2 c, Color color, int level, bool ring) {
        // The ring is drawn first, so the icon sits on top of it.
        if (ring) DrawRing(p, c);
        p.strokeColor = color;
        p.lineWidth = 1.4f;
        p.lineCap = LineCap.Round;
        p.BeginPath();
        p.MoveTo(c + new Vector2(-6, -5));
        p.LineTo(c + new Vector2(6, -5));
        p.LineTo(c + new Vector2(6, 5));
        p.LineTo(c + new Vector2(-6, 5));
        p.ClosePath();
        p.MoveTo(c + new Vector2(-9, -2.5f));
        p.LineTo(c + new Vector2(-6, -2.5f));
        p.MoveTo(c + new Vector2(-9, 2.5f));
        p.LineTo(c + new Vector2(-6, 2.5f));
        p.MoveTo(c + new Vector2(6, -2.5f));
        p.LineTo(c + new Vector2(9, -2.5f));
        p.MoveTo(c + new Vector2(6, 2.5f));
        p.LineTo(c + new Vector2(9, 2.5f));
        p.Stroke();
        p.fillColor = color;
        // Any level below 3 gets two pins.
        int pins = level >= 3 ? 3 : 2;
        for (int i = 0; i < pins; i++) {
            // Two pins sit at x -2 and 2; three pins sit at -3, 0 and 3.
            float x = pins == 2 ? (i == 0 ? -2f : 2f) : (i - 1) * 3f;
            p.BeginPath();
            p.Arc(c + new Vector2(x, 0), 1.1f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill(UnityEngine.UIElements.FillRule.NonZero);
        }
    }

    /// <summary>
    /// Draws the tier icon into a 24 by 16 element, centred at (12, 8).
    /// </summary>
    private static VisualElement TierKeyEntry(int level, Color color, string text) {
        var entry = new VisualElement { style = {
            flexDirection = FlexDirection.Row, alignItems = Align.Center, marginRight = 16 } };
        var icon = new VisualElement();
        icon.style.width = 24;
        icon.style.height = 16;
        icon.style.marginRight = 5;
        icon.generateVisualContent += ctx => DrawTierIcon(ctx.painter2D, new Vector2(12, 8), color, level, false);
        entry.Add(icon);
        entry.Add(SmallLabel(text));
        return entry;
    }

    // --- income graph ---

    // Bits earned over time, by team or by player, as running totals or as a rate, with Bit
    // Miner purchases and destroyed mini-bases marked on a strip below.
    private VisualElement BuildIncomeGraph(DynamicBuffer<IncomeSample> samples, DynamicBuffer<IncomeEvent> events,
        DynamicBuffer<PlayerMatchStat> players, MatchStatsData data, List<Row> rows) {
        // Keeps miner purchases and mini-base losses; tier unlocks belong to the army graph.
        var evs = new List<IncomeEvent>();
        for (int i = 0; i < events.Length; i++)
            if (events[i].Kind == IncomeEventKind.Miner || events[i].Kind == IncomeEventKind.MiniBase) evs.Add(events[i]); // Bit Miner bought, mini-base destroyed

        // A leading point at tick 0 with zero totals makes every line start at the origin.
        var ticks = new List<int> { 0 };
        var totals = new List<float[]> { new float[6] }; // earned, cumulative, per player
        for (int i = 0; i < samples.Length; i++) {
            var row = new float[6];
            // Copies at most six entries per sample, fewer when the sample holds fewer; missing
            // slots stay 0.
            for (int p = 0; p < row.Length && p < samples[i].Earned.Length; p++) row[p] = samples[i].Earned[p];
            ticks.Add(samples[i].Tick);
            totals.Add(row);
        }
        // When the last sample falls before the final tick, the players' final earned bits are
        // appended as one more point.
        if (data.Ticks > ticks[ticks.Count - 1]) { // the finish always carries the true totals
            var row = new float[6];
            for (int p = 0; p < row.Length && p < players.Length; p++) row[p] = players[p].BitsEarned / 65536f;
            ticks.Add(data.Ticks);
            totals.Add(row);
        }
        // Three points means the zero start plus at least two more. With fewer, the income graph
        // is left out and BuildGraphTabs shows only the army graph.
        if (ticks.Count < 3) return null; // a single-step line is not worth a graph

        // The axis ends at the last point, which is the final tick whenever that tick came after
        // the last sample.
        int lastTick = ticks[ticks.Count - 1];
        // View state shared by the closures below, in the same way as in the army graph, with
        // asRate in place of asValue.
        bool byPlayer = false;
        bool asRate = false;
        int hoverTick = -1, hoverSample = -1;
        int hoverEvent = -1;

        const float pad = 4f;
        List<IncomeSeries> series = null;
        float maxValue = 1f;

        var wrap = new VisualElement();
        wrap.style.backgroundColor = new Color(0.08f, 0.12f, 0.18f, 1f);
        SetRadius(wrap, 6);
        wrap.style.paddingTop = wrap.style.paddingBottom = 6;
        wrap.style.paddingLeft = wrap.style.paddingRight = 10;
        wrap.style.marginBottom = 8;

        // Caption describes whatever the switches last chose.
        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.justifyContent = Justify.SpaceBetween;
        header.style.alignItems = Align.Center;
        var caption = new Label() { style = { fontSize = 11, color = new Color(0.55f, 0.65f, 0.75f) } };
        header.Add(caption);
        var switches = new VisualElement();
        switches.style.flexDirection = FlexDirection.Row;
        header.Add(switches);
        Button teamButton = null, playerButton = null, totalButton = null, rateButton = null;
        var maxLabel = new Label() { pickingMode = PickingMode.Ignore,
            style = { position = Position.Absolute, left = 2, top = 0, fontSize = 10, color = new Color(0.55f, 0.65f, 0.75f) } };
        wrap.Add(header);

        var graph = new VisualElement();
        graph.style.height = 70;
        graph.style.marginTop = 4;
        graph.Add(maxLabel);
        var axis = new VisualElement();
        axis.style.flexDirection = FlexDirection.Row;
        axis.style.justifyContent = Justify.SpaceBetween;
        axis.Add(SmallLabel("0:00"));
        axis.Add(SmallLabel(Clock(lastTick / 60)));
        var strip = new VisualElement();
        strip.style.height = 36; // row A y=0.25, middle line y=0.5, row B y=0.75 of the content height
        strip.style.marginTop = 2;
        Label stripA = SmallLabel("A"), stripB = SmallLabel("B");
        stripA.pickingMode = stripB.pickingMode = PickingMode.Ignore;
        stripA.style.position = stripB.style.position = Position.Absolute;
        stripA.style.left = stripB.style.left = 2;
        stripA.style.top = 1;
        stripB.style.top = 21;
        strip.Add(stripA);
        strip.Add(stripB);

        var tip = new VisualElement();
        tip.pickingMode = PickingMode.Ignore;
        tip.style.position = Position.Absolute;
        tip.style.display = DisplayStyle.None;
        tip.style.backgroundColor = new Color(0.04f, 0.08f, 0.12f, 0.97f);
        SetBorder(tip, 1f, new Color(0.23f, 0.32f, 0.41f));
        SetRadius(tip, 6);
        tip.style.paddingTop = tip.style.paddingBottom = 5;
        tip.style.paddingLeft = tip.style.paddingRight = 9;

        var legend = new VisualElement();
        legend.style.flexDirection = FlexDirection.Row;
        legend.style.flexWrap = Wrap.Wrap;
        legend.style.alignItems = Align.Center;
        legend.style.marginTop = 0;

        // With per-player lines, a team tag heads each team's entries.
        void RefreshLegend() {
            legend.Clear();
            int last = -1;
            foreach (var s in series) {
                if (byPlayer && s.Team != last) {
                    last = s.Team;
                    var tag = SmallLabel(s.Team == 0 ? "TEAM A" : "TEAM B");
                    tag.style.marginLeft = s.Team == 0 ? 0 : 10;
                    tag.style.marginRight = 6;
                    legend.Add(tag);
                }
                legend.Add(LegendEntry(s));
            }
        }

        string PlayerName(int slot) {
            foreach (var row in rows) if (row.Slot == slot) return row.Name;
            return "Player " + (slot + 1);
        }
        // A Bit Miner takes its buyer's colour in the per-player view; everything else its team's.
        Color EventColor(IncomeEvent e) => e.Kind == IncomeEventKind.Miner && byPlayer ? PlayerColors[e.Slot % PlayerColors.Length]
            : e.Team == 0 ? TeamLineA : TeamLineB;
        // Team A's markers sit at a quarter of the height and Team B's at three quarters; x is the
        // tick's share of lastTick.
        Vector2 EventPos(IncomeEvent e, float w, float h) => new Vector2(
            w * e.Tick / lastTick, e.Team == 0 ? h * 0.25f : h * 0.75f);

        // A tooltip row: an optional colour swatch, then the text.
        void AddTipLine(string text, Color swatch, bool isHeader = false) {
            var line = new VisualElement();
            line.pickingMode = PickingMode.Ignore;
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.Center;
            if (swatch.a > 0f) {
                var box = new VisualElement();
                box.pickingMode = PickingMode.Ignore;
                box.style.width = box.style.height = 9;
                box.style.marginRight = 6;
                box.style.backgroundColor = swatch;
                SetRadius(box, 2);
                line.Add(box);
            }
            var label = new Label(text);
            label.pickingMode = PickingMode.Ignore;
            label.enableRichText = false;
            label.style.fontSize = 12;
            label.style.color = isHeader ? new Color(0.55f, 0.65f, 0.75f) : new Color(0.9f, 0.94f, 0.97f);
            label.style.paddingTop = label.style.paddingBottom = 0;
            label.style.marginTop = label.style.marginBottom = 0;
            line.Add(label);
            tip.Add(line);
        }

        void RefreshTip() {
            tip.Clear();
            if (hoverEvent >= 0) {
                var ev = evs[hoverEvent];
                AddTipLine(Clock(ev.Tick / 60), default, true);
                string team = ev.Team == 0 ? "Team A" : "Team B";
                // A mini-base tooltip names only the team; a miner tooltip also names the buyer.
                string what = ev.Kind == IncomeEventKind.MiniBase
                    ? team + " mini-base destroyed"
                    : PlayerName(ev.Slot) + " bought a Bit Miner (" + team + ")";
                AddTipLine(what, EventColor(ev));
                return;
            }
            AddTipLine(Clock(ticks[hoverSample] / 60), default, true);
            foreach (var s in series) {
                float v = s.Y[hoverSample];
                // Rates are shown to one decimal, totals as whole bits with separators.
                AddTipLine(asRate ? $"{s.Name}: {v:0.0} bits/s" : $"{s.Name}: {(int)v:N0} total", s.Color);
            }
        }
        void SetHover(int sample, int eventIndex, Vector2 worldPos) {
            bool changed = sample != hoverSample || eventIndex != hoverEvent;
            hoverSample = sample;
            hoverEvent = eventIndex;
            // For a sample hover, the tick comes from the ticks list, which includes the added
            // zero start and final point.
            hoverTick = eventIndex >= 0 ? evs[eventIndex].Tick : sample >= 0 ? ticks[sample] : -1;
            graph.MarkDirtyRepaint();
            strip.MarkDirtyRepaint();
            if (hoverTick < 0) { tip.style.display = DisplayStyle.None; return; }
            if (changed) RefreshTip();
            tip.style.display = DisplayStyle.Flex;
            var local = wrap.WorldToLocal(worldPos);
            // Beside the pointer, flipped left near the right edge and below it near the top.
            float tipWidth = tip.resolvedStyle.width, tipHeight = tip.resolvedStyle.height;
            if (float.IsNaN(tipWidth) || tipWidth < 1f) tipWidth = 190f;
            if (float.IsNaN(tipHeight) || tipHeight < 1f) tipHeight = 60f;
            float left = local.x + 16f;
            if (left + tipWidth > wrap.layout.width - 4f) left = local.x - tipWidth - 16f;
            float top = local.y - tipHeight - 10f;
            if (top < 4f) top = local.y + 14f;
            tip.style.left = left;
            tip.style.top = top;
        }

        void Refresh() {
            // Lines are built from the copied ticks and totals, so switching views never reads the
            // ECS data again.
            series = BuildSeries(rows, ticks, totals, byPlayer, asRate);
            maxValue = 1f;
            foreach (var s in series) foreach (float v in s.Y) maxValue = Mathf.Max(maxValue, v);
            // In the rate view, the top label keeps one decimal.
            maxLabel.text = asRate ? $"{maxValue:0.0} bits/s" : $"{(int)maxValue:N0} bits";
            caption.text = (asRate ? "Income rate over time" : "Bits earned over time")
                + (byPlayer ? " (by player)" : " (by team)");
            Mark(teamButton, !byPlayer);
            Mark(playerButton, byPlayer);
            Mark(totalButton, !asRate);
            Mark(rateButton, asRate);
            RefreshLegend();
            SetHover(-1, -1, Vector2.zero);
            graph.MarkDirtyRepaint();
            strip.MarkDirtyRepaint();
        }
        void SetByPlayer(bool v) { byPlayer = v; Refresh(); }
        void SetAsRate(bool v) { asRate = v; Refresh(); }
        teamButton = SwitchButton("By team", () => SetByPlayer(false));
        playerButton = SwitchButton("By player", () => SetByPlayer(true));
        totalButton = SwitchButton("Total", () => SetAsRate(false));
        rateButton = SwitchButton("Rate", () => SetAsRate(true));
        switches.Add(teamButton);
        switches.Add(playerButton);
        playerButton.style.marginRight = 10;
        switches.Add(totalButton);
        switches.Add(rateButton);

        // Same layout as the army graph's paint, but with no wipe lines.
        graph.generateVisualContent += ctx => {
            var p = ctx.painter2D;
            float w = graph.contentRect.width, h = graph.contentRect.height;
            if (w < 10f || h < 10f || lastTick <= 0 || series == null) return;
            p.lineWidth = 1f;
            p.strokeColor = new Color(0.55f, 0.65f, 0.75f, 0.18f);
            for (int g = 1; g <= 3; g++) { // three gridlines
                float y = h - pad - (h - 2 * pad) * g / 4f;
                p.BeginPath();
                p.MoveTo(new Vector2(0, y));
                p.LineTo(new Vector2(w, y));
                p.Stroke();
            }
            p.lineWidth = 2f;
            p.lineJoin = LineJoin.Round;
            var pts = new List<Vector2>();
            foreach (var s in series) {
                pts.Clear();
                for (int i = 0; i < ticks.Count; i++) {
                    float x = w * ticks[i] / lastTick;
                    float y = h - pad - (h - 2 * pad) * s.Y[i] / maxValue;
                    pts.Add(new Vector2(x, y));
                }
                p.strokeColor = s.Color;
                if (s.Dashed) StrokeDashed(p, pts, 6f, 4f); // Team B's players
                else {
                    p.BeginPath();
                    p.MoveTo(pts[0]);
                    for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
                    p.Stroke();
                }
            }

            if (hoverTick < 0) return;
            // Guide at the hovered tick, followed by one dot per series when a sample is hovered.
            float hx = w * hoverTick / lastTick;
            DrawGuide(p, hx, h);
            if (hoverSample >= 0) foreach (var s in series) {
                p.fillColor = s.Color;
                p.BeginPath();
                p.Arc(new Vector2(hx, h - pad - (h - 2 * pad) * s.Y[hoverSample] / maxValue),
                      3.5f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.ClosePath();
                p.Fill(UnityEngine.UIElements.FillRule.NonZero);
            }
        };

        // Markers on the strip below: Team A's on the top row, Team B's on the bottom.
        strip.generateVisualContent += ctx => {
            var p = ctx.painter2D;
            float w = strip.contentRect.width, h = strip.contentRect.height;
            if (w < 10f || h < 10f || lastTick <= 0) return;
            p.lineWidth = 1f;
            p.strokeColor = new Color(0.55f, 0.65f, 0.75f, 0.22f); // top and bottom edges and middle line
            foreach (float y in new float[] { 0.5f, h * 0.5f, h - 0.5f }) {
                p.BeginPath();
                p.MoveTo(new Vector2(0, y));
                p.LineTo(new Vector2(w, y));
                p.Stroke();
            }
            if (hoverTick >= 0) DrawGuide(p, w * hoverTick / lastTick, h);
            for (int i = 0; i < evs.Count; i++) {
                var pos = EventPos(evs[i], w, h);
                // Mini-base events draw a crossed-out tower; every other event draws the pickaxe.
                if (evs[i].Kind == IncomeEventKind.MiniBase) DrawMiniBaseIcon(p, pos, EventColor(evs[i]), i == hoverEvent);
                else DrawMinerIcon(p, pos, EventColor(evs[i]), i == hoverEvent);
            }
        };

        // Same nearest-point scan as the army graph, over the income ticks.
        graph.RegisterCallback<PointerMoveEvent>(e => {
            var r = graph.contentRect;
            if (r.width < 10f || lastTick <= 0) return;
            float tick = Mathf.Clamp01(e.localPosition.x / r.width) * lastTick;
            int nearest = 0;
            for (int i = 1; i < ticks.Count; i++) // few hundred samples; fine per move
                if (Mathf.Abs(ticks[i] - tick) < Mathf.Abs(ticks[nearest] - tick)) nearest = i;
            SetHover(nearest, -1, e.position);
        });
        graph.RegisterCallback<PointerLeaveEvent>(_ => SetHover(-1, -1, Vector2.zero));
        strip.RegisterCallback<PointerMoveEvent>(e => {
            var r = strip.contentRect;
            if (r.width < 10f || lastTick <= 0) return;
            int nearest = -1;
            // The income strip's hover radius is 11 pixels.
            float best = 11f;
            for (int i = 0; i < evs.Count; i++) {
                float d = (EventPos(evs[i], r.width, r.height) - (Vector2)e.localPosition).magnitude;
                if (d < best) { best = d; nearest = i; }
            }
            SetHover(-1, nearest, e.position);
        });
        strip.RegisterCallback<PointerLeaveEvent>(_ => SetHover(-1, -1, Vector2.zero));

        var iconKey = new VisualElement();
        iconKey.style.flexDirection = FlexDirection.Row;
        iconKey.style.flexWrap = Wrap.Wrap;
        iconKey.style.alignItems = Align.Center;
        iconKey.style.marginTop = 0;
        iconKey.style.marginLeft = 14;
        // The mini-base key entry uses Team A's colour as a sample of a team colour.
        iconKey.Add(KeyEntry(false, new Color(0.8f, 0.87f, 0.94f), "Bit Miner bought, in the buyer's colour"));
        iconKey.Add(KeyEntry(true, TeamLineA, "Mini-base destroyed, in the colour of the team that lost it"));
        wrap.Add(graph);
        wrap.Add(axis);
        wrap.Add(strip);
        var legendLine = new VisualElement();
        legendLine.style.flexDirection = FlexDirection.Row;
        legendLine.style.flexWrap = Wrap.Wrap;
        legendLine.style.alignItems = Align.Center;
        legendLine.style.marginTop = 4;
        legendLine.Add(legend);
        legendLine.Add(iconKey);
        wrap.Add(legendLine);
        wrap.Add(tip);
        // Must come after the switch buttons are assigned, because Refresh marks them.
        Refresh();
        return wrap;
    }

    // Bit Miner marker: a pickaxe.
    private static void DrawMinerIcon(Painter2D p, Vector2 c, Color color, bool ring) {
        if (ring) DrawRing(p, c);
        p.strokeColor = color;
        p.lineWidth = 1.5f;
        p.lineCap = LineCap.Round;
        p.BeginPath();
        p.MoveTo(c + new Vector2(-5, 5));
        p.LineTo(c + new Vector2(5, 5));
        p.MoveTo(c + new Vector2(0, 5));
        p.LineTo(c + new Vector2(0, -1));
        p.MoveTo(c + new Vector2(-5, -3));
        p.LineTo(c + new Vector2(5, -1));
        p.Stroke();
        p.BeginPath();
        p.Arc(c + new Vector2(-5, -3), 1.8f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        p.Stroke();
    }

    // Destroyed mini-base marker: a faint tower crossed out.
    private static void DrawMiniBaseIcon(Painter2D p, Vector2 c, Color color, bool ring) {
        if (ring) DrawRing(p, c);
        p.lineCap = LineCap.Round;
        // The tower outline is drawn at half alpha so the bolder cross stands out over it.
        p.strokeColor = new Color(color.r, color.g, color.b, 0.5f);
        p.lineWidth = 1.3f;
        p.BeginPath();
        p.MoveTo(c + new Vector2(-3.5f, 5));
        p.LineTo(c + new Vector2(-2.5f, -3));
        p.LineTo(c + new Vector2(2.5f, -3));
        p.LineTo(c + new Vector2(3.5f, 5));
        p.ClosePath();
        p.Stroke();
        p.strokeColor = color;
        p.lineWidth = 1.9f;
        p.BeginPath();
        p.MoveTo(c + new Vector2(-5.5f, -5.5f));
        p.LineTo(c + new Vector2(5.5f, 5.5f));
        p.MoveTo(c + new Vector2(5.5f, -5.5f));
        p.LineTo(c + new Vector2(-5.5f, 5.5f));
        p.Stroke();
    }

    // The ring around a hovered marker.
    private static void DrawRing(Painter2D p, Vector2 c) {
        p.strokeColor = new Color(0.9f, 0.94f, 0.97f);
        p.lineWidth = 1f;
        p.BeginPath();
        // A 9.5 pixel radius lies just outside the tier icon's legs, which end 9 pixels from the
        // centre.
        p.Arc(c, 9.5f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        p.Stroke();
    }

    // A dotted vertical line at the hovered moment.
    private static void DrawGuide(Painter2D p, float x, float height) {
        p.lineWidth = 1f;
        p.strokeColor = new Color(0.9f, 0.94f, 0.97f, 0.45f);
        p.BeginPath();
        // Dashes 3 pixels long every 6 pixels; the last one is cut off at the height.
        for (float y = 0f; y < height; y += 6f) {
            p.MoveTo(new Vector2(x, y));
            p.LineTo(new Vector2(x, Mathf.Min(height, y + 3f)));
        }
        p.Stroke();
    }

    /// <summary>
    /// Draws either marker into a 16 pixel square centred at (8, 8) for the key.
    /// </summary>
    private static VisualElement KeyEntry(bool miniBase, Color color, string text) {
        var entry = new VisualElement { style = {
            flexDirection = FlexDirection.Row, alignItems = Align.Center, marginRight = 16 } };
        var icon = new VisualElement();
        icon.style.width = icon.style.height = 16;
        icon.style.marginRight = 5;
        icon.generateVisualContent += ctx => {
            var c = new Vector2(8, 8);
            if (miniBase) DrawMiniBaseIcon(ctx.painter2D, c, color, false);
            else DrawMinerIcon(ctx.painter2D, c, color, false);
        };
        entry.Add(icon);
        entry.Add(SmallLabel(text));
        return entry;
    }

    /// <summary>
    /// One plotted line: a y value per point, in the same order as the samples or ticks it is drawn
    /// against.
    /// </summary>
    private class IncomeSeries {
        public float[] Y;
        public Color Color;
        public bool Dashed; // Team B's players, so they stay apart from Team A's
        public string Name;
        /// <summary>
        /// 0 for Team A and 1 for Team B; the legend puts a team tag wherever this changes.
        /// </summary>
        public int Team;
    }

    // Income lines: one per player, or one per team that has players.
    private static List<IncomeSeries> BuildSeries(List<Row> rows, List<int> ticks, List<float[]> totals,
        bool byPlayer, bool asRate) {
        var result = new List<IncomeSeries>();
        if (byPlayer) {
            foreach (var row in rows) {
                result.Add(new IncomeSeries {
                    Y = Curve(ticks, totals, new[] { row.Slot }, asRate),
                    Color = PlayerColors[row.Slot % PlayerColors.Length],
                    Dashed = row.Slot >= 3,
                    Name = row.Name,
                    Team = row.Slot >= 3 ? 1 : 0 });
            }
        } else {
            for (int team = 0; team < 2; team++) {
                var slots = new List<int>();
                foreach (var row in rows)
                    if ((row.Slot >= 3 ? 1 : 0) == team) slots.Add(row.Slot);
                // A team with no named player gets no line, unlike the army graph's team view,
                // which always draws both teams.
                if (slots.Count == 0) continue;
                result.Add(new IncomeSeries {
                    Y = Curve(ticks, totals, slots.ToArray(), asRate),
                    Color = team == 0 ? TeamLineA : TeamLineB,
                    Name = team == 0 ? "Team A" : "Team B",
                    Team = team });
            }
        }
        return result;
    }

    // The slots' summed running total per sample, or as a rate: the income over each interval
    // divided by its length in seconds, the first sample taking the second's rate.
    private static float[] Curve(List<int> ticks, List<float[]> totals, int[] slots, bool asRate) {
        // Totals per point, summed across the given slots.
        var sum = new float[ticks.Count];
        for (int i = 0; i < ticks.Count; i++)
            foreach (int slot in slots) sum[i] += totals[i][slot];
        if (!asRate) return sum;
        var rate = new float[ticks.Count];
        for (int i = 1; i < ticks.Count; i++) {
            // Interval length in seconds, at 60 ticks per second. Example: ticks 0, 600, 1200 with
            // sums 0, 300, 900 give rates of 30 and 60, and the first point copies 30.
            float dt = (ticks[i] - ticks[i - 1]) / 60f;
            // A zero-length interval gives 0, and a falling total is shown as 0 rather than as a
            // negative rate.
            rate[i] = dt > 0f ? Mathf.Max(0f, (sum[i] - sum[i - 1]) / dt) : 0f;
        }
        // Point 0 has no earlier interval, so it takes the second point's rate.
        if (rate.Length > 1) rate[0] = rate[1];
        return rate;
    }

    /// <summary>
    /// Dashes a polyline by walking each segment in steps that end at the segment's end or at a
    /// dash or gap boundary. The remaining length and the on/off state carry over between segments,
    /// so the pattern runs on unbroken through bends. Example: two 10 pixel segments with dash 6
    /// and gap 4 draw 0 to 6, skip 6 to 10, then draw 10 to 16.
    /// </summary>
    private static void StrokeDashed(Painter2D p, List<Vector2> pts, float dash, float gap) {
        bool on = true;
        float left = dash;
        p.BeginPath();
        for (int i = 1; i < pts.Count; i++) {
            Vector2 from = pts[i - 1];
            Vector2 to = pts[i];
            float length = (to - from).magnitude;
            float done = 0f;
            // The small tolerance keeps float rounding from leaving a tiny remainder that never
            // finishes.
            while (length - done > 0.001f) {
                float step = Mathf.Min(left, length - done);
                if (on) {
                    p.MoveTo(from + (to - from) * (done / length));
                    p.LineTo(from + (to - from) * ((done + step) / length));
                }
                done += step;
                left -= step;
                if (left <= 0.001f) {
                    on = !on;
                    left = on ? dash : gap;
                }
            }
        }
        p.Stroke();
    }

    /// <summary>
    /// A colour swatch followed by the series name. Dashed series get two 8 pixel pieces with a 2
    /// pixel gap and solid ones an 18 pixel bar, so both swatches are the same width.
    /// </summary>
    private static VisualElement LegendEntry(IncomeSeries s) {
        var entry = new VisualElement();
        entry.style.flexDirection = FlexDirection.Row;
        entry.style.alignItems = Align.Center;
        entry.style.marginRight = 12;
        var swatch = new VisualElement();
        swatch.style.flexDirection = FlexDirection.Row;
        swatch.style.marginRight = 4;
        int pieces = s.Dashed ? 2 : 1;
        for (int i = 0; i < pieces; i++) {
            var piece = new VisualElement();
            piece.style.width = s.Dashed ? 8 : 18;
            piece.style.height = 3;
            piece.style.marginRight = s.Dashed && i == 0 ? 2 : 0;
            piece.style.backgroundColor = s.Color;
            swatch.Add(piece);
        }
        entry.Add(swatch);
        var name = SmallLabel(s.Name);
        // Names are shown literally.
        name.enableRichText = false;
        name.style.color = new Color(0.8f, 0.87f, 0.94f);
        entry.Add(name);
        return entry;
    }

    /// <summary>
    /// Small grey caption label used by the axes, keys, legends and strip letters.
    /// </summary>
    private static Label SmallLabel(string text) =>
        new Label(text) { style = { fontSize = 10, color = new Color(0.55f, 0.65f, 0.75f) } };

    /// <summary>
    /// A compact toggle button; Mark sets its background afterwards.
    /// </summary>
    private static Button SwitchButton(string text, System.Action onClick) {
        var b = new Button(onClick) { text = text };
        b.style.height = 20;
        b.style.minWidth = 0;
        b.style.fontSize = 11;
        b.style.marginLeft = b.style.marginRight = 1;
        b.style.marginTop = b.style.marginBottom = 0;
        b.style.paddingTop = b.style.paddingBottom = 0;
        b.style.paddingLeft = b.style.paddingRight = 8;
        b.style.color = new Color(0.85f, 0.92f, 0.98f);
        SetRadius(b, 4);
        return b;
    }

    /// <summary>
    /// The button passed in must already exist, since its style is written directly.
    /// </summary>
    private static void Mark(Button b, bool selected) => b.style.backgroundColor = selected ? ToggleOn : ToggleOff;

    /// <summary>
    /// Buttons in order: best fight, copy id, report, hide, return to lobby; the first two appear
    /// only when their conditions hold.
    /// </summary>
    private VisualElement BuildButtons(string resultWord) {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.justifyContent = Justify.Center;
        row.style.marginTop = 4;
        // Left out in sandbox and replay sessions, and when no clash tick was recorded.
        if (bestFightTick > 0 && !client.IsSandbox && !client.IsReplay) {
            // Created without an action so the clicked handler can capture the button itself for
            // WatchBestFight's messages.
            var best = new Button(null) { text = "Watch the best fight" };
            best.clicked += () => WatchBestFight(best);
            row.Add(StyleButton(best));
            // Set after StyleButton so it replaces that method's 170 pixel width.
            best.style.width = 190;
        }
        if (!string.IsNullOrEmpty(client.GameId)) row.Add(StyleButton(copyIdButton));
        // Opens a report with no preset category; Capture runs at click time.
        var report = new Button(() => ReportForm.Show(hudRoot, ReportForm.Capture(client, resultWord))) {
            text = "Report a problem" };
        row.Add(StyleButton(report));
        // Hide keeps the panel built, and the show button brings it back unchanged.
        var hide = new Button(() => SetHidden(true)) { text = "Hide" };
        row.Add(StyleButton(hide));
        var back = new Button(() => MatchSession.ReturnToMenu()) { text = "Return to Lobby" };
        row.Add(StyleButton(back));
        return row;
    }

    /// <summary>
    /// Gives the bottom-row buttons a shared look and returns the same button, so the call can go
    /// straight into Add.
    /// </summary>
    private static Button StyleButton(Button b) {
        b.AddToClassList("game-menu-item");
        b.style.width = 170;
        b.style.marginLeft = b.style.marginRight = 4;
        return b;
    }

    /// <summary>
    /// Seconds as minutes and two-digit seconds, with no wrap into hours: 125 gives "2:05" and 3725
    /// gives "62:05".
    /// </summary>
    private static string Clock(int seconds) => seconds / 60 + ":" + (seconds % 60).ToString("00");

    /// <summary>
    /// Sets the category and prefilled text on the captured context and returns it for
    /// ReportForm.Show.
    /// </summary>
    private static ReportContext WithDesyncPreset(ReportContext ctx, string text) {
        ctx.PresetCategory = "desync";
        ctx.PresetText = text;
        return ctx;
    }

    /// <summary>
    /// Applies the same radius to all four corners.
    /// </summary>
    private static void SetRadius(VisualElement e, float r) {
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
    }
    /// <summary>
    /// Applies the same width and colour to all four sides.
    /// </summary>
    private static void SetBorder(VisualElement e, float width, Color color) {
        e.style.borderTopWidth = e.style.borderBottomWidth =
            e.style.borderLeftWidth = e.style.borderRightWidth = width;
        e.style.borderTopColor = e.style.borderBottomColor =
            e.style.borderLeftColor = e.style.borderRightColor = color;
    }
}
