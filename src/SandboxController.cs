/*
 * Builds and drives the sandbox and replay HUD in UI Toolkit. The constructor creates a setup
 * panel of caption-and-control rows, an army value panel, a centered banner and a loading label,
 * and wires each button or field to a LockstepClient call. Tick shows only the loading label until
 * the client reports ready. After that it copies the client's state back into every widget, reads
 * the pause key and rewrites the value rows. Widgets hold no state of their own: a click writes to
 * the client, and the next refresh paints the result. The seat bitmask from SandboxMask, where a
 * set bit marks a seat that is out of play, decides which seats appear in the place list, the slot
 * buttons and the value rows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The Sandbox and Replay screen: pick each side's 1-3 players and each
/// player's own race, press Go, pause whenever, set the speed, and place as
/// any player. Same screen for the sandbox and for a replay's takeover.
/// </summary>
public class SandboxController
{
    /// <summary>
    /// Every setting shown here is read from and written to this client; the controller keeps only
    /// layout, caches and message timing.
    /// </summary>
    private readonly LockstepClient client;
    private readonly VisualElement root;

    private readonly VisualElement setup;
    /// <summary>
    /// Six count buttons indexed team * 3 + count - 1, so team B (t = 1) choosing 2 players uses
    /// index 1 * 3 + 2 - 1 = 4.
    /// </summary>
    private readonly Button[] countButtons = new Button[2 * 3];
    private readonly Button[] slotButtons = new Button[3];
    private readonly PickList placePick;
    private readonly PickList racePick;
    /// <summary>
    /// Maps each place-list index back to a seat number. If seats 2 and 5 are out of play, indices
    /// 0 to 3 map to seats 0, 1, 3 and 4.
    /// </summary>
    private readonly List<int> choiceSeats = new List<int>();
    /// <summary>
    /// Key the pick lists were last built from; an empty string never matches a built key, so
    /// clearing it forces a rebuild.
    /// </summary>
    private string placeStamp = "";
    /// <summary>
    /// LabelW fixes the caption column so every row's controls start at the same x; Gap is the
    /// space between buttons sharing a row.
    /// </summary>
    private const float LabelW = 100f, ControlW = 230f, Gap = 4f;
    private const float PickHeight = 28f;

    private readonly Button lockButton;
    private readonly VisualElement lockShackle, lockBody;
    private readonly FloatField bitsField;
    private readonly Toggle unlimited;

    private readonly Label readyLabel;
    private readonly Label banner, hint;

    private readonly Button goButton, pauseButton, restoreButton, snapBackButton;
    private readonly Button[] speedButtons = new Button[4];

    private readonly VisualElement valuePanel;
    private readonly Label[] valueRows = new Label[6];
    /// <summary>
    /// Last sampled alive value per seat, refreshed at most every quarter second while running and
    /// kept unchanged between samples.
    /// </summary>
    private readonly float[] aliveValue = new float[6];
    private float nextCountAt;

    private readonly string[] raceNames;
    /// <summary>
    /// settingWidgets is true only inside RefreshWidgets so value-changed callbacks do not send
    /// copied-in values back to the client; framed marks that the first ready tick has run.
    /// </summary>
    private bool settingWidgets, framed;

    public SandboxController(VisualElement hudRoot, LockstepClient client)
    {
        this.client = client;
        root = hudRoot;
        // Race numbers index both this array and RaceCatalog.All, so the two must stay in the same
        // order.
        raceNames = System.Array.ConvertAll(RaceCatalog.All, r => r.displayName);

        setup = Panel(10f);
        setup.style.left = 12f; setup.style.top = 56f; setup.style.width = 360f;
        Label title = new Label("Sandbox and Replay");
        title.style.color = Edge; title.style.fontSize = 14f; title.style.marginBottom = 4f;
        setup.Add(title);

        string[] headings = { "Team A players", "Team B players" };
        Color[] tints = { TeamARed, TeamBBlue };
        for (int t = 0; t < 2; t++)
        {
            // Copies of the loop variables, so each button's lambda captures its own team and
            // count instead of the final loop values.
            int team = t;
            VisualElement stepper = Row();
            stepper.Add(CaptionCell(headings[t], tints[t]));
            VisualElement options = Controls();
            for (int n = 1; n <= 3; n++)
            {
                int count = n;
                countButtons[t * 3 + n - 1] = Button(count.ToString(),
                    () => { client.SandboxSetPlayers(team, count); NotifySeatChanged(); });
                options.Add(Share(countButtons[t * 3 + n - 1], n == 3));
            }
            stepper.Add(options);
            setup.Add(stepper);
        }

        // "Place as", a pick list whose chips each name the seat's race
        VisualElement placeRow = Row();
        placeRow.style.alignItems = Align.FlexStart;
        Label placeCaption = CaptionCell("Place as", Muted);
        placeCaption.style.height = PickHeight;
        placeRow.Add(placeCaption);
        placePick = new PickList();
        placePick.OnPick = i =>
        {
            // Ignores picks outside the current seat list and re-picks of the seat already held,
            // so no redundant seat change is sent.
            if (i < 0 || i >= choiceSeats.Count || choiceSeats[i] == client.PlayerId) return;
            client.SandboxPlaceAs(choiceSeats[i]);
            NotifySeatChanged();
        };
        placeRow.Add(placePick.Root);
        setup.Add(placeRow);

        // "Race" takes the same list shape, and the padlock beside it gates every change to it
        VisualElement raceRow = Row();
        raceRow.style.alignItems = Align.FlexStart;
        Label raceCaption = CaptionCell("Race", Muted);
        raceCaption.style.height = PickHeight;
        raceRow.Add(raceCaption);
        racePick = new PickList();
        racePick.OnPick = i =>
        {
            // A negative index or the race already held sends nothing, so the board is not cleared
            // for a no-op.
            if (i < 0 || i == SandboxSeats.Race(client.PlayerId)) return;
            client.SandboxSetRace(client.PlayerId, i);
            NotifySeatChanged();
            Say(SeatNames[client.PlayerId] + " is now " + raceNames[i] + ". Their placements were cleared and their bits returned.");
        };
        raceRow.Add(racePick.Root);
        // Only flips the client flag; the padlock's look and the race list's enabled state follow
        // from it in RefreshWidgets.
        lockButton = Button("", () => client.SandboxRacesLocked = !client.SandboxRacesLocked);
        lockButton.style.width = 36f; lockButton.style.height = PickHeight;
        lockButton.style.flexShrink = 0f;
        lockButton.style.marginRight = 0f; lockButton.style.marginLeft = 4f; lockButton.style.marginBottom = 0f;
        lockButton.style.paddingLeft = lockButton.style.paddingRight = 0f;
        lockButton.style.paddingTop = lockButton.style.paddingBottom = 0f;
        lockButton.style.flexDirection = FlexDirection.Column;
        lockButton.style.alignItems = Align.Center; lockButton.style.justifyContent = Justify.Center;
        lockButton.tooltip = "Padlock: while locked, nobody's race can be changed (changing a race clears that player's board)";
        // Shackle and body ignore picking so clicks on the drawing land on the lock button itself.
        lockShackle = new VisualElement { pickingMode = PickingMode.Ignore };
        lockShackle.style.width = 10f; lockShackle.style.height = 7f;
        lockShackle.style.borderTopLeftRadius = lockShackle.style.borderTopRightRadius = 5f;
        lockShackle.style.borderTopWidth = lockShackle.style.borderLeftWidth = 2f;
        lockBody = new VisualElement { pickingMode = PickingMode.Ignore };
        lockBody.style.width = 14f; lockBody.style.height = 9f;
        lockBody.style.borderTopLeftRadius = lockBody.style.borderTopRightRadius = 2f;
        lockBody.style.borderBottomLeftRadius = lockBody.style.borderBottomRightRadius = 2f;
        lockButton.Add(lockShackle);
        lockButton.Add(lockBody);
        raceRow.Add(lockButton);
        setup.Add(raceRow);

        VisualElement nextRow = Row();
        nextRow.Add(CaptionCell("Spawns next", Muted));
        VisualElement slots = Controls();
        for (int s = 0; s < 3; s++)
        {
            int slot = s;
            slotButtons[s] = Button("Slot " + (s + 1), () => client.SandboxSetNextSlot(slot));
            slots.Add(Share(slotButtons[s], s == 2));
        }
        nextRow.Add(slots);
        setup.Add(nextRow);

        VisualElement bitsRow = Row();
        bitsRow.Add(CaptionCell("Bits each", Muted));
        VisualElement bits = Controls();
        // Starts from the client's value; later syncing happens in RefreshWidgets unless the field
        // is being typed in.
        bitsField = new FloatField { value = client.SandboxBits };
        bitsField.style.flexGrow = 1f; bitsField.style.flexBasis = 0f;
        bitsField.style.marginLeft = 0f; bitsField.style.marginRight = 0f;
        bitsField.RegisterValueChangedCallback(e =>
        {
            // Sends the typed amount together with the current unlimited flag, since the client
            // takes both in one call.
            if (!settingWidgets) client.SandboxSetBits(e.newValue, unlimited.value);
        });
        bits.Add(bitsField);
        unlimited = new Toggle("Unlimited");
        unlimited.style.marginLeft = 10f; unlimited.style.marginRight = 0f; unlimited.style.flexShrink = 0f;
        if (unlimited.labelElement != null) unlimited.labelElement.style.color = new Color(0.86f, 0.92f, 0.98f);
        // The inner input element is found by its USS class and may be absent, hence the null
        // checks before restyling.
        VisualElement textInput = bitsField.Q(null, "unity-base-text-field__input");
        if (textInput != null)
        {
            textInput.style.backgroundColor = new Color(0.1f, 0.18f, 0.28f);
            textInput.style.color = Color.white;
        }
        TextElement bitsText = bitsField.Q<TextElement>();
        if (bitsText != null) bitsText.style.color = Color.white;
        unlimited.RegisterValueChangedCallback(e =>
        {
            if (!settingWidgets) client.SandboxSetBits(bitsField.value, e.newValue);
        });
        bits.Add(unlimited);
        bitsRow.Add(bits);
        setup.Add(bitsRow);

        VisualElement goRow = Row();
        goButton = Button("Go", () => { client.SandboxPressGo(); Say("The match is running. Pause any time and keep placing."); });
        // Pausing only means something once the match runs; the pause key uses the same guard.
        pauseButton = Button("Pause", () => { if (client.SandboxGo) client.SandboxPaused = !client.SandboxPaused; });
        goRow.Add(Share(goButton, false));
        goRow.Add(Share(pauseButton, true));
        setup.Add(goRow);

        VisualElement speedRow = Row();
        for (int s = 0; s < Speeds.Length; s++)
        {
            float v = Speeds[s];
            // 0.5 is the only speed below 1; the rest are whole numbers, so 2f becomes "2x".
            speedButtons[s] = Button(v < 1f ? "0.5x" : ((int) v) + "x", () => client.SandboxSpeed = v);
            speedRow.Add(Share(speedButtons[s], s == Speeds.Length - 1));
        }
        setup.Add(speedRow);

        VisualElement otherRow = Row();
        restoreButton = Button("Restore bases", () => { client.SandboxRestoreBases(); Say("Every base and mini-base is back at full health."); });
        // Shown only while the client reports a snap-back point, as set in RefreshWidgets.
        snapBackButton = Button("Snap back to replay", () => client.SandboxSnapBack());
        snapBackButton.tooltip = "Throw away what you did since taking over and return to the replay at the moment you took over (paused)";
        otherRow.Add(Share(restoreButton, false));
        otherRow.Add(Share(snapBackButton, true));
        setup.Add(otherRow);

        hint = new Label("");
        hint.style.fontSize = 12f; hint.style.color = new Color(1f, 0.85f, 0.45f);
        hint.style.whiteSpace = WhiteSpace.Normal; hint.style.marginTop = 4f;
        setup.Add(hint);
        root.Add(setup);

        valuePanel = Panel(10f);
        valuePanel.style.right = 16f; valuePanel.style.top = 56f; valuePanel.style.width = 250f;
        Label valueTitle = new Label("Army value");
        valueTitle.style.color = Edge; valueTitle.style.fontSize = 13f; valueTitle.style.marginBottom = 4f;
        valuePanel.Add(valueTitle);
        // Rows 0 to 2 are team A seats and rows 3 to 5 team B seats, matching SeatNames and the
        // mask bit order.
        for (int r = 0; r < 6; r++)
        {
            valueRows[r] = new Label("");
            valueRows[r].style.fontSize = 13f;
            valueRows[r].style.color = r < 3 ? TeamARed : TeamBBlue;
            valueRows[r].pickingMode = PickingMode.Ignore;
            valuePanel.Add(valueRows[r]);
        }
        root.Add(valuePanel);

        banner = new Label("");
        banner.pickingMode = PickingMode.Ignore;
        banner.style.position = Position.Absolute;
        banner.style.left = new Length(50f, LengthUnit.Percent);
        // Left at 50% plus a -50% own-width shift centers the banner whatever its text length.
        banner.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), 0);
        banner.style.top = 70f; banner.style.fontSize = 22f;
        banner.style.color = Color.white;
        banner.style.paddingLeft = banner.style.paddingRight = 18f;
        banner.style.paddingTop = banner.style.paddingBottom = 6f;
        banner.style.backgroundColor = new Color(0.04f, 0.08f, 0.13f, 0.85f);
        banner.style.display = DisplayStyle.None;
        root.Add(banner);

        readyLabel = new Label("Getting the match ready...");
        readyLabel.pickingMode = PickingMode.Ignore;
        readyLabel.style.position = Position.Absolute;
        readyLabel.style.left = new Length(50f, LengthUnit.Percent);
        readyLabel.style.top = new Length(45f, LengthUnit.Percent);
        readyLabel.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), 0);
        readyLabel.style.fontSize = 22f;
        readyLabel.style.color = Color.white;
        root.Add(readyLabel);
    }

    /// <summary>
    /// Absolute-positioned bordered box; callers set left/right, top and width themselves.
    /// </summary>
    private VisualElement Panel(float pad)
    {
        VisualElement el = new VisualElement { pickingMode = PickingMode.Position };
        el.style.position = Position.Absolute;
        // Horizontal padding is two units wider than vertical.
        el.style.paddingLeft = el.style.paddingRight = pad + 2f;
        el.style.paddingTop = el.style.paddingBottom = pad;
        el.style.backgroundColor = PanelBack;
        el.style.borderTopWidth = el.style.borderLeftWidth = el.style.borderRightWidth = el.style.borderBottomWidth = 1f;
        el.style.borderTopColor = el.style.borderLeftColor = el.style.borderRightColor = el.style.borderBottomColor = Edge;
        el.style.borderTopLeftRadius = el.style.borderTopRightRadius = el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = 8f;
        return el;
    }

    /// <summary>
    /// Horizontal row that never wraps, with captions and controls centered vertically.
    /// </summary>
    private static VisualElement Row()
    {
        return new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.NoWrap, alignItems = Align.Center, marginBottom = 6f }
        };
    }

    private static Label CaptionCell(string text, Color color)
    {
        Label label = Caption(text);
        label.style.width = LabelW;
        label.style.flexShrink = 0f;
        label.style.color = color;
        label.style.unityTextAlign = TextAnchor.MiddleLeft;
        return label;
    }

    private static VisualElement Controls()
    {
        return new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, flexGrow = 1f, flexBasis = 0f, alignItems = Align.Center }
        };
    }

    /// <summary>
    /// Zero basis with equal grow makes every button in a row the same width whatever its text; the
    /// last one drops the right gap so the row ends flush.
    /// </summary>
    private static Button Share(Button b, bool last)
    {
        b.style.flexGrow = 1f;
        b.style.flexBasis = 0f;
        b.style.minWidth = 0f;
        b.style.marginLeft = 0f;
        b.style.marginTop = 0f;
        b.style.marginBottom = 0f;
        b.style.marginRight = last ? 0f : Gap;
        b.style.unityTextAlign = TextAnchor.MiddleCenter;
        return b;
    }

    private static Label Caption(string text)
    {
        return new Label(text)
        {
            style = { fontSize = 12f, color = Muted }
        };
    }

    private static Button Button(string text, System.Action click)
    {
        Button b = new Button(click) { text = text };
        // Clicked buttons do not take keyboard focus.
        b.focusable = false;
        b.style.marginRight = 4f;
        b.style.marginBottom = 2f;
        b.style.paddingLeft = b.style.paddingRight = 8f;
        b.style.paddingTop = b.style.paddingBottom = 3f;
        b.style.fontSize = 13f;
        b.style.color = new Color(0.86f, 0.92f, 0.98f);
        b.style.backgroundColor = new Color(0.1f, 0.18f, 0.28f);
        b.style.borderTopWidth = b.style.borderLeftWidth = b.style.borderRightWidth = b.style.borderBottomWidth = 1f;
        b.style.borderTopColor = b.style.borderLeftColor = b.style.borderRightColor = b.style.borderBottomColor = new Color(0.25f, 0.45f, 0.65f);
        return b;
    }

    /// <summary>
    /// Highlight for the selected option; the off colour equals the default background from Button.
    /// </summary>
    private static void Mark(Button b, bool on)
    {
        b.style.backgroundColor = on ? new Color(0.2f, 0.42f, 0.66f) : new Color(0.1f, 0.18f, 0.28f);
    }

    /// <summary>Shows a message in the hint line for a few seconds.</summary>
    public void Notify(string text)
    {
        Say(text);
    }

    /// <summary>
    /// Any message replaces the current one and restarts its five-second timer, measured in
    /// unscaled time so game time scale does not stretch it.
    /// </summary>
    private void Say(string text)
    {
        hint.text = text;
        messageUntil = Time.unscaledTime + 5f;
    }

    /// <summary>A change to this client's own seat, race or currency: the pick lists
    /// rebuild from the client next frame, and the placing mode is told at once.</summary>
    private void NotifySeatChanged()
    {
        // Clearing the stamp makes the next RefreshWidgets rebuild both pick lists, while the
        // placing input is told straight away.
        placeStamp = "";
        PlayerCommandInput.Instance?.SandboxSeatChanged();
    }

    public void Tick()
    {
        // Until ready, the setup and value panels stay hidden and nothing else runs, so no widget
        // reads half-built client state.
        bool ready = client.SandboxReady;
        readyLabel.style.display = ready ? DisplayStyle.None : DisplayStyle.Flex;
        setup.style.display = valuePanel.style.display = ready ? DisplayStyle.Flex : DisplayStyle.None;
        if (!ready) return;
        // Tells the placing input about the seat once, on the first ready tick, so it starts in
        // step with the client.
        if (!framed)
        {
            framed = true;
            PlayerCommandInput.Instance?.SandboxSeatChanged();
        }

        // Clears the hint after its timer passes; the length check avoids rewriting an already
        // empty label.
        if (Time.unscaledTime > messageUntil && hint.text.Length > 0) hint.text = "";

        RefreshWidgets();
        HandleKeys();
        RefreshValues();
    }

    private void RefreshWidgets()
    {
        // Set for the whole refresh and cleared at its end; code added in between must not return
        // early or the bits callbacks stay muted.
        settingWidgets = true;
        bool go = client.SandboxGo;
        byte filled = client.SandboxMask();
        for (int t = 0; t < 2; t++)
        {
            for (int n = 1; n <= 3; n++)
            {
                // A team's count button is marked when it equals that team's player count; all six
                // lock once Go is pressed.
                Mark(countButtons[t * 3 + n - 1], client.SandboxPlayers[t] == n);
                countButtons[t * 3 + n - 1].SetEnabled(!go);
            }
        }
        // the PickLists, rebuilt only when what they show changes
        string placeKey = filled + "/" + client.PlayerId + "/" + client.SandboxStamp;
        if (placeKey != placeStamp)
        {
            placeStamp = placeKey;
            choiceSeats.Clear();
            List<PickList.Item> placeItems = new List<PickList.Item>();
            int placeIndex = 0;
            for (int s = 0; s < 6; s++)
            {
                // A set bit means the seat is out of play, so it gets no entry.
                if ((filled & (1 << s)) != 0) continue;
                // Records the list position of the held seat so it shows as selected; if the held
                // seat is out of play, selection falls back to the first entry.
                if (s == client.PlayerId) placeIndex = choiceSeats.Count;
                choiceSeats.Add(s);
                // Clamped so an out-of-range race number still shows a real entry instead of
                // indexing past the catalogue.
                int race = Mathf.Clamp(SandboxSeats.Race(s), 0, raceNames.Length - 1);
                placeItems.Add(new PickList.Item
                {
                    Text = SeatNames[s] + ":",
                    Icon = RaceCatalog.Icon(RaceCatalog.All[race].id),
                    After = raceNames[race]
                });
            }
            placePick.SetItems(placeItems, placeIndex, false);

            List<PickList.Item> raceItems = new List<PickList.Item>();
            for (int r = 0; r < raceNames.Length; r++)
                raceItems.Add(new PickList.Item { Text = raceNames[r], Icon = RaceCatalog.Icon(RaceCatalog.All[r].id) });
            racePick.SetItems(raceItems, Mathf.Clamp(SandboxSeats.Race(client.PlayerId), 0, raceNames.Length - 1), true);
        }

        // Each team's next slot is computed from the same mask; a slot button lights if either
        // team spawns there next.
        int teamASlot = SandboxSeats.NextSlot(TeamID.A, filled);
        int teamBSlot = SandboxSeats.NextSlot(TeamID.B, filled);
        for (int s = 0; s < 3; s++)
        {
            Mark(slotButtons[s], teamASlot == s || teamBSlot == s);
            // A slot stays usable while either team's seat in that slot is in play; it greys out
            // only when both are out.
            slotButtons[s].SetEnabled((filled & (1 << s)) == 0 || (filled & (1 << (3 + s))) == 0);
        }

        bool locked = client.SandboxRacesLocked;
        Color lockTint = locked ? new Color(1f, 0.85f, 0.45f) : Muted;
        lockBody.style.backgroundColor = lockTint;
        lockShackle.style.borderTopColor = lockShackle.style.borderLeftColor = lockTint;
        // Locked draws a closed shackle with a right side; unlocked drops that side and shifts the
        // shackle up and left so it reads as open.
        lockShackle.style.borderRightWidth = locked ? 2 : 0;
        lockShackle.style.borderRightColor = lockTint;
        lockShackle.style.marginBottom = locked ? 0 : 2;
        lockShackle.style.marginRight = locked ? 0 : 4;
        lockButton.style.backgroundColor = locked ? new Color(0.2f, 0.42f, 0.66f) : new Color(0.1f, 0.18f, 0.28f);
        // Greying the whole race list is what enforces the padlock on this screen.
        racePick.Root.SetEnabled(!locked);

        // Hides the whole bits row, field and toggle together, during a replay takeover.
        bitsField.parent.style.display = client.SandboxTakeover ? DisplayStyle.None : DisplayStyle.Flex;
        bitsField.SetEnabled(!go && !unlimited.value);
        unlimited.SetEnabled(!go);
        // Skips syncing while the user types so the field does not jump back mid-edit;
        // Approximately avoids rewriting on float noise.
        if (!IsTypingInAField() && !Mathf.Approximately(bitsField.value, client.SandboxBits))
            bitsField.value = client.SandboxBits;
        if (unlimited.value != client.SandboxUnlimited) unlimited.value = client.SandboxUnlimited;

        snapBackButton.style.display = client.CanSnapBack ? DisplayStyle.Flex : DisplayStyle.None;
        goButton.SetEnabled(!go);
        goButton.text = go ? "Running" : "Go";
        pauseButton.SetEnabled(go);
        string pauseKey = KeyBindings.Label(KeyBindings.Get(GameAction.SandboxPause));
        pauseButton.text = client.SandboxPaused ? "Resume [" + pauseKey + "]" : "Pause [" + pauseKey + "]";
        for (int s = 0; s < Speeds.Length; s++)
            Mark(speedButtons[s], Mathf.Approximately(client.SandboxSpeed, Speeds[s]));

        // Checks run in order and later ones overwrite the text, so a paused takeover shows its
        // own message over the plain paused one.
        banner.style.display = DisplayStyle.None;
        if (go && client.SandboxPaused)
        {
            banner.text = "Paused: you can still place and buy";
            banner.style.display = DisplayStyle.Flex;
        }
        else if (!go)
        {
            banner.text = "Setup: press Go when you are ready";
            banner.style.display = DisplayStyle.Flex;
        }
        if (client.SandboxTakeover && client.SandboxPaused)
        {
            banner.text = "Taken over: place as any player, then Resume to see what happens";
            banner.style.display = DisplayStyle.Flex;
        }
        settingWidgets = false;
    }

    private void HandleKeys()
    {
        // No keyboard or an active text field means no shortcut, so typing a space into the bits
        // field cannot toggle pause.
        if (Keyboard.current == null || IsTypingInAField()) return;
        if (KeyBindings.WasPressedThisFrame(GameAction.SandboxPause) && client.SandboxGo)
            client.SandboxPaused = !client.SandboxPaused;
    }

    /// <summary>True while a text field is being typed in, so space and
    /// number keys stay text instead of firing shortcuts.</summary>
    public bool IsTyping { get { return IsTypingInAField(); } }

    private bool IsTypingInAField()
    {
        // Without a panel there is no focus controller, so nothing counts as focused.
        VisualElement focused = root.panel != null ? root.panel.focusController?.focusedElement as VisualElement : null;
        // A focused element inside a FloatField counts as typing, which covers the field's inner
        // input as well as bare text elements.
        return focused is TextElement || (focused != null && focused.GetFirstAncestorOfType<FloatField>() != null);
    }

    private void RefreshValues()
    {
        // Samples alive values at most four times a second of unscaled time; before Go no sample
        // is taken and the alive part is left out of the text.
        if (client.SandboxGo && Time.unscaledTime >= nextCountAt)
        {
            nextCountAt = Time.unscaledTime + 0.25f;
            SandboxSeats.AliveValue(aliveValue);
        }
        byte filled = client.SandboxMask();
        for (int s = 0; s < 6; s++)
        {
            // Same mask rule as the pick lists: a clear bit is a seated player whose row is shown.
            bool seated = (filled & (1 << s)) == 0;
            valueRows[s].style.display = seated ? DisplayStyle.Flex : DisplayStyle.None;
            if (!seated) continue;
            string race = raceNames[Mathf.Clamp(SandboxSeats.Race(s), 0, raceNames.Length - 1)];
            string alive = client.SandboxGo ? ", alive " + aliveValue[s].ToString("0") : "";
            // Each row reads like "> A1  race" then "on board 120, alive 80  |  300 bits"; the
            // arrow marks the seat this client holds.
            valueRows[s].text = (s == client.PlayerId ? "> " : "  ")
                + SeatNames[s] + "  " + race + "\n"
                + "     on board " + SandboxSeats.MarkerValue(s).ToString("0") + alive
                + "  |  " + SandboxSeats.Currency(s).ToString("0") + " bits";
        }
    }

    private static readonly Color TeamARed = new Color(0.95f, 0.38f, 0.36f);
    private static readonly Color TeamBBlue = new Color(0.32f, 0.72f, 1f);
    private static readonly Color PanelBack = new Color(0.04f, 0.08f, 0.13f, 0.94f);
    private static readonly Color Edge = new Color(0.35f, 0.72f, 1f);
    private static readonly Color Muted = new Color(0.62f, 0.72f, 0.82f);
    /// <summary>
    /// Indices 0 to 2 are team A and 3 to 5 team B, the same order as the seat mask bits and the
    /// value rows.
    /// </summary>
    private static readonly string[] SeatNames = { "A1", "A2", "A3", "B1", "B2", "B3" };
    /// <summary>
    /// Four entries, matching the four speed buttons allocated above.
    /// </summary>
    private static readonly float[] Speeds = { 0.5f, 1f, 2f, 4f };
    /// <summary>
    /// Unscaled time after which Tick clears the hint line.
    /// </summary>
    private float messageUntil;
}
