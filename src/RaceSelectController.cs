/*
 * Runs the local player's pre-match race selection in the HUD. Each frame Update finds the
 * lockstep client and the HUD panel, reads the match phase and the per-seat race buffer from the
 * default ECS world, and then either hides the panel or refreshes every control from that data.
 * Clicks on cards, the Random card and Lock In only change local fields. Submit, Unlock and the
 * random-roll path send requests through the client, and SendPreviewIfChanged reports hover,
 * selection and lock changes so teammates' cards show marks. OnHudReload rebinds every element
 * whenever the panel is rebuilt, and a new client object resets all per-match state. The lobby
 * leader also gets a seat panel for moving players and managing computer players, rebuilt only
 * when a text signature of the lobby changes.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// RACE SELECT SCREEN. Each player picks a race, and the match does not start until every
/// player who joined has chosen. It is shown while this player is in a match whose races
/// have not been chosen yet. Click a race card, then Lock In.
///
/// The panel lives in the HUD's PanelRenderer (RaceSelectRoot), so it matches the rest of
/// the HUD's look. The cards are buttons with the race icon, name and teammate marks inside.
/// </summary>
public partial class RaceSelectController : MonoBehaviour
{
    /// <summary>
    /// Found lazily by Update and left null until a LockstepClient exists. Every request this
    /// screen makes goes through it.
    /// </summary>
    LockstepClient lockstepClient;
    PanelRenderer hudPanelRenderer;
    /// <summary>
    /// The panel version last bound by OnHudReload. -1 matches no real version, so the next reload
    /// callback always binds.
    /// </summary>
    int hudPanelVersion = -1;

    VisualElement rootElement;
    VisualElement cardsElement;
    Label descriptionLabel;
    Button lockInButton;
    VisualElement uniqueButton;
    VisualElement uniqueBox;
    Label uniqueText;
    bool uniqueRandom = true;   // Random never gives a teammate's race
    /// <summary>
    /// True from sending a unique-random request until the relay answers or the 3-second deadline
    /// passes. While set, a second roll is refused and the Random and Unique controls stay
    /// disabled.
    /// </summary>
    bool pendingRandom;
    float pendingRandomUntil;
    /// <summary>
    /// The client whose RandomRaceReceived event has OnRelayRandomRace attached. It lets the
    /// handler be attached once per client and moved when the client object changes.
    /// </summary>
    LockstepClient randomListeningTo;
    Button randomButton;
    /// <summary>The Random card. Choosing it makes Lock In roll a race instead of
    /// submitting a card.</summary>
    VisualElement randomCard;
    bool randomChosen;
    Button leaveButton;
    /// <summary>
    /// Set by the first Leave click once the roster is complete, and cleared by a scheduled
    /// callback 4 seconds later or by the confirming click.
    /// </summary>
    bool leaveArmed;
    Button switchTeamButton;
    Button startButton;
    VisualElement computerPanel;
    VisualElement computerRows;
    /// <summary>
    /// Text key of the seat rows now drawn. It is emptied on HUD reload so the new panel's rows are
    /// always built.
    /// </summary>
    string computerSignature = "";
    Button addComputerButton;
    Label computerNotice;
    Label statusLabel;
    Label serverLabel;
    Label playerListLabel;

    /// <summary>
    /// sentLocked, like sentHovered, sentSelected and sentHidden, mirrors the values last passed to
    /// SendRacePreview, so only changes are sent.
    /// </summary>
    bool sentLocked;
    /// <summary>
    /// Set by Submit as soon as the request is sent, without waiting for the host. Cleared by
    /// Unlock and ResetForNewMatch.
    /// </summary>
    bool lockedIn;
    /// <summary>True once this player locked in with Random -- the race is hidden.</summary>
    bool randomPick;

    /// <summary>
    /// Parallel lists indexed by race index: a card button and its teammate-mark row. An empty list
    /// makes Update call BuildCards. The Random card is in neither list.
    /// </summary>
    readonly System.Collections.Generic.List<Button> cardButtons = new System.Collections.Generic.List<Button>();
    readonly System.Collections.Generic.List<VisualElement> cardMarkRows = new System.Collections.Generic.List<VisualElement>();
    /// <summary>
    /// Key of the teammate marks last drawn. RefreshMarks rebuilds the mark labels only when it
    /// changes.
    /// </summary>
    string lastMarksSignature = "";
    /// <summary>
    /// Race index under the pointer, or -1 when the pointer is over no race card.
    /// </summary>
    int hoveredRace = -1;
    int selectedRace = -1;
    /// <summary>
    /// -2 is a value a real preview never holds (those are -1 or a race index), so the first
    /// comparison after a reset always sends.
    /// </summary>
    int sentHovered = -2;
    int sentSelected = -2;
    bool sentHidden;
    /// <summary>Dev convenience: auto-lock a race at the select screen (-race=N, else the first).</summary>
    bool autoPick;
    /// <summary>
    /// Defaults to 0, so a bare -noMenu picks the first race. Update clamps it into the catalog's
    /// range before use.
    /// </summary>
    int autoRace;
    /// <summary>
    /// The client object seen last frame. When it differs from lockstepClient, a new match has
    /// begun.
    /// </summary>
    LockstepClient lastClient;

    /// <summary>True while THIS player is on the race select screen.</summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Both queries are created on first use in TryReadPhase. queriesCreated is reset per match, so
    /// they are created again against the current world.
    /// </summary>
    EntityQuery phaseQuery;
    EntityQuery disconnectQuery;
    bool queriesCreated;

    /// <summary>
    /// Runs once after the first scene loads and makes a persistent object, so the controller
    /// exists without being placed in a scene and survives scene changes.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install()
    {
        var go = new GameObject("RaceSelectController");
        go.AddComponent<RaceSelectController>();
        DontDestroyOnLoad(go);
    }

    void Awake()
    {
        // Any one of these arguments turns on auto-pick. For example, "-race=2" sets autoRace to
        // 2, while "-race=x" fails to parse and changes nothing.
        foreach (string arg in System.Environment.GetCommandLineArgs())
        {
            if (arg == "-noMenu" || arg == "-autoRace")
            {
                autoPick = true;
            }
            else if (arg.StartsWith("-race="))
            {
                if (int.TryParse(arg.Substring("-race=".Length), out int raceId))
                {
                    autoRace = raceId;
                    autoPick = true;
                }
            }
        }

        // In the editor, the race screen is skipped unless the bootstrap is set to show the menu.
        if (Application.isEditor)
        {
            // Auto-pick is forced both when no bootstrap is found and when its menu flag is off.
            var bootstrap = FindAnyObjectByType<NetworkRoleBootstrap>();
            if (bootstrap == null || !bootstrap.ShowMenuInEditor)
            {
                autoPick = true;
            }
        }
    }

    void OnEnable()
    {
        // The HUD may not exist yet. Update keeps searching and registers then.
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
        }
    }

    void OnDisable()
    {
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
        // Cleared so other code does not see this screen as active while the controller is off.
        Active = false;
    }

    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // A repeated callback for the same panel build is skipped, so the button handlers below
        // are not subscribed twice to the same buttons.
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;
        // Q returns null for a missing element, and every later use checks for null.
        rootElement = root.Q<VisualElement>("RaceSelectRoot");
        cardsElement = root.Q<VisualElement>("RaceCards");
        descriptionLabel = root.Q<Label>("RaceDescription");
        lockInButton = root.Q<Button>("RaceLockInButton");
        switchTeamButton = root.Q<Button>("RaceSwitchTeamButton");
        randomButton = root.Q<Button>("RaceRandomButton");
        leaveButton = root.Q<Button>("RaceLeaveButton");
        startButton = root.Q<Button>("RaceStartButton");
        // The old seat panel belonged to the replaced tree. The next UpdateComputerPanel that
        // shows it builds a fresh one.
        computerPanel = null;
        computerSignature = "";
        statusLabel = root.Q<Label>("RaceStatusLabel");
        serverLabel = root.Q<Label>("RaceServerLabel");
        playerListLabel = root.Q<Label>("RacePlayerList");

        // Emptying the card lists makes Update run BuildCards into the new RaceCards element.
        cardButtons.Clear();
        cardMarkRows.Clear();
        lastMarksSignature = "";
        // -2, not -1: -1 means "hovering nothing". Forcing a resend makes the new root
        // announce its current state immediately.
        sentHovered = -2;

        if (lockInButton != null)
        {
            // These buttons come from the newly loaded tree, so each gets its handler exactly once
            // because of the version check above.
            lockInButton.clicked += OnLockInClicked;
        }
        if (switchTeamButton != null)
        {
            switchTeamButton.clicked += OnSwitchTeamClicked;
        }
        if (randomButton != null)
        {
            randomButton.clicked += OnRandomClicked;
        }
        if (leaveButton != null)
        {
            leaveButton.clicked += OnLeaveClicked;
        }
        if (startButton != null)
        {
            startButton.clicked += OnStartClicked;
        }
    }

    /// <summary>
    /// Asks for the other team. Seats 0-2 are team 0 (A) and 3-5 are team 1 (B). For example,
    /// PlayerId 2 sends 1 and PlayerId 4 sends 0. It does nothing while locked in.
    /// </summary>
    void OnSwitchTeamClicked()
    {
        if (lockstepClient == null || lockedIn)
        {
            return;
        }
        lockstepClient.SendRequestTeam(lockstepClient.PlayerId < 3 ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Copies every style class of startButton, so startButton must not be null. It is only used by
    /// the seat panel, which is built and refreshed only while startButton exists.
    /// </summary>
    Button PanelButton(string text, System.Action click)
    {
        var b = new Button(click) { text = text };
        // Every button in this panel takes its style from the start button's classes.
        foreach (string c in startButton.GetClasses())
        {
            b.AddToClassList(c);
        }
        b.style.marginRight = 6; b.style.marginBottom = 2; b.style.marginTop = 0;
        b.style.height = 24; b.style.fontSize = 12;
        return b;
    }

    /// <summary>A panel button that opens a small list of actions in a dropdown.</summary>
    VisualElement MenuButton(string text,
        System.Collections.Generic.List<(string label, System.Action act, bool enabled)> items)
    {
        // Only the open button goes into the returned wrapper. The item list is handed to
        // DropdownOverlay when opened, and clicking the open button again while its list is
        // showing closes it.
        var wrap = new VisualElement();
        wrap.style.marginRight = 6;
        var menu = new VisualElement();
        // Declared before it is assigned so the click lambda can capture the button itself as the
        // dropdown's anchor.
        Button openButton = null;
        openButton = PanelButton(text + " \u25be",
            () =>
            {
                // The dropdown floats in DropdownOverlay, anchored to this button, so it
                // never grows the panel.
                if (DropdownOverlay.IsOpen(menu))
                {
                    DropdownOverlay.Close();
                    return;
                }
                DropdownOverlay.Show(openButton, menu, RaceCellWidth);
            });
        openButton.style.marginRight = 0;
        foreach (var (label, act, enabled) in items)
        {
            // Each item closes the dropdown before running its action. A disabled item is still
            // listed but cannot be clicked.
            Button b = PanelButton(label, () => { DropdownOverlay.Close(); act?.Invoke(); });
            b.SetEnabled(enabled);
            b.style.marginRight = 0;
            menu.Add(b);
        }
        wrap.Add(openButton);
        return wrap;
    }

    /// <summary>
    /// Column widths of the seat rows: race menu, Move to, and Remove. The race dropdown also opens
    /// at the race column's width.
    /// </summary>
    const float RaceCellWidth = 150f, MoveCellWidth = 100f, RemoveCellWidth = 84f;

    /// <summary>A fixed-width box, so every row's cells line up whatever their contents
    /// are.</summary>
    static VisualElement Cell(float width, VisualElement content)
    {
        // With null content this still returns an empty cell of the full width, so a row without a
        // given action keeps the later columns aligned.
        var cell = new VisualElement();
        cell.style.width = width;
        cell.style.flexShrink = 0;
        cell.style.marginLeft = 6;
        if (content != null)
        {
            content.style.marginRight = 0;
            cell.Add(content);
        }
        return cell;
    }

    /// <summary>
    /// Needs startButton and its parent. UpdateComputerPanel only calls this when both exist.
    /// </summary>
    void BuildComputerPanel()
    {
        computerPanel = new VisualElement();
        computerPanel.style.flexDirection = FlexDirection.Column;
        computerPanel.style.marginTop = 8;
        computerPanel.style.flexShrink = 0;

        var title = new Label("Seats and computer players");
        title.style.fontSize = 13;
        title.style.color = new Color(0.62f, 0.72f, 0.82f);
        title.style.flexShrink = 0;
        computerPanel.Add(title);

        // The add control lives OUTSIDE the scroll view, so it never scrolls away.
        var addRow = new VisualElement();
        addRow.style.flexDirection = FlexDirection.Row;
        addRow.style.marginTop = 4;
        addRow.style.flexShrink = 0;
        addRow.style.minHeight = 30f;
        // AddComputer runs on click. UpdateComputerPanel enables or disables this button every
        // frame.
        addComputerButton = PanelButton("+ Add computer", AddComputer);
        addRow.Add(addComputerButton);
        computerPanel.Add(addRow);

        // Filled and refilled by UpdateComputerPanel.
        var rows = new VisualElement();      // the list inside the scroll view
        computerRows = rows;
        rows.style.flexShrink = 0;    // grow with their content, never compress it
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.flexShrink = 0;
        scroll.style.flexGrow = 0;           // do not absorb free space into a blank gap
        scroll.style.maxHeight = 260;        // past this, scroll
        scroll.Add(rows);
        computerPanel.Add(scroll);

        computerNotice = new Label();
        computerNotice.style.flexShrink = 0;
        computerNotice.style.fontSize = 12;
        computerNotice.style.color = new Color(0.95f, 0.75f, 0.45f);
        computerNotice.style.whiteSpace = WhiteSpace.Normal;
        computerPanel.Add(computerNotice);

        // Insert below the description when it shares the start button's container,
        // otherwise right below the start button.
        var parent = startButton.parent;
        // Falls back to startButton when there is no description label or it sits in another
        // container.
        VisualElement anchor = descriptionLabel == null || descriptionLabel.parent != parent
            ? (VisualElement)startButton
            : descriptionLabel;
        parent.Insert(parent.IndexOf(anchor) + 1, computerPanel);
    }

    /// <summary>Players per team from the match config; 3 until the config exists.</summary>
    int PlayersPerTeam()
    {
        // Creates and disposes a query on every call. The value is clamped to 1..3 because each
        // team has three seats. For example, a config of 5 gives 3 and 0 gives 1.
        World w = World.DefaultGameObjectInjectionWorld;
        if (w == null)
        {
            return 3;
        }
        EntityQuery q = w.EntityManager.CreateEntityQuery(typeof(MatchConfig));
        try
        {
            return q.IsEmptyIgnoreFilter ? 3 : Mathf.Clamp(q.GetSingleton<MatchConfig>().PlayersPerTeam, 1, 3);
        }
        finally
        {
            q.Dispose();
        }
    }

    /// <summary>
    /// TeamForNewComputer picks the team and reports whether it is full. -1 is the same race value
    /// the seat menu's Random entry sends.
    /// </summary>
    void AddComputer()
    {
        if (lockstepClient == null)
        {
            return;
        }
        int team = TeamForNewComputer(out bool full);
        if (full)
        {
            return;
        }
        lockstepClient.AddComputer(team, -1);
    }

    void UpdateComputerPanel(bool leader, PlayerRace[] races)
    {
        // Shown only to the leader, once lobby data has arrived, before the roster is complete,
        // and while the start button is in the tree.
        bool show = leader && lockstepClient.LobbyKnown && !lockstepClient.RosterComplete
            && startButton != null && startButton.parent != null;
        if (computerPanel == null && show)
        {
            BuildComputerPanel();
        }
        if (computerPanel == null)
        {
            return;
        }
        // When hidden, the panel stays built but is not drawn, so it can reappear without a
        // rebuild.
        computerPanel.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show)
        {
            // A dropdown floats over the world, not as a child of this panel, so hiding
            // the panel does not take it down.
            DropdownOverlay.Close();
            return;
        }

        // Called here only for its full flag. Adding is allowed while that team has room and there
        // are fewer than 5 computers.
        TeamForNewComputer(out bool teamFull);
        addComputerButton.SetEnabled(!teamFull && lockstepClient.ComputerCount < 5);
        string notice = lockstepClient.ComputerNotice;
        computerNotice.text = notice;
        computerNotice.style.display = string.IsNullOrEmpty(notice) ? DisplayStyle.None : DisplayStyle.Flex;

        // The rows are only rebuilt when this signature changes.
        byte joinedMask = lockstepClient.LobbyJoinedMask;
        byte botMask = lockstepClient.LobbyBotMask;
        var computerList = lockstepClient.Computers();
        int perTeam = PlayersPerTeam();
        // Example: 3 per team, seats 0 and 3 joined (mask 9), seat 3 a computer (mask 8), PlayerId
        // 0, computer race 2 seated, seat 0 locked, gives "3/9/8/0/3:2s;L0".
        var sig = new System.Text.StringBuilder();
        sig.Append(perTeam).Append('/')
            .Append(joinedMask).Append('/').Append(botMask).Append('/')
            .Append(lockstepClient.PlayerId).Append('/');
        foreach (LockstepClient.ComputerInfo c in computerList)
        {
            sig.Append(c.PlayerId).Append(':').Append(c.Race).Append(c.Seated ? 's' : 'w').Append(';');
        }
        // Who has locked in, so the rows follow each lock-in and unlock.
        for (int p = 0; p < 6; p++)
        {
            if ((joinedMask & (1 << p)) != 0 && races != null && p < races.Length && races[p].Chosen)
            {
                sig.Append('L').Append(p);
            }
        }
        if (sig.ToString() == computerSignature)
        {
            return;
        }
        computerSignature = sig.ToString();
        // Any open dropdown lists items of rows about to be discarded, so it is closed first.
        DropdownOverlay.Close();

        computerRows.Clear();
        var raceNames = new System.Collections.Generic.List<string>();
        for (int r = 0; r < RaceCatalog.All.Length; r++)
        {
            raceNames.Add(RaceName(r));
        }
        // index is team * 3 + slot, so seats are always 0-2 for A and 3-5 for B whatever perTeam
        // is. For example, team 1 slot 0 is seat 3. With perTeam 2, seats 2 and 5 get no row.
        for (int team = 0; team < 2; team++)
        {
            var header = new Label(team == 0 ? "Team A" : "Team B");
            header.style.fontSize = 12;
            header.style.marginTop = 4;
            header.style.color = team == 0 ? new Color(1f, 0.55f, 0.55f) : new Color(0.55f, 0.75f, 1f);
            computerRows.Add(header);
            for (int slot = 0; slot < perTeam; slot++)
            {
                int index = team * 3 + slot;
                bool joined = (joinedMask & (1 << index)) != 0;
                bool computer = joined && (botMask & (1 << index)) != 0;
                // A locked-in human cannot be moved, so their choice is not undone.
                bool human = joined && !computer;
                bool locked = human && races != null && index < races.Length && races[index].Chosen;

                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.FlexStart;
                row.style.marginTop = 2;

                // An empty seat reads "open". A computer is numbered by slot, and a human by seat
                // with "(you)" and "(locked in)" as they apply.
                string state = !joined ? "open" : computer ? $"Computer {slot + 1}"
                    : $"Player {index + 1}{(index == lockstepClient.PlayerId ? " (you)" : "")}{(locked ? " (locked in)" : "")}";
                var label = new Label($"Slot {slot + 1}: {state}");
                label.style.flexGrow = 1;
                label.style.fontSize = 12;
                label.style.marginTop = 3;
                label.style.color = Color.white;
                row.Add(label);

                // The actions live in their OWN fixed-width cells, so every row's buttons
                // line up even though their states differ.
                VisualElement raceCell = null, moveCell = null, removeCell = null;

                if (computer)
                {
                    // Takes the race of the last list entry for this seat. With no entry,
                    // seatedRace stays -1 and the row gets no race menu.
                    int seatedRace = -1;
                    foreach (LockstepClient.ComputerInfo c in computerList)
                    {
                        if (c.PlayerId == index)
                        {
                            seatedRace = c.Race;
                        }
                    }
                    if (seatedRace >= 0)
                    {
                        // Loop values are copied into locals so each lambda keeps its own seat and
                        // race rather than the loop's final value.
                        int id = index;
                        var opts = new System.Collections.Generic.List<(string, System.Action, bool)>
                        {
                            ("Random (pick one now)", () => lockstepClient.SetComputerRace(id, -1), true),
                        };
                        for (int r = 0; r < raceNames.Count; r++)
                        {
                            int race = r;
                            opts.Add((raceNames[r], () => lockstepClient.SetComputerRace(id, race), true));
                        }
                        raceCell = MenuButton(RaceName(seatedRace), opts);
                    }
                }
                if (joined)
                {
                    int from = index;
                    var opts = new System.Collections.Generic.List<(string, System.Action, bool)>();
                    // Every visible seat on either team except this one is offered. For example,
                    // with perTeam 2, targets 2 and 5 are skipped because target % 3 is 2. A seat
                    // held by a locked-in human is listed but disabled.
                    for (int target = 0; target < 6; target++)
                    {
                        if (target == from || target % 3 >= perTeam)
                        {
                            continue;
                        }
                        int to = target;
                        bool taken = (joinedMask & (1 << to)) != 0;
                        bool toComputer = taken && (botMask & (1 << to)) != 0;
                        bool toLocked = taken && !toComputer && races != null && to < races.Length && races[to].Chosen;
                        string toState = !taken ? "Empty"
                            : toComputer ? "Computer" : toLocked ? "Player (locked in)" : "Player";
                        opts.Add(($"{(target < 3 ? "A" : "B")}{target % 3 + 1}:{toState}",
                            () => lockstepClient.SendMoveSeat(from, to), !toLocked));
                    }
                    moveCell = MenuButton("Move to", opts);
                    // The whole menu is disabled for a locked-in human, so neither they nor anyone
                    // else can be moved onto them.
                    moveCell.SetEnabled(!locked);
                    if (locked)
                    {
                        moveCell.tooltip = "They have locked in. Ask them to unlock first, so their choice is not undone.";
                    }
                }
                if (computer)
                {
                    int id = index;
                    var removeButton = PanelButton("Remove", () => lockstepClient.RemoveComputer(id));
                    removeButton.style.marginRight = 0;
                    removeCell = removeButton;
                }

                // All three cells are always added, even when empty, so the columns line up.
                row.Add(Cell(RaceCellWidth, raceCell));
                row.Add(Cell(MoveCellWidth, moveCell));
                row.Add(Cell(RemoveCellWidth, removeCell));
                computerRows.Add(row);
            }
        }
    }

    /// <summary>Only the lobby leader can start, and only when the lobby says it can.</summary>
    void OnStartClicked()
    {
        // Checked again here as well as through the button's enabled state, because the auto-pick
        // path in Update calls this directly every frame.
        if (lockstepClient != null && lockstepClient.IsLobbyLeader && lockstepClient.LobbyCanStart)
        {
            lockstepClient.SendStartGame();
        }
    }

    /// <summary>
    /// Leaves uniqueRandom, autoPick and the bound UI elements alone. Emptying the card lists
    /// rebuilds the cards, and resetting queriesCreated recreates the ECS queries.
    /// </summary>
    void ResetForNewMatch()
    {
        lockedIn = false;
        pendingRandom = false;
        randomPick = false;
        randomChosen = false;
        sentHidden = false;
        leaveArmed = false;
        selectedRace = -1;
        hoveredRace = -1;
        sentHovered = -2;
        sentSelected = -2;
        sentLocked = false;
        queriesCreated = false;
        lastMarksSignature = "";
        cardButtons.Clear();
        cardMarkRows.Clear();
        Active = false;
    }

    void Update()
    {
        // Retries until the HUD exists. hudPanelVersion is reset so the first callback binds
        // elements even if a version was seen before.
        if (hudPanelRenderer == null)
        {
            hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
            if (hudPanelRenderer != null)
            {
                hudPanelVersion = -1;
                hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
            }
        }

        if (lockstepClient == null)
        {
            lockstepClient = FindAnyObjectByType<LockstepClient>();
        }

        if (lockstepClient == null)
        {
            return;
        }

        // A different client object is treated as a new match and clears all per-match flags.
        if (lockstepClient != lastClient)
        {
            // A new client means a new match: every per-match flag starts over.
            lastClient = lockstepClient;
            ResetForNewMatch();
        }

        // A PlayerId of 255, spectating, replays, sandbox and versus-AI all count as not taking
        // part in race selection.
        bool notInGame = lockstepClient.PlayerId == 255 || lockstepClient.IsSpectator
            || lockstepClient.IsReplay || lockstepClient.IsSandbox || lockstepClient.IsVersusAi;
        bool started = false;
        PlayerRace[] races = null;
        byte disconnectedMask = 0;
        // Short-circuit order matters: the ECS world is not read when the player is not in the
        // game. The panel hides when there is no phase entity or the races are already chosen.
        if (notInGame || !TryReadPhase(out started, out races, out disconnectedMask) || started)
        {
            Active = false;
            if (rootElement != null)
            {
                rootElement.style.display = DisplayStyle.None;
            }
            return;
        }
        Active = true;

        // Runs before the UI checks below, so auto-pick works even with no HUD. Submit sets
        // lockedIn, so this fires once unless the player unlocks.
        if (autoPick && !lockedIn)
        {
            // A -race value is clamped into the catalog: a negative value becomes 0, and one past
            // the end becomes the last race.
            int raceId = Mathf.Clamp(autoRace, 0, RaceCatalog.All.Length - 1);
            Submit(raceId);
        }

        if (rootElement == null || cardsElement == null)
        {
            return;
        }

        if (autoPick)
        {
            // Dev shortcut: pick a race immediately and keep the select panel closed; with its
            // Start button out of reach, the lock is told to the lobby and the leader starts as
            // soon as the lobby can.
            SendPreviewIfChanged();
            OnStartClicked();
            rootElement.style.display = DisplayStyle.None;
            return;
        }
        rootElement.style.display = DisplayStyle.Flex;

        if (serverLabel != null)
        {
            // A joined server name takes priority over a hosted address. With neither, the label
            // is hidden.
            bool joined = !string.IsNullOrEmpty(MatchSession.OnlineServerName);
            bool hosting = !joined && !string.IsNullOrEmpty(MatchSession.HostedAddress);
            serverLabel.text = joined
                ? "Server: " + MatchSession.OnlineServerName
                : hosting ? "Hosting - friends on your network join with: " + MatchSession.HostedAddress : string.Empty;
            serverLabel.style.display = (joined || hosting) ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Cards are built lazily, after the HUD has bound RaceCards, and again after each reload
        // or reset empties the lists.
        if (cardButtons.Count == 0)
        {
            BuildCards();
        }
        Refresh(races, disconnectedMask);
    }

    /// <summary>Reads the match phase, each player's race and the disconnected mask.
    /// False while no match phase entity exists.</summary>
    bool TryReadPhase(out bool started, out PlayerRace[] races, out byte disconnectedMask)
    {
        started = false;
        races = null;
        disconnectedMask = 0;

        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null)
        {
            return false;
        }

        var em = world.EntityManager;
        // The queries are cached across frames and recreated only after ResetForNewMatch.
        if (!queriesCreated)
        {
            phaseQuery = em.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
            disconnectQuery = em.CreateEntityQuery(typeof(DisconnectedPlayers));
            queriesCreated = true;
        }

        if (phaseQuery.IsEmptyIgnoreFilter)
        {
            return false;
        }

        // Expects exactly one entity that has both MatchPhase and a PlayerRace buffer.
        Entity phase = phaseQuery.GetSingletonEntity();
        started = em.GetComponentData<MatchPhase>(phase).RacesChosen;
        // The buffer is copied into a managed array through a temporary native array, so Refresh
        // can index races freely without touching the buffer again.
        races = em.GetBuffer<PlayerRace>(phase, false).ToNativeArray(Allocator.Temp).ToArray();

        // The disconnected mask is optional. Without it, nobody counts as disconnected.
        if (!disconnectQuery.IsEmptyIgnoreFilter)
        {
            disconnectedMask = disconnectQuery.GetSingleton<DisconnectedPlayers>().Mask;
        }

        return true;
    }

    /// <summary>
    /// At most 8 race cards are made, so each card's position matches its index in RaceCatalog.All.
    /// That index is what selection, marks and Submit use. The Random card is added after them.
    /// </summary>
    void BuildCards()
    {
        cardsElement.Clear();
        RaceDef[] all = RaceCatalog.All;
        for (int i = 0; i < all.Length && i < 8; i++)
        {
            int index = i;
            RaceDef race = all[i];

            // index is a per-iteration copy, so each card's click and hover lambdas report their
            // own race.
            var button = new Button(() => OnCardClicked(index)) { text = "" };
            button.AddToClassList("race-card");
            button.style.borderTopColor = RaceCatalog.ParseColor(race.color);
            button.style.borderTopWidth = 5f;
            // Track the card under the pointer; leaving only clears it if it is still ours.
            button.RegisterCallback<PointerEnterEvent>(_ => hoveredRace = index);
            button.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (hoveredRace == index)
                {
                    hoveredRace = -1;
                }
            });

            // Ignoring picking on the children keeps pointer events on the card button, so hover
            // and click are tracked for the whole card.
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("race-card-icon");
            var iconTexture = RaceCatalog.Icon(race.id);
            if (iconTexture != null)
            {
                icon.style.backgroundImage = new StyleBackground(iconTexture);
            }
            button.Add(icon);

            var name = new Label(race.displayName) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("race-card-name");
            button.Add(name);

            var marks = new VisualElement { pickingMode = PickingMode.Ignore };
            marks.AddToClassList("race-card-marks");
            button.Add(marks);

            cardsElement.Add(button);
            cardButtons.Add(button);
            cardMarkRows.Add(marks);
        }

        // The Random card sits after the real races: choosing it makes Lock In roll one.
        randomCard = new Button(OnRandomCardClicked) { text = "" };
        randomCard.AddToClassList("race-card");
        randomCard.style.borderTopColor = new Color(0.62f, 0.72f, 0.82f);
        randomCard.style.borderTopWidth = 5f;
        var randomIcon = new VisualElement { pickingMode = PickingMode.Ignore };
        randomIcon.AddToClassList("race-card-icon");
        randomIcon.style.alignItems = Align.Center;
        randomIcon.style.justifyContent = Justify.Center;
        // A round badge with a question mark, centred in the icon slot.
        var randomCircle = new VisualElement { pickingMode = PickingMode.Ignore };
        randomCircle.style.width = 66;
        randomCircle.style.height = 66;
        randomCircle.style.borderTopLeftRadius =
            randomCircle.style.borderTopRightRadius =
            randomCircle.style.borderBottomLeftRadius =
            randomCircle.style.borderBottomRightRadius = 33f;
        randomCircle.style.borderTopWidth = randomCircle.style.borderBottomWidth =
            randomCircle.style.borderLeftWidth = randomCircle.style.borderRightWidth = 4f;
        randomCircle.style.borderTopColor = randomCircle.style.borderBottomColor =
            randomCircle.style.borderLeftColor = randomCircle.style.borderRightColor =
            new Color(0.62f, 0.72f, 0.82f);
        randomCircle.style.backgroundColor = new Color(0.17f, 0.22f, 0.30f);
        randomCircle.style.alignItems = Align.Center;
        randomCircle.style.justifyContent = Justify.Center;
        var randomQ = new Label("?") { pickingMode = PickingMode.Ignore };
        randomQ.style.fontSize = 44;
        randomQ.style.unityFontStyleAndWeight = FontStyle.Bold;
        randomQ.style.color = new Color(0.78f, 0.86f, 0.94f);
        randomQ.style.unityTextAlign = TextAnchor.MiddleCenter;
        randomCircle.Add(randomQ);
        randomIcon.Add(randomCircle);
        randomCard.Add(randomIcon);

        var randomName = new Label("Random") { pickingMode = PickingMode.Ignore };
        randomName.AddToClassList("race-card-name");
        randomCard.Add(randomName);

        // Pad the bottom for the Unique control instead of letting it overlap Random.
        randomCard.style.paddingBottom = 24;

        // UNIQUE, as a checkbox, INSIDE the Random card. A VisualElement rather than a
        // Button, and its pointer and click events stop here, so clicking it does not
        // also click the card.
        uniqueButton = new VisualElement();
        uniqueButton.style.position = Position.Absolute;
        uniqueButton.style.left = 8; uniqueButton.style.right = 8;
        uniqueButton.style.bottom = 3; uniqueButton.style.height = 16;
        uniqueButton.style.flexDirection = FlexDirection.Row;
        uniqueButton.style.alignItems = Align.Center; uniqueButton.style.justifyContent = Justify.Center;

        uniqueBox = new VisualElement { pickingMode = PickingMode.Ignore };
        uniqueBox.style.width = uniqueBox.style.height = 11;
        uniqueBox.style.marginRight = 5;
        uniqueBox.style.borderTopWidth = uniqueBox.style.borderBottomWidth =
            uniqueBox.style.borderLeftWidth = uniqueBox.style.borderRightWidth = 1;
        uniqueBox.style.borderTopLeftRadius = uniqueBox.style.borderTopRightRadius =
            uniqueBox.style.borderBottomLeftRadius = uniqueBox.style.borderBottomRightRadius = 2;

        uniqueText = new Label("Unique") { pickingMode = PickingMode.Ignore };
        uniqueText.style.fontSize = 11;
        // Zero margins and padding keep the word level with the check box.
        uniqueText.style.marginTop = uniqueText.style.marginBottom =
            uniqueText.style.paddingTop = uniqueText.style.paddingBottom = 0;

        uniqueButton.Add(uniqueBox);
        uniqueButton.Add(uniqueText);
        // Sets the box to its starting look from uniqueRandom before the control is shown.
        UpdateUniqueText();

        // Hovering shows the explanation; clicking toggles the setting.
        uniqueButton.RegisterCallback<PointerEnterEvent>(_ => TipOverlay.Show(uniqueButton, UniqueTip()));
        uniqueButton.RegisterCallback<PointerLeaveEvent>(_ => TipOverlay.Hide());
        uniqueButton.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
        uniqueButton.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
        uniqueButton.RegisterCallback<ClickEvent>(evt =>
        {
            // The setting cannot change while locked in or while a roll is pending, because that
            // roll has already used it.
            if (!lockedIn && !pendingRandom)
            {
                uniqueRandom = !uniqueRandom;
                UpdateUniqueText();
            }
            evt.StopPropagation();
        });
        randomCard.Add(uniqueButton);

        cardsElement.Add(randomCard);
    }

    /// <summary>
    /// The first line reflects the current setting, so the tip is rebuilt after each toggle.
    /// </summary>
    string UniqueTip() =>
        (uniqueRandom ? "Unique is ON.\n" : "Unique is OFF.\n") +
        "When ON, Random will not give you a race one of your teammates has already picked, " +
        "so your team does not end up with two of the same race. " +
        "When OFF, Random can pick any race, even one a teammate has.\n" +
        "Click to switch.";

    void UpdateUniqueText()
    {
        // The control does not exist until BuildCards has run.
        if (uniqueButton == null)
        {
            return;
        }
        Color ticked = new Color(0.27f, 0.59f, 0.86f);
        uniqueBox.style.backgroundColor = uniqueRandom ? ticked : new Color(0f, 0f, 0f, 0f);
        uniqueBox.style.borderTopColor = uniqueBox.style.borderRightColor =
            uniqueBox.style.borderBottomColor = uniqueBox.style.borderLeftColor =
            uniqueRandom ? new Color(0.65f, 0.85f, 1f) : new Color(0.45f, 0.55f, 0.65f);
        uniqueText.style.color = uniqueRandom
            ? new Color(0.9f, 0.96f, 1f) : new Color(0.5f, 0.58f, 0.67f);

        // Refresh a tip that is already showing -- the pointer may not move after the click.
        if (TipOverlay.IsShowingFor(uniqueButton))
        {
            TipOverlay.Show(uniqueButton, UniqueTip());
        }
    }

    /// <summary>Choosing the Random card only marks it; Lock In then rolls the race.</summary>
    void OnRandomCardClicked()
    {
        // Clearing selectedRace unselects any race card. Lock In stays enabled through
        // randomChosen and then rolls.
        if (lockedIn || pendingRandom || TutorialForcesRace)
        {
            return;
        }
        randomChosen = true;
        selectedRace = -1;
    }

    /// <summary>Sends this player's hover/selection/lock state when any of it changed.</summary>
    void SendPreviewIfChanged()
    {
        int selected = selectedRace;
        // Hover is sent as none after a hidden Random pick, so teammates cannot see a hover and
        // guess the race.
        int hovered = randomPick ? -1 : hoveredRace;
        if (sentHovered == hovered && sentSelected == selected && sentLocked == lockedIn
            && sentHidden == randomPick)
        {
            return;
        }
        sentHovered = hovered;
        sentSelected = selected;
        sentLocked = lockedIn;
        sentHidden = randomPick;
        // -1 is sent as 255. For example, hovering nothing with race 4 selected sends (255, 4,
        // ...).
        lockstepClient.SendRacePreview(hovered < 0 ? (byte)255 : (byte)hovered,
            selected < 0 ? (byte)255 : (byte)selected, lockedIn, randomPick);
    }

    /// <summary>
    /// Two seats are teammates when both are below 3 or both are 3 or above. For example, seats 4
    /// and 5 are teammates, while 4 and 1 are not.
    /// </summary>
    bool IsTeammate(int playerId) => (playerId < 3) == (lockstepClient.PlayerId < 3);

    /// <summary>False when this client knows nothing about the player yet. "No preview
    /// data" must not read as "hovering nothing".</summary>
    bool TryGetTeammateState(int playerId, PlayerRace[] races, out int hovered, out int selected, out bool locked)
    {
        hovered = -1; selected = -1; locked = false;
        // A chosen race in the match buffer wins over any preview. A hidden pick reports locked
        // with no race.
        if (races[playerId].Chosen)
        {
            selected = races[playerId].Hidden ? -1 : races[playerId].Race;
            locked = true;
            return true;
        }
        // Previews are indexed by seat. A seat with no data yet returns false and shows no marks.
        LockstepClient.RacePreviewInfo p = lockstepClient.TeamPreviews[playerId];
        if (!p.Known)
        {
            return false;
        }
        hovered = p.Hovered != 255 ? p.Hovered : -1;
        selected = p.Selected != 255 ? p.Selected : -1;
        locked = p.Locked;
        return true;
    }

    static string RaceName(int race)
    {
        RaceDef[] all = RaceCatalog.All;
        // Any index outside the catalog, including -1, shows as "?".
        return race >= 0 && race < all.Length ? all[race].displayName : "?";
    }

    /// <summary>
    /// Builds, per race card, the marks of every other teammate with known state. A locked-in
    /// teammate gets one "locked" mark. Otherwise a "selected" mark and a "hover" mark are added,
    /// with hover dropped when it is on the selected card. For example, seat 1 selecting 2 and
    /// hovering 4 adds "1S2;1H4;" to the key.
    /// </summary>
    void RefreshMarks(PlayerRace[] races)
    {
        var rows = new System.Collections.Generic.List<(int player, string status)>[cardMarkRows.Count];
        var sig = new System.Text.StringBuilder();
        for (int p = 0; p < races.Length; p++)
        {
            if (p == lockstepClient.PlayerId || !IsTeammate(p))
            {
                continue;
            }
            if (!TryGetTeammateState(p, races, out int hovered, out int selected, out bool locked))
            {
                continue;
            }
            // A hidden Random lock has selected -1 and therefore gets no mark on any card.
            if (locked && selected >= 0 && selected < rows.Length)
            {
                (rows[selected] ??= new System.Collections.Generic.List<(int, string)>())
                    .Add((p, "locked"));
                sig.Append($"{p}L{selected};");
            }
            else
            {
                if (selected >= 0 && selected < rows.Length)
                {
                    (rows[selected] ??= new System.Collections.Generic.List<(int, string)>())
                        .Add((p, "selected"));
                    sig.Append($"{p}S{selected};");
                }
                if (hovered >= 0 && hovered < rows.Length && hovered != selected)
                {
                    (rows[hovered] ??= new System.Collections.Generic.List<(int, string)>())
                        .Add((p, "hover"));
                    sig.Append($"{p}H{hovered};");
                }
            }
        }

        // The labels are rebuilt only when the key changes, not every frame.
        if (sig.ToString() == lastMarksSignature)
        {
            return;
        }
        lastMarksSignature = sig.ToString();
        // Every card's row is cleared, so marks that have moved away from a card disappear too.
        for (int r = 0; r < cardMarkRows.Count; r++)
        {
            cardMarkRows[r].Clear();
            if (rows[r] == null)
            {
                continue;
            }
            foreach (var (player, status) in rows[r])
            {
                // A text mark per teammate, styled by its status class.
                var mark = new Label($"P{player + 1}{(status == "locked" ? " ✓" : "")}") { pickingMode = PickingMode.Ignore };
                mark.AddToClassList("race-mark");
                mark.AddToClassList("race-mark-" + status);
                cardMarkRows[r].Add(mark);
            }
        }
    }

    /// <summary>In the tutorial only the gate's race may be picked.</summary>
    bool TutorialForcesRace =>
        lockstepClient != null && lockstepClient.IsTutorial && TutorialGate.OnlyRace >= 0;

    void OnCardClicked(int index)
    {
        // Clicks are ignored while locked in, and in the tutorial on any card other than the
        // forced one.
        if (lockedIn || (TutorialForcesRace && index != TutorialGate.OnlyRace))
        {
            return;
        }
        randomChosen = false;
        selectedRace = index;
    }

    /// <summary>
    /// The button toggles. When locked in it unlocks, with the Random card chosen it rolls, and
    /// otherwise it submits the selected card if there is one.
    /// </summary>
    void OnLockInClicked()
    {
        if (lockedIn)
        {
            Unlock();
            return;
        }
        if (randomChosen)
        {
            OnRandomClicked();
            return;
        }
        if (selectedRace < 0)
        {
            return;
        }
        // Only explicit card picks are recorded. Random and auto-picks do not call it.
        MenuTheme.RecordRacePlayed(selectedRace);
        Submit(selectedRace);
    }

    /// <summary>Back out of a lock-in and ask the host to clear this player's race.</summary>
    void Unlock()
    {
        // State is cleared locally right away, without waiting for the host. A normal pick stays
        // selected so the player can lock in again with one click.
        lockedIn = false;

        // Unlocking a Random pick clears it, so the hidden race is not shown as a selection.
        if (randomPick)
        {
            randomPick = false;
            randomChosen = false;
            selectedRace = -1;
        }

        lockstepClient.RequestUnselectRace();
        Debug.Log($"[RaceSelect] Unlocked -- choosing again.");
    }

    /// <summary>
    /// Reached from both the Random button and Lock In with the Random card chosen.
    /// </summary>
    void OnRandomClicked()
    {
        // Already locked in or awaiting the host's answer.
        if (lockedIn || pendingRandom)
        {
            return;
        }
        if (uniqueRandom)
        {
            // Answered by the relay; if no answer arrives within 3s, Refresh falls back
            // to a local draw.
            if (randomListeningTo != lockstepClient)
            {
                if (randomListeningTo != null)
                {
                    randomListeningTo.RandomRaceReceived -= OnRelayRandomRace;
                }
                lockstepClient.RandomRaceReceived += OnRelayRandomRace;
                randomListeningTo = lockstepClient;
            }
            pendingRandom = true;
            // Real time, so a paused or scaled game clock does not stretch the 3-second deadline.
            pendingRandomUntil = Time.realtimeSinceStartup + 3f;
            lockstepClient.SendRequestRandomRace(true);
        }
        else
        {
            PickLocalRandom();
        }
    }

    void OnRelayRandomRace(byte race)
    {
        // Answers arriving after the timeout has already drawn locally, or after a lock, are
        // dropped.
        if (!pendingRandom || lockedIn)
        {
            return;
        }
        pendingRandom = false;
        // 255 or an index outside the catalog means the relay gave no usable race, so the player
        // falls back to a local draw.
        if (race == 255 || race >= RaceCatalog.All.Length)
        {
            PickLocalRandom();
            return;
        }
        Submit(race, true);
    }

    /// <summary>
    /// Draws from the implemented races among the first 8 and ignores Unique. For example, if only
    /// races 0 and 2 are implemented, the pool is [0, 2] and Range(0, 2) picks index 0 or 1. With
    /// an empty pool nothing is submitted and the player stays unlocked.
    /// </summary>
    void PickLocalRandom()
    {
        // A draw over implemented races only.
        RaceDef[] all = RaceCatalog.All;
        var pool = new System.Collections.Generic.List<int>();
        for (int i = 0; i < all.Length && i < 8; i++)
        {
            if (all[i].implemented)
            {
                pool.Add(i);
            }
        }
        if (pool.Count == 0)
        {
            return;
        }
        Submit(pool[UnityEngine.Random.Range(0, pool.Count)], true);
    }

    void OnLeaveClicked()
    {
        if (lockstepClient == null)
        {
            return;
        }

        // Once the roster is complete, leaving needs a second click within 4 seconds.
        if (lockstepClient.RosterComplete && !leaveArmed)
        {
            leaveArmed = true;
            // 4000 ms, so the confirming click must come within 4 seconds.
            leaveButton.schedule.Execute(() => leaveArmed = false).StartingIn(4000);
            return;
        }
        // Before the roster is complete, one click leaves.
        leaveArmed = false;

        MatchSession.ReturnToMenu();
    }

    void Submit(int race, bool hidden = false)
    {
        // Local state changes before the request, and the screen shows locked immediately. A
        // hidden pick keeps the race out of the log.
        selectedRace = race;
        randomPick = hidden;
        lockedIn = true;
        lockstepClient.RequestSelectRace((byte)race, hidden);
        Debug.Log(hidden
            ? $"[RaceSelect] Locked in a random race."
            : $"[RaceSelect] Locked in race {race} ({RaceCatalog.All[race].displayName}).");
    }

    /// <summary>Updates every control of the screen from this player's state, the
    /// teammates' previews and the lobby.</summary>
    void Refresh(PlayerRace[] races, byte disconnectedMask)
    {
        // Called only while the screen is active and the cards are built. races comes from a
        // successful TryReadPhase and is not null.
        RaceDef[] all = RaceCatalog.All;

        // Previews are sent before the marks are drawn, each frame.
        SendPreviewIfChanged();
        RefreshMarks(races);

        for (int i = 0; i < cardButtons.Count; i++)
        {
            // After a hidden pick no card is highlighted or enabled. When locked in, only the
            // chosen card stays enabled, and the tutorial limits cards to its race.
            cardButtons[i].EnableInClassList("selected", !randomPick && i == selectedRace);
            cardButtons[i].SetEnabled(!randomPick && (!lockedIn || i == selectedRace)
                && (!TutorialForcesRace || i == TutorialGate.OnlyRace));
        }

        if (descriptionLabel != null)
        {
            if (randomPick || randomChosen)
            {
                descriptionLabel.text = "Random: your race stays a secret until the match starts.";
            }
            else if (selectedRace < 0)
            {
                descriptionLabel.text = "";
            }
            else
            {
                // selectedRace comes from a card index or a Submit value within the catalog, so
                // the lookup stays in range.
                RaceDef race = all[selectedRace];
                descriptionLabel.text = race.implemented
                    ? race.description
                    : race.description + "\n\n(Not playable yet -- for now this race fights with the Earthling units.)";
            }
        }

        if (descriptionLabel != null)
        {
            // Do not draw the label at all until there is something to say.
            descriptionLabel.style.display = string.IsNullOrEmpty(descriptionLabel.text)
                ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (randomCard != null)
        {
            // Highlighted both while chosen and after a Random lock-in. Disabled while locked in,
            // while a roll is pending, and under a tutorial race.
            randomCard.EnableInClassList("selected", randomChosen || randomPick);
            randomCard.SetEnabled(!lockedIn && !pendingRandom && !TutorialForcesRace);
        }

        if (switchTeamButton != null)
        {
            bool myA = lockstepClient.PlayerId < 3;
            // The mask covers the other team's seats: 0b111000 is seats 3-5. For example, PlayerId
            // 1 with seats 0, 3 and 4 joined counts 2 there, so switching is allowed.
            int mask = myA ? 0b111000 : 0b000111;
            int targetTeamIn = 0;
            for (int p = 0; p < 6; p++)
            {
                if ((lockstepClient.LobbyJoinedMask & mask & (1 << p)) != 0)
                {
                    targetTeamIn++;
                }
            }
            // Only in a private lobby before the roster is complete, and while not locked in.
            bool show = !lockstepClient.RosterComplete && lockstepClient.LobbyKnown
                     && lockstepClient.LobbyPrivate && !lockedIn;
            switchTeamButton.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            switchTeamButton.text = "Switch to Team " + (myA ? "B" : "A");
            switchTeamButton.SetEnabled(show && targetTeamIn < 3);
        }

        if (lockInButton != null)
        {
            lockInButton.text = lockedIn ? "Unlock" : "Lock In";
            lockInButton.SetEnabled(lockedIn || randomChosen
                || (selectedRace >= 0 && (!TutorialForcesRace || selectedRace == TutorialGate.OnlyRace)));
        }

        // The relay timeout is checked here each frame. With no answer after 3 seconds, a
        // still-unlocked player gets a local draw.
        if (pendingRandom && Time.realtimeSinceStartup > pendingRandomUntil)
        {
            pendingRandom = false;
            if (!lockedIn)
            {
                PickLocalRandom();
            }
        }

        if (randomButton != null)
        {
            randomButton.SetEnabled(!lockedIn && !pendingRandom && !TutorialForcesRace);
        }
        if (uniqueButton != null)
        {
            uniqueButton.SetEnabled(!lockedIn && !pendingRandom);
        }
        // The tip is hidden when the control is disabled, since no leave event may follow.
        if (uniqueButton != null && (lockedIn || pendingRandom) && TipOverlay.IsShowingFor(uniqueButton))
        {
            TipOverlay.Hide();
        }

        if (leaveButton != null)
        {
            // Before the roster is complete the button reads a plain "Leave". After that it shows
            // the two-step confirmation.
            leaveButton.text = !lockstepClient.RosterComplete
                ? "Leave"
                : leaveArmed ? "Really leave? (counts as leaving early)" : "Leave match";
        }

        // Before the roster is complete, only seats in the lobby's joined mask count.
        bool showLobby = !lockstepClient.RosterComplete && lockstepClient.LobbyKnown;
        // Disconnected seats are skipped, and before the roster is complete so are seats not in
        // the lobby's joined mask.
        int participants = 0;
        int ready = 0;
        var playerList = new System.Text.StringBuilder();
        for (int p = 0; p < races.Length; p++)
        {
            if ((disconnectedMask & (1 << p)) != 0 || (showLobby && (lockstepClient.LobbyJoinedMask & (1 << p)) == 0))
            {
                continue;
            }
            participants++;
            if (races[p].Chosen)
            {
                ready++;
            }

            string team = p < 3 ? "A" : "B";
            // Rank badge after a human player's name.
            string playerBadge = RankStyle.Rich(lockstepClient.BadgeOfPlayer(p));
            // A seat counts as a computer by the lobby bot bit, or after the roster is complete by
            // a name starting with "Computer". Only humans get the rank badge.
            string playerName = (lockstepClient.LobbyBotMask & (1 << p)) != 0
                || (lockstepClient.RosterComplete && lockstepClient.PlayerNames[p] != null
                    && lockstepClient.PlayerNames[p].StartsWith("Computer"))
                ? $"Team {team} - Computer {p % 3 + 1}"
                : $"Team {team} - Player {p + 1}{(p == lockstepClient.PlayerId ? " (you)" : "")}{(playerBadge.Length > 0 ? "  " + playerBadge : string.Empty)}";
            string playerStatus;
            // Your own status comes from local fields, and teammates' from their previews.
            // Opponents show only Ready or Choosing..., never a race.
            if (p == lockstepClient.PlayerId)
            {
                playerStatus = lockedIn
                    ? randomPick ? "Locked in: Random" : "Locked in: " + RaceName(selectedRace)
                    : selectedRace >= 0 ? "Selected: " + RaceName(selectedRace)
                    : hoveredRace >= 0 ? "Hovering: " + RaceName(hoveredRace)
                    : "Choosing...";
            }
            else if (IsTeammate(p))
            {
                playerStatus = TryGetTeammateState(p, races, out int hov, out int sel, out bool lck)
                    ? (lck ? "Locked in: " + (sel >= 0 ? RaceName(sel) : "Random")
                        : sel >= 0 ? "Selected: " + RaceName(sel)
                        : hov >= 0 ? "Hovering: " + RaceName(hov) : "Choosing...")
                    : "Choosing...";
            }
            else
            {
                playerStatus = races[p].Chosen ? "Ready" : "Choosing...";
            }
            playerList.Append(playerName + ": " + playerStatus + "\n");
        }

        // Before the roster is complete, lobby controls run and the function returns early.
        if (!lockstepClient.RosterComplete)
        {
            // The lobby leader manages seats and computer players and starts the game.
            // Start is shown only to the leader and stays grey until the lobby can start.
            bool leader = lockstepClient.IsLobbyLeader;
            UpdateComputerPanel(leader, races);
            if (startButton != null)
            {
                startButton.style.display = leader ? DisplayStyle.Flex : DisplayStyle.None;
                startButton.SetEnabled(leader && lockstepClient.LobbyCanStart);
            }
            if (statusLabel != null)
            {
                // Team A is seats 0-2 (mask 0b000111) and team B is seats 3-5 (0b111000).
                bool teamA = (lockstepClient.LobbyJoinedMask & 0b000111) != 0;
                bool teamB = (lockstepClient.LobbyJoinedMask & 0b111000) != 0;
                if ((leader && lockstepClient.LobbyKnown && (!teamA || !teamB)))
                {
                    statusLabel.text = "Waiting for at least one player on each team...";
                }
                else if (leader)
                {
                    // The participant count adds an "s" except for exactly one player.
                    statusLabel.text = lockstepClient.LobbyCanStart
                        ? $"Everyone here is locked in ({participants} player{(participants == 1 ? "" : "s")}). Press Start Game, or wait for more players."
                        : $"Waiting for everyone to lock in... ({participants} player{(participants == 1 ? "" : "s")} here)";
                }
                else
                {
                    statusLabel.text = lockedIn ? "Locked in. Waiting for the host to start the game..." : "Waiting for the host to start the game...";
                }
            }
            if (playerListLabel != null)
            {
                playerListLabel.text = playerList.ToString().TrimEnd();
            }
            return;
        }

        // The roster is complete: no start button or seat panel any more.
        if (startButton != null)
        {
            // After the roster is complete, the start button and seat panel stay hidden.
            startButton.style.display = DisplayStyle.None;
        }
        if (computerPanel != null)
        {
            computerPanel.style.display = DisplayStyle.None;
        }
        if (statusLabel != null)
        {
            // For example, 3 of 4 locked in reads "3 / 4" in either wording.
            statusLabel.text = lockedIn
                ? $"Waiting for the other players... {ready} / {participants} locked in"
                : $"{ready} / {participants} players locked in";
        }
        if (playerListLabel != null)
        {
            playerListLabel.text = playerList.ToString().TrimEnd();
        }
    }
}
