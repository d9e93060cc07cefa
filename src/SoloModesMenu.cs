/*
 * Builds a Solo Modes sub-menu inside an existing UI Toolkit main menu, collects each solo mode's
 * settings, and hands them to callbacks supplied by the caller. The constructor finds the menu
 * roots and adds an entry button, then builds four panels: the chooser, the sandbox/replay picker,
 * Versus AI and Spectator. Only one panel shows at a time, switched by toggling display between
 * Flex and None. Seat settings live in six-slot arrays where seat / 3 is the team and seat % 3 the
 * position, and the Start buttons settle Random and Different picks into concrete races through
 * SettleRaces before invoking a callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The "Solo Modes" sub-menu under Play: the tutorial, playing against the
// computer on your own, and the test modes. It is opened from, and returns
// to the main menu, and does nothing of the game itself: tutorial, Versus
// AI, the empty test match and the replay takeover are started by whoever
// created it, passed in as actions.
public class SoloModesMenu
{
    /// <summary>
    /// Assigned only when the constructor gets past its early return; otherwise every panel field
    /// stays null and Built stays false.
    /// </summary>
    readonly VisualElement menuRoot;
    readonly VisualElement mainPanel;
    readonly VisualElement panel;
    readonly VisualElement testPanel;
    readonly VisualElement versusPanel;
    readonly VisualElement spectatorPanel;

    /// <summary>
    /// True only once every panel has been built and attached; a caller can test it because the
    /// constructor may return early and leave the menu unbuilt.
    /// </summary>
    public bool Built { get; }

    // A seat's race is a race id or one of two special values: "Random"
    // (any race, per seat) and "Different" (a race no other seat on that
    // team has). In the pick list both come before the races.
    const int RaceRandom = -1;
    /// <summary>
    /// Both specials are negative, so any value of 0 or more is read as a race id by SettleRaces
    /// and PickToRace.
    /// </summary>
    const int RaceDifferent = -2;
    /// <summary>
    /// Index order matters: spectSeatStyle stores indexes into this array, and the start button
    /// maps them back to names through it.
    /// </summary>
    static readonly string[] SpectatorStyles = { "Random", "Balanced", "Rusher", "Boomer", "Turtle", "Counter" };

    /// <summary>
    /// Seats 0 to 2 are team A and 3 to 5 team B; with spectPerTeam 3 every seat is in use.
    /// </summary>
    int spectPerTeam = 3;
    readonly int[] spectSeatRace = { RaceRandom, RaceRandom, RaceRandom, RaceRandom, RaceRandom, RaceRandom };
    /// <summary>
    /// Index 1 of SpectatorStyles, so each seat starts on Balanced rather than Random.
    /// </summary>
    readonly int[] spectSeatStyle = { 1, 1, 1, 1, 1, 1 }; // Balanced
    float spectSpeed = 1f;
    /// <summary>
    /// The player's own race for seat 0; versusSeatRace[0] is never read, because the start button
    /// takes seat 0 from this field.
    /// </summary>
    int versusPlayerRace = RaceRandom;
    int versusPerTeam = 1;
    readonly int[] versusSeatRace = { RaceRandom, RaceRandom, RaceRandom, RaceRandom, RaceRandom, RaceRandom };

    /// <summary>
    /// Maps a pick-list index to a race value. The list puts Random at 0, Different at 1, and race
    /// id n at n + 2, so item 5 gives race 3.
    /// </summary>
    static int PickToRace(int item)
    {
        if (item == 0) return RaceRandom;
        if (item == 1) return RaceDifferent;
        return item - 2;
    }

    /// <summary>
    /// Inverse of PickToRace: Random gives 0, Different 1, and race 3 gives item 5, so a round trip
    /// returns the same value.
    /// </summary>
    static int RaceToPick(int race)
    {
        if (race == RaceRandom) return 0;
        if (race == RaceDifferent) return 1;
        return race + 2;
    }

    // Concrete races from a seat list of race ids, Random included: Random
    // is a plain random race per seat, but Different is taken in seat order
    // within a team (a Different gets a race its teammates don't have, and
    // every Different earlier in the team counts as taken). Spectator
    // mode uses it too, with computers the only players.
    static int[] SettleRaces(int[] picks, int perTeam)
    {
        // Every seat is resolved, including seats hidden by the team size, so the result always
        // has picks.Length entries.
        var races = new int[picks.Length];
        var playable = RaceCatalog.Playable();
        // Concrete races are copied now so the Different pass can see teammates' fixed choices.
        // Different seats are left as RaceRandom (-1) here, a value that never equals a playable
        // race, so they can't block anything until they are settled.
        for (int i = 0; i < picks.Length; i++) races[i] = picks[i] >= 0 ? picks[i] : RaceRandom;
        for (int i = 0; i < picks.Length; i++)
            if (picks[i] == RaceRandom) races[i] = playable[UnityEngine.Random.Range(0, playable.Count)];
        // Runs in seat order, so a Different seat settled earlier counts as taken for a later one
        // on the same team, while a later unsettled one does not.
        for (int s = 0; s < picks.Length; s++)
        {
            if (picks[s] != RaceDifferent) continue;
            var free = new List<int>();
            foreach (int r in playable)
            {
                bool taken = false;
                for (int b = 0; b < picks.Length; b++)
                    if (b != s && b / 3 == s / 3 && b % 3 < perTeam && races[b] == r) taken = true;
                if (!taken) free.Add(r);
            }
            // When teammates already use every playable race, the Different seat falls back to any
            // playable race, which may then repeat.
            races[s] = free.Count > 0 ? free[UnityEngine.Random.Range(0, free.Count)] : playable[UnityEngine.Random.Range(0, playable.Count)];
        }
        return races;
    }

    /// <summary>
    /// The Versus AI and Spectator callbacks receive the team size and six settled races; the
    /// spectator one also gets six style names and the start speed. onSpectate may be left out.
    /// </summary>
    public SoloModesMenu(VisualElement hudRoot, TutorialMenu tutorial, Action onTestMode,
        Action onReplayTakeover, Action<int, int[]> onVersusAi,
        Action<int, int[], string[], float> onSpectate = null)
    {
        menuRoot = hudRoot.Q<VisualElement>("MainMenuRoot");
        mainPanel = hudRoot.Q<VisualElement>("MainMenuPanel");
        // Bails out before creating the entry button, so Open and Close can never run while the
        // panel fields are null.
        if (menuRoot == null || mainPanel == null || tutorial == null || !tutorial.Built)
            return;

        // Goes into the Play column if the HUD has one, otherwise into the main panel itself.
        var button = new Button(Open) { text = "Solo Modes" };
        button.AddToClassList("main-menu-button");
        button.AddToClassList("menu-stack-button");
        (hudRoot.Q<VisualElement>("MenuColPlay") ?? mainPanel).Add(button);

        // The tutorial's own Play button is hidden: Solo Modes takes its place.
        if (tutorial.MenuButton != null) tutorial.MenuButton.style.display = DisplayStyle.None;

        // The chooser panel; its option lambdas below refer to testPanel, versusPanel and
        // spectatorPanel, which are assigned further down. This works because they run only on a
        // click, after the constructor has finished.
        panel = new VisualElement();
        panel.AddToClassList("browse-games-panel");
        panel.style.display = DisplayStyle.None;

        var title = new Label("Solo Modes");
        title.AddToClassList("main-menu-title");
        panel.Add(title);

        // A real match against a recorded opponent, stopping at every lesson.
        panel.Add(MakeChoice("Tutorial",
            "A real match against a recorded opponent. It stops at each step and " +
            "tells you what to do next.",
            () => { panel.style.display = DisplayStyle.None; tutorial.OpenPanel(); }));

        // A complete match against computer players.
        panel.Add(MakeChoice("Versus AI",
            "A relaxed practice match against the computer. Pick its race and " +
            "get used to the game.",
            () => { panel.style.display = DisplayStyle.None; versusPanel.style.display = DisplayStyle.Flex; }));

        // Computers only: every seat is picked, styled, then watched.
        panel.Add(MakeChoice("Spectator mode",
            "Watch six computer players battle. Pick each seat's race and style, " +
            "then sit back: speed it up, pause, and roam the camera.",
            () => { panel.style.display = DisplayStyle.None; spectatorPanel.style.display = DisplayStyle.Flex; }));

        // Opens the picker for the two test modes rather than starting a match itself.
        panel.Add(MakeChoice("Sandbox and Replay",
            "The real game with you in every seat. Start an empty sandbox " +
            "match, or load a recorded replay, let it play, and take over at any " +
            "point to see what could have happened.",
            () => { panel.style.display = DisplayStyle.None; testPanel.style.display = DisplayStyle.Flex; }));

        // Returns to the main menu panel; the sub-panels' own Back buttons return here instead.
        var back = new Button(Close) { text = "Back" };
        back.AddToClassList("main-menu-button");
        panel.Add(back);
        menuRoot.Add(panel);

        // Submenu Sandbox and Replay picker: empty match or replay takeover
        testPanel = new VisualElement();
        testPanel.AddToClassList("browse-games-panel");
        testPanel.style.display = DisplayStyle.None;
        var testTitle = new Label("Sandbox and Replay");
        testTitle.AddToClassList("main-menu-title");
        testPanel.Add(testTitle);
        // Hides the whole menu root before starting the empty match, so no menu remains over the
        // game.
        testPanel.Add(MakeChoice("Empty match",
            "Choose the players per team, their races and who spawns next, press Go " +
            "and play every seat yourself. Pause any time and keep placing.",
            () => {
                testPanel.style.display = DisplayStyle.None;
                menuRoot.style.display = DisplayStyle.None;
                onTestMode();
            }));
        // Hides only the picker and leaves the menu root visible; what it shows next is up to the
        // callback.
        testPanel.Add(MakeChoice("From a replay",
            "Pick a recorded match. It plays out, and the Take over button on " +
            "its bar carries on from that moment with you in control of every " +
            "seat. Only replays from this game version can be played.",
            () => {
                testPanel.style.display = DisplayStyle.None;
                onReplayTakeover?.Invoke();
            }));
        var testBack = new Button(() => { testPanel.style.display = DisplayStyle.None; panel.style.display = DisplayStyle.Flex; })
        { text = "Back" };
        testBack.AddToClassList("main-menu-button");
        testPanel.Add(testBack);
        menuRoot.Add(testPanel);

        // Submenu Versus AI: you against computers; everyone picks size and seats.
        versusPanel = new VisualElement();
        versusPanel.AddToClassList("browse-games-panel");
        versusPanel.style.display = DisplayStyle.None;
        var versusTitle = new Label("Versus AI");
        versusTitle.AddToClassList("main-menu-title");
        versusPanel.Add(versusTitle);

        // Race ids are assumed to be 0 to Length-1 in catalogue order.
        var races = RaceCatalog.All;
        // Built in RaceCatalog.All order, so with ids 0 to Length-1 the item for race id r sits at
        // index r.
        var allItems = new List<PickList.Item>();
        for (int i = 0; i < races.Length; i++)
            allItems.Add(new PickList.Item { Text = races[i].displayName, Icon = RaceCatalog.Icon(races[i].id) });
        var theirItems = new List<PickList.Item> {
            new PickList.Item { Text = "Random" },
            new PickList.Item { Text = "Different" },
        };
        // Prepending the two specials shifts every race by 2, which matches PickToRace and
        // RaceToPick.
        theirItems.AddRange(allItems);

        // Seat rows below the current size hide: your ally and the enemies.
        var sizeRow = new VisualElement();
        sizeRow.style.flexDirection = FlexDirection.Row;
        sizeRow.style.marginBottom = 8;
        var sizeLabel = new Label("Team size");
        sizeLabel.style.width = 96; sizeLabel.style.flexShrink = 0; sizeLabel.style.height = 28;
        sizeLabel.style.fontSize = 13; sizeLabel.style.color = new Color(0.62f, 0.72f, 0.82f);
        sizeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        sizeRow.Add(sizeLabel);
        var sizeButtons = new Button[3];
        var seatRows = new VisualElement[6];
        // Declared before it is assigned so the size buttons' lambdas can capture the variable; by
        // the time a button is clicked it holds the real refresh.
        Action refreshSize = null;
        for (int n = 0; n < 3; n++)
        {
            // Copied per iteration so each button keeps its own size (1, 2 or 3) rather than the
            // loop counter's final value.
            int size = n + 1;
            var b = new Button(() => { versusPerTeam = size; refreshSize(); })
            { text = size + "v" + size };
            b.style.marginRight = 6; b.style.height = 28; b.style.minWidth = 56; b.style.fontSize = 13;
            sizeButtons[n] = b;
            sizeRow.Add(b);
        }
        // Highlights the chosen size's button in blue and the rest in grey, and shows a seat row
        // only when its position i % 3 is below the size. With 2v2, rows 2 and 5 are hidden.
        refreshSize = () =>
        {
            for (int n = 0; n < 3; n++)
                sizeButtons[n].style.backgroundColor = new Color(n + 1 == versusPerTeam ? 0.20f : 0.16f,
                    n + 1 == versusPerTeam ? 0.42f : 0.22f, n + 1 == versusPerTeam ? 0.62f : 0.30f, 1f);
            for (int i = 0; i < 6; i++)
                seatRows[i].style.display = (i % 3) < versusPerTeam ? DisplayStyle.Flex : DisplayStyle.None;
        };
        versusPanel.Add(sizeRow);

        // Six rows: seat 0 is the player, seats 1 and 2 allies, seats 3 to 5 enemies.
        for (int i = 0; i < 6; i++)
        {
            int thisSeat = i;
            var pick = new PickList();
            if (i == 0)
            {
                // Starts at item 0, because versusPlayerRace begins as Random.
                pick.SetItems(theirItems, RaceToPick(versusPlayerRace), true);
                // Stores the pick, then refills the list with the picked item selected. The refill
                // is deferred through the element's scheduler so it doesn't run inside the pick
                // callback itself.
                pick.OnPick = item => { versusPlayerRace = PickToRace(item); pick.Root.schedule.Execute(() => pick.SetItems(theirItems, item, true)); };
            }
            else
            {
                // Item 0 is Random, matching the RaceRandom that versusSeatRace starts with.
                pick.SetItems(theirItems, 0, true);
                pick.OnPick = item => { versusSeatRace[thisSeat] = PickToRace(item); pick.Root.schedule.Execute(() => pick.SetItems(theirItems, item, true)); };
            }
            // Seat 1 is "Ally 2" and seat 2 "Ally 3", counting the player as position 1; seats 3
            // to 5 become "Enemy 1" to "Enemy 3".
            string label = i == 0 ? "Your race" : (i < 3 ? "Ally " + (i + 1) : "Enemy " + (i - 2));
            seatRows[i] = VersusRow(label, pick);
            versusPanel.Add(seatRows[i]);
        }
        // Has to run after the loop has filled seatRows, because it sets the display style of
        // every row.
        refreshSize();

        var versusNote = new Label(
            "A relaxed practice match. You are the first seat of your team; your allies " +
            "and every enemy are computer players (pick a race for each, or leave Random; " +
            "Random works for your own race too; Different picks a race nobody else on " +
            "that team has). It gets the same bits and income as you, starts on Tier 1 " +
            "units and moves up to Tier 2 and 3 once it has the miners and the army " +
            "for it, and doesn't count toward your rank or any record.");
        versusNote.style.fontSize = 12; versusNote.style.color = new Color(0.62f, 0.72f, 0.82f);
        versusNote.style.whiteSpace = WhiteSpace.Normal; versusNote.style.marginTop = 4; versusNote.style.marginBottom = 12;
        versusPanel.Add(versusNote);

        var startVsButton = new Button(() => {
            versusPanel.style.display = DisplayStyle.None;
            menuRoot.style.display = DisplayStyle.None;
            // Seat 0 comes from versusPlayerRace; the rest come from versusSeatRace, including
            // seats hidden by the team size.
            var all = new[] { versusPlayerRace, versusSeatRace[1], versusSeatRace[2], versusSeatRace[3], versusSeatRace[4], versusSeatRace[5] };
            // Settled at the moment of starting, so each new match rolls Random and Different
            // afresh.
            var resolved = SettleRaces(all, versusPerTeam);
            onVersusAi?.Invoke(versusPerTeam, resolved);
        }) { text = "Start" };
        startVsButton.AddToClassList("main-menu-button");
        versusPanel.Add(startVsButton);

        var versusBack = new Button(() => { versusPanel.style.display = DisplayStyle.None; panel.style.display = DisplayStyle.Flex; })
        { text = "Back" };
        versusBack.AddToClassList("main-menu-button");
        versusPanel.Add(versusBack);

        menuRoot.Add(versusPanel);

        // Submenu Spectator mode: every seat in six is a computer,
        // races and playstyles picked here.
        spectatorPanel = new VisualElement();
        spectatorPanel.AddToClassList("browse-games-panel");
        spectatorPanel.style.display = DisplayStyle.None;
        var spectTitle = new Label("Spectator mode");
        spectTitle.AddToClassList("main-menu-title");
        spectatorPanel.Add(spectTitle);

        // Names in SpectatorStyles order, so a picked index is also an index into that array.
        var styleItems = new List<PickList.Item>();
        foreach (var name in SpectatorStyles) styleItems.Add(new PickList.Item { Text = name });

        var spectSizeRow = new VisualElement();
        spectSizeRow.style.flexDirection = FlexDirection.Row;
        spectSizeRow.style.marginBottom = 8;
        var spectSizeLabel = new Label("Team size");
        spectSizeLabel.style.width = 96; spectSizeLabel.style.flexShrink = 0; spectSizeLabel.style.height = 28;
        spectSizeLabel.style.fontSize = 13; spectSizeLabel.style.color = new Color(0.62f, 0.72f, 0.82f);
        spectSizeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        spectSizeRow.Add(spectSizeLabel);
        var spectSizeButtons = new Button[3];
        var spectSeatRows = new VisualElement[6];
        // Same capture pattern as refreshSize: the buttons call whatever lambda is assigned
        // afterwards.
        Action refreshSpectSize = null;
        for (int n = 0; n < 3; n++)
        {
            int size = n + 1;
            var b = new Button(() => { spectPerTeam = size; refreshSpectSize(); })
            { text = size + "v" + size };
            b.style.marginRight = 6; b.style.height = 28; b.style.minWidth = 56; b.style.fontSize = 13;
            spectSizeButtons[n] = b;
            spectSizeRow.Add(b);
        }
        refreshSpectSize = () =>
        {
            for (int n = 0; n < 3; n++)
                spectSizeButtons[n].style.backgroundColor = new Color(n + 1 == spectPerTeam ? 0.20f : 0.16f,
                    n + 1 == spectPerTeam ? 0.42f : 0.22f, n + 1 == spectPerTeam ? 0.62f : 0.30f, 1f);
            // Seats keep their race and style while hidden, so a hidden seat's settings come back
            // when the size grows again.
            for (int i = 0; i < 6; i++)
                spectSeatRows[i].style.display = (i % 3) < spectPerTeam ? DisplayStyle.Flex : DisplayStyle.None;
        };
        spectatorPanel.Add(spectSizeRow);

        // Every seat picks a race and a playstyle.
        for (int i = 0; i < 6; i++)
        {
            int thisSeat = i;
            var racePick = new PickList();
            // Race lists start on item 0 (Random), matching spectSeatRace.
            racePick.SetItems(theirItems, 0, true);
            racePick.OnPick = item => { spectSeatRace[thisSeat] = PickToRace(item); racePick.Root.schedule.Execute(() => racePick.SetItems(theirItems, item, true)); };
            var stylePick = new PickList();
            // Opens on the stored style index, Balanced by default.
            stylePick.SetItems(styleItems, spectSeatStyle[i], false);
            stylePick.OnPick = item => { spectSeatStyle[thisSeat] = item; stylePick.Root.schedule.Execute(() => stylePick.SetItems(styleItems, item, false)); };
            // Seats 0 to 2 are labelled "Team A 1" to "Team A 3", and seats 3 to 5 "Team B 1" to
            // "Team B 3".
            string label = i < 3 ? "Team A " + (i + 1) : "Team B " + (i - 2);
            var row = VersusRow(label, racePick);
            // The style strip is appended to the race row, so each seat occupies one line.
            stylePick.Root.style.marginLeft = 6;
            row.Add(stylePick.Root);
            spectSeatRows[i] = row;
            spectatorPanel.Add(row);
        }
        // Run after all six rows exist, since it sets the display of every spectSeatRows entry.
        refreshSpectSize();

        var speedRow = new VisualElement();
        speedRow.style.flexDirection = FlexDirection.Row;
        speedRow.style.marginTop = 4;
        speedRow.style.marginBottom = 8;
        var speedLabel = new Label("Start speed");
        speedLabel.style.width = 96; speedLabel.style.flexShrink = 0; speedLabel.style.height = 28;
        speedLabel.style.fontSize = 13; speedLabel.style.color = new Color(0.62f, 0.72f, 0.82f);
        speedLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        speedRow.Add(speedLabel);
        float[] speeds = { 1f, 2f, 4f, 8f };
        var speedButtons = new Button[speeds.Length];
        Action refreshSpeed = null;
        for (int n = 0; n < speeds.Length; n++)
        {
            // Captured per iteration so each button sets its own speed; the text format "0" shows
            // 1, 2, 4 and 8 as "1x" to "8x".
            float value = speeds[n];
            var b = new Button(() => { spectSpeed = value; refreshSpeed(); })
            { text = value.ToString("0") + "x" };
            b.style.marginRight = 6; b.style.height = 28; b.style.minWidth = 48; b.style.fontSize = 13;
            speedButtons[n] = b;
            speedRow.Add(b);
        }
        // Compares with Mathf.Approximately rather than ==, so the matching speed button is
        // highlighted.
        refreshSpeed = () =>
        {
            for (int n = 0; n < speeds.Length; n++)
                speedButtons[n].style.backgroundColor = new Color(Mathf.Approximately(spectSpeed, speeds[n]) ? 0.20f : 0.16f,
                    Mathf.Approximately(spectSpeed, speeds[n]) ? 0.42f : 0.22f, Mathf.Approximately(spectSpeed, speeds[n]) ? 0.62f : 0.30f, 1f);
        };
        // Called once so the 1x button shows as selected when the panel first opens.
        refreshSpeed();
        spectatorPanel.Add(speedRow);

        var spectNote = new Label(
            "Nobody plays: all six seats are computers. A style a race does not yet have " +
            "plays Balanced. The match is never ranked or counted.");
        spectNote.style.fontSize = 12; spectNote.style.color = new Color(0.62f, 0.72f, 0.82f);
        spectNote.style.whiteSpace = WhiteSpace.Normal; spectNote.style.marginTop = 4; spectNote.style.marginBottom = 12;
        spectatorPanel.Add(spectNote);

        var startSpectButton = new Button(() => {
            spectatorPanel.style.display = DisplayStyle.None;
            menuRoot.style.display = DisplayStyle.None;
            // All six seats are passed, and SettleRaces then counts only positions below
            // spectPerTeam when checking Different.
            var all = new[] { spectSeatRace[0], spectSeatRace[1], spectSeatRace[2], spectSeatRace[3], spectSeatRace[4], spectSeatRace[5] };
            var resolved = SettleRaces(all, spectPerTeam);
            var styles = new string[6];
            // Turns each stored style index back into its name, for example 1 into "Balanced".
            for (int i = 0; i < 6; i++) styles[i] = SpectatorStyles[spectSeatStyle[i]];
            // Passes the team size, the settled races, the style names and the start speed, in
            // that order.
            onSpectate?.Invoke(spectPerTeam, resolved, styles, spectSpeed);
        }) { text = "Start watching" };
        startSpectButton.AddToClassList("main-menu-button");
        spectatorPanel.Add(startSpectButton);

        var spectBack = new Button(() => { spectatorPanel.style.display = DisplayStyle.None; panel.style.display = DisplayStyle.Flex; })
        { text = "Back" };
        spectBack.AddToClassList("main-menu-button");
        spectatorPanel.Add(spectBack);

        menuRoot.Add(spectatorPanel);
        Built = true;
    }

    // Seat rows as used by the Versus AI and Spectator panels: a caption
    // label and one pick strip.
    static VisualElement VersusRow(string caption, PickList pick)
    {
        // The caption has a fixed 96-pixel width with no shrink, so every row's pick strip starts
        // at the same x.
        var panel = new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.FlexStart, marginBottom = 8 },
        };
        var label = new Label(caption);
        label.style.width = 96; label.style.flexShrink = 0; label.style.height = 28;
        label.style.fontSize = 13; label.style.color = new Color(0.62f, 0.72f, 0.82f);
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        panel.Add(label);
        panel.Add(pick.Root);
        return panel;
    }

    // One of the stacked buttons: title over grey description
    static Button MakeChoice(string title, string text, Action click)
    {
        // The whole card is one button, so clicking anywhere on it runs the action.
        var row = new Button(click);
        row.AddToClassList("main-menu-button");
        // Auto height lets the button grow with the wrapped description; minHeight keeps a short
        // one at 40.
        row.style.height = StyleKeyword.Auto;
        row.style.minHeight = 40;
        row.style.paddingTop = row.style.paddingBottom = 8;
        row.style.paddingLeft = row.style.paddingRight = 12;
        row.style.marginBottom = 6;
        row.style.alignItems = Align.FlexStart;

        var main = new Label(title);
        main.style.fontSize = 16;
        main.style.color = new Color(0.86f, 0.92f, 0.98f);
        // Ignoring pointer picking lets clicks on the labels fall through to the button beneath
        // them.
        main.pickingMode = PickingMode.Ignore;

        var sub = new Label(text);
        sub.style.fontSize = 12;
        sub.style.color = new Color(0.62f, 0.72f, 0.82f);
        sub.style.whiteSpace = WhiteSpace.Normal;
        sub.style.unityTextAlign = TextAnchor.UpperLeft;
        sub.pickingMode = PickingMode.Ignore;

        row.Add(main);
        row.Add(sub);
        return row;
    }

    void Open()
    {
        // Swaps the main menu panel for the chooser; Close does the reverse. Both touch only these
        // two panels.
        mainPanel.style.display = DisplayStyle.None;
        panel.style.display = DisplayStyle.Flex;
    }
    void Close()
    {
        panel.style.display = DisplayStyle.None;
        mainPanel.style.display = DisplayStyle.Flex;
    }
}
