/*
 * Builds a tabbed settings overlay once per HUD root and keeps it there, where the overlay's name
 * and userData let it be found again; after that the panel is only shown and hidden. Display
 * choices for mode, resolution, VSync, frame cap and UI scale gather in pending and reach
 * DisplaySettings only through Apply. A mode or resolution change is applied at once but saved
 * only on Keep, and a per-second countdown applies previous again if it runs out. Every other
 * setting control writes straight to its own static settings class. Key rebinding polls the
 * keyboard on the overlay's scheduler, and captureEndFrame links that polling to the Escape
 * handling so that one Escape press ends only one thing.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The settings opened from the menu's Settings button, with Display, Audio,
/// Controls and Chat tabs.
///
/// Display settings are applied the moment Apply is pressed. Because a wrong
/// mode can leave the player looking at a desktop with no visible game, a
/// mode or resolution change then starts a countdown: Keep saves it, and if no
/// answer comes within 15 s (or the player presses Revert or Esc) the OLD
/// settings are applied again.
/// </summary>
public class SettingsPanel
{
    /// <summary>
    /// Element name of the overlay. Show and CloseCurrent use it to find the panel that already
    /// exists under a HUD root, so the panel is never built twice for the same root.
    /// </summary>
    private const string OverlayName = "SettingsOverlay";
    /// <summary>
    /// Starting value of secondsLeft; the countdown takes one off per 1000 ms tick and reverts when
    /// it reaches zero.
    /// </summary>
    private const int ConfirmSeconds = 15;
    /// <summary>
    /// Indexed by pending.Mode, which is also the index of the mode button and of the hint. Index 1
    /// is the mode the code compares with (int)FullScreenMode.FullScreenWindow and handles as
    /// borderless.
    /// </summary>
    private static readonly string[] ModeNames = {"Windowed", "Borderless", "Fullscreen"};
    /// <summary>
    /// One hint per mode, in the same order as ModeNames. Fill indexes it with pending.Mode, so
    /// Mode must be 0, 1 or 2.
    /// </summary>
    private static readonly string[] ModeHints =
    {
        "Windowed: a normal window with minimize, maximize and close. Drag "
            + "its edges to resize; it won't go below 1280 x 720.",
        "Borderless: fills the screen at your desktop resolution, so alt-tab "
            + "is instant. The resolution list is not used.",
        "Fullscreen: the game takes over the display at the resolution you pick."
    };

    // Which part of the settings is showing - remembered for the rest of the
    // session, so opening Settings twice in a row doesn't reset it.
    private static int lastTab;
    /// <summary>
    /// In the same order as the tab indices SelectTab uses: 0 Display, 1 Audio, 2 Controls, 3 Chat.
    /// </summary>
    private readonly Button[] tabButtons = new Button[4];
    private VisualElement displayTab, audioTab, controlsTab, chatTab;

    // Chat tab.
    private Toggle autoLobbyToggle, autoServerToggle, chatFilterToggle;

    /// <summary>
    /// Root element of the panel. Its userData points back to this instance, and its scheduler
    /// drives both the key polling and the confirm countdown.
    /// </summary>
    private readonly VisualElement overlay;
    /// <summary>
    /// One segment button per entry in ModeNames; the one that matches pending.Mode gets the
    /// set-seg-on class.
    /// </summary>
    private readonly Button[] modeButtons = new Button[3];
    private readonly Label modeHint;
    private readonly DropdownField resolutionField;
    private readonly Toggle vsyncToggle;
    private readonly Toggle lastServerToggle;
    private Toggle introToggle, raceThemeToggle, battleToggle, pingToggle, watchingToggle, reduceFxToggle;
    private readonly DropdownField fpsField;
    private readonly SliderInt scaleSlider;
    private readonly Label scaleValue;
    private readonly VisualElement confirmBar;
    private readonly Label confirmText;
    private readonly Button applyButton;

    // Audio tab. Three sliders share one builder.
    private Button resetButton;
    private SliderInt masterSlider, musicSlider, effectsSlider;
    private Label masterValue, musicValue, effectsValue;
    private Toggle muteBackgroundToggle;

    // Controls tab. A binding is changed by "capturing": the button next to the
    // action is clicked, it reads "Press a key...", and the next key press is
    // taken. Escape cancels the capture (it can't be assigned to anything).
    // The keys are polled on the overlay's schedule.
    private readonly Button[] keyButtons = new Button[26];
    private Toggle shiftKeepsToggle;
    private Label keyNotice;
    private VisualElement conflictBar;
    private Label conflictText;
    /// <summary>
    /// True from BeginCapture until StopCapture. While it is set, the next key press from
    /// PollCapture goes to captureAction.
    /// </summary>
    private bool capturing;
    private GameAction captureAction;
    /// <summary>
    /// Frame on which a capture or a conflict prompt last ended. Close ignores a call made on that
    /// same frame, and BeginCapture ignores clicks made fewer than 3 frames later. It starts at -10
    /// so neither guard can trigger before anything has ended.
    /// </summary>
    private int captureEndFrame = -10;
    /// <summary>
    /// Handle to the repeating poll, kept so that StopCapture can pause it.
    /// </summary>
    private IVisualElementScheduledItem capturePoll;
    /// <summary>
    /// Set while the Swap/Cancel bar is showing. conflictAction and conflictKey hold the rebinding
    /// that is waiting for the answer.
    /// </summary>
    private bool conflictShown;
    private GameAction conflictAction;
    private Key conflictKey;

    /// <summary>
    /// The display settings as edited but not yet applied. Open reads them from
    /// DisplaySettings.Live, and the reset, mode, resolution, VSync, frame-cap and scale controls
    /// change them.
    /// </summary>
    private DisplaySettings.Data pending;
    /// <summary>
    /// What RevertDisplay applies again: the live mode and size from the moment before Apply, plus
    /// the stored scale, VSync and frame cap.
    /// </summary>
    private DisplaySettings.Data previous;
    /// <summary>
    /// Runs parallel to the resolution dropdown's labels: entry i is the size behind label i, which
    /// is why OnResolutionPicked can read it by resolutionField.index.
    /// </summary>
    private readonly System.Collections.Generic.List<Vector2Int> resolutionChoices
        = new System.Collections.Generic.List<Vector2Int>();
    /// <summary>
    /// Repeating 1000 ms tick that exists only while a display change waits for Keep or Revert.
    /// </summary>
    private IVisualElementScheduledItem countdown;
    private int secondsLeft;
    /// <summary>
    /// True while a display change is waiting for Keep or Revert. During that time, tab switching,
    /// Reset, mode picks and a second Apply are ignored.
    /// </summary>
    private bool confirming;
    private bool building;   // suppresses OnChanged while Fill() sets the controls

    /// <summary>True while the settings overlay is open in the current session.</summary>
    public static bool IsOpen { get; private set; }

    /// <summary>
    /// Reuses the panel stored in the existing overlay's userData, or builds one, which adds its
    /// overlay to hudRoot; either way it opens. A null root does nothing.
    /// </summary>
    public static void Show(VisualElement hudRoot)
    {
        if (hudRoot == null)
        {
            return;
        }
        var existing = hudRoot.Q<VisualElement>(OverlayName);
        var panel = (existing?.userData as SettingsPanel) ?? new SettingsPanel(hudRoot);
        panel.Open();
    }

    /// <summary>
    /// Does nothing if no overlay has been built under hudRoot. Otherwise it goes through Close, so
    /// an open capture, conflict or display countdown is settled rather than the panel being
    /// hidden.
    /// </summary>
    public static void CloseCurrent(VisualElement hudRoot)
    {
        (hudRoot?.Q<VisualElement>(OverlayName)?.userData as SettingsPanel)?.Close();
    }

    /// <summary>Adds the Settings button to the main menu, if it isn't already there.</summary>
    public static void AddMainMenuButton(VisualElement hudRoot)
    {
        // Returns early if there is no main menu panel or if the button is already there, so
        // calling this again never adds a second button.
        var panel = hudRoot.Q<VisualElement>("MainMenuPanel");
        if (panel == null || panel.Q<Button>("SettingsButton") != null)
        {
            return;
        }
        var button = new Button(() => Show(hudRoot))
        {
            text = "Settings",
            name = "SettingsButton"
        };
        button.AddToClassList("main-menu-button");
        button.AddToClassList("menu-stack-button");
        // Places the button in MenuColGame when that element exists, and otherwise falls back to
        // the main menu panel itself.
        GameMenu.AddMainMenuButton(
            hudRoot.Q<VisualElement>("MenuColGame") ?? panel, button);
    }

    /// <summary>
    /// Builds every control for all four tabs, hidden, and adds the overlay to hudRoot. Values are
    /// not loaded here; Open fills them each time the panel is shown.
    /// </summary>
    private SettingsPanel(VisualElement hudRoot)
    {
        // A new panel starts out closed; IsOpen only becomes true in Open.
        IsOpen = false;
        overlay = new VisualElement
        {
            name = OverlayName,
            userData = this
        };
        overlay.AddToClassList("game-menu-overlay");
        overlay.style.display = DisplayStyle.None;
        // Escape goes through Close, which may only cancel a capture, hide a conflict or revert a
        // display change. StopPropagation keeps the key from also reaching handlers further up.
        overlay.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Escape)
            {
                Close();
                e.StopPropagation();
            }
        });

        var panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        // Clear of the unit tab on the left (340 px) and the minimap on the
        // right (328 px), like the battle settings screen.
        overlay.style.paddingLeft = 364;
        // Together with the left padding this keeps the panel clear of the side elements, leaving
        // 24 px on the left and 16 px on the right beyond their widths.
        overlay.style.paddingRight = 344;
        // The panel fills the padded width but stays between 640 and 900 px.
        panel.style.width = Length.Percent(100);
        panel.style.minWidth = 640f;
        panel.style.maxWidth = 900f;

        var title = new Label("Settings");
        title.AddToClassList("game-menu-title");
        panel.Add(title);

        var tabs = new VisualElement();
        tabs.style.flexDirection = FlexDirection.Row;
        tabs.style.marginBottom = 6;
        string[] tabNames = { "Display", "Audio", "Controls", "Chat" };
        for (int t = 0; t < tabButtons.Length; t++)
        {
            // A copy made for each pass through the loop. The lambda would otherwise capture the
            // shared loop variable and see its final value of 4 for every tab.
            int index = t;
            var b = new Button(() => SelectTab(index)) { text = tabNames[t] };
            b.AddToClassList("set-seg");
            tabButtons[t] = b;
            tabs.Add(b);
        }
        panel.Add(tabs);

        displayTab = TabBody();
        audioTab = TabBody();
        controlsTab = TabBody();
        chatTab = TabBody();
        panel.Add(displayTab);
        panel.Add(audioTab);
        panel.Add(controlsTab);
        panel.Add(chatTab);
        displayTab.Add(Section("Display"));

        var modeRow = Row("Window mode");
        var modeBar = new VisualElement();
        modeBar.style.flexDirection = FlexDirection.Row;
        for (int i = 0; i < modeButtons.Length; i++)
        {
            // Same per-pass copy as for the tabs, so each button passes its own mode index.
            int mode = i;
            var b = new Button(() => OnModePicked(mode)) { text = ModeNames[i] };
            b.AddToClassList("set-seg");
            modeButtons[i] = b;
            modeBar.Add(b);
        }
        modeRow.Add(modeBar);
        displayTab.Add(modeRow);

        var resRow = Row("Resolution");
        resolutionField = new DropdownField();
        resolutionField.AddToClassList("set-dropdown");
        // OnResolutionPicked does its own checks for building and borderless, so this callback
        // passes nothing along.
        resolutionField.RegisterValueChangedCallback(_ => OnResolutionPicked());
        resRow.Add(resolutionField);
        displayTab.Add(resRow);

        modeHint = new Label("");
        modeHint.AddToClassList("set-hint");
        displayTab.Add(modeHint);

        var vsyncRow = Row("VSync");
        vsyncToggle = new Toggle();
        // VSync only changes pending. RefreshEnabled then greys out the frame cap, which has no
        // effect while VSync is on.
        vsyncToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            pending.VSync = e.newValue;
            RefreshEnabled();
        });
        vsyncRow.Add(vsyncToggle);
        displayTab.Add(vsyncRow);

        var fpsRow = Row("Frame rate cap");
        fpsField = new DropdownField();
        fpsField.AddToClassList("set-dropdown");
        var fpsLabels = new System.Collections.Generic.List<string>();
        // Labels are built in the same order as DisplaySettings.FpsCaps, so the dropdown index
        // maps straight back to a cap. Any cap of 0 or below is shown as Unlimited.
        foreach (int fps in DisplaySettings.FpsCaps)
        {
            fpsLabels.Add(fps <= 0 ? "Unlimited" : fps.ToString());
        }
        fpsField.choices = fpsLabels;
        fpsField.RegisterValueChangedCallback(_ =>
        {
            if (building) { return; }
            // Clamped because the index is -1 when no entry is selected.
            pending.FpsCap = DisplaySettings.FpsCaps[
                Mathf.Clamp(fpsField.index, 0, DisplaySettings.FpsCaps.Length - 1)];
        });
        fpsRow.Add(fpsField);
        displayTab.Add(fpsRow);

        displayTab.Add(Section("Interface"));

        var scaleRow = Row("UI scale");
        var scaleBar = new VisualElement();
        scaleBar.style.flexDirection = FlexDirection.Row;
        scaleBar.style.alignItems = Align.Center;
        scaleSlider = new SliderInt(80, 125, SliderDirection.Horizontal, 0f);
        scaleSlider.style.width = 180;
        scaleValue = new Label("100%");
        scaleValue.AddToClassList("set-value");
        scaleSlider.RegisterValueChangedCallback(e =>
        {
            // Steps of 5%: the HUD is built at 100% and panel pixel work gets
            // awkward between the tested sizes.
            int step = Mathf.Clamp(Mathf.RoundToInt(e.newValue / 5f) * 5, 80, 125);
            // Snaps the slider back onto the 5% step without firing again. For example, dragging
            // to 97 gives 97/5 = 19.4, which rounds to 19, so the slider shows 95; dragging to 98
            // gives 19.6, so it shows 100.
            if (step != e.newValue)
            {
                scaleSlider.SetValueWithoutNotify(step);
            }
            // The label follows the slider even while building; only the write to pending waits on
            // that flag.
            scaleValue.text = step + "%";
            if (building) { return; }
            pending.UiScale = step;
        });
        scaleBar.Add(scaleSlider);
        scaleBar.Add(scaleValue);
        scaleRow.Add(scaleBar);
        displayTab.Add(scaleRow);

        var scaleHint = new Label(
            "Makes the menus and the in-game HUD bigger or smaller. 100% is "
                + "the size the HUD was designed at.");
        scaleHint.AddToClassList("set-hint");
        displayTab.Add(scaleHint);

        var pingRow = Row("Show ping in online matches");
        pingToggle = new Toggle();
        // This toggle and the ones below it on the Display tab write straight to their static
        // settings on each change. They don't go through pending, so Apply, Revert and the display
        // Reset leave them as they are.
        pingToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            PingReadout.Enabled = e.newValue;
        });
        pingRow.Add(pingToggle);
        displayTab.Add(pingRow);

        var pingHint = new Label(
            "A small \"Ping 48 ms\" in the top right corner during an online "
                + "match: how long your commands take to come back confirmed "
                + "(the trip to the server plus any wait for the slowest player). "
                + "Green is good, amber is noticeable, red is laggy. Off by "
                + "default; solo matches and replays never show it.");
        pingHint.AddToClassList("set-hint");
        displayTab.Add(pingHint);

        var watchingRow = Row("Show how many are watching");
        watchingToggle = new Toggle();
        watchingToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            WatchingReadout.Enabled = e.newValue;
        });
        watchingRow.Add(watchingToggle);
        displayTab.Add(watchingRow);

        var watchingHint = new Label(
            "A small \"3 watching\" in the top right corner of an online match "
                + "that people are spectating. Off by default. It never says "
                + "who is watching.");
        watchingHint.AddToClassList("set-hint");
        displayTab.Add(watchingHint);

        var reduceFxRow = Row("Reduce effects");
        reduceFxToggle = new Toggle();
        reduceFxToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            FlairSettings.ReduceEffects = e.newValue;
        });
        reduceFxRow.Add(reduceFxToggle);
        displayTab.Add(reduceFxRow);

        var reduceFxHint = new Label(
            "Calms the in-match flourishes: the tier and Bit Miner banners just "
                + "fade in and out, the results screen appears at once, and a "
                + "zone that changes hands simply changes colour. Off by default.");
        reduceFxHint.AddToClassList("set-hint");
        displayTab.Add(reduceFxHint);

        displayTab.Add(Section("Play Online"));

        var lastServerRow = Row("Start on my last server");
        lastServerToggle = new Toggle();
        lastServerToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            OnlineSettings.StartWithLastServer = e.newValue;
        });
        lastServerRow.Add(lastServerToggle);
        displayTab.Add(lastServerRow);

        var lastServerHint = new Label(
            "Off: Play Online opens on the best server (the lowest ping with "
                + "room). On: it opens on the server you picked last, if it is "
                + "up and has room.");
        lastServerHint.AddToClassList("set-hint");
        displayTab.Add(lastServerHint);

        displayTab.Add(Section("Menus"));

        var raceThemeRow = Row("Menu colours follow my favourite race");
        raceThemeToggle = new Toggle();
        raceThemeToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            MenuTheme.Enabled = e.newValue;
        });
        raceThemeRow.Add(raceThemeToggle);
        displayTab.Add(raceThemeRow);

        var raceThemeHint = new Label(
            "The menus take the colour of the race you have locked in most "
                + "often. Off: the original blue.");
        raceThemeHint.AddToClassList("set-hint");
        displayTab.Add(raceThemeHint);

        var battleRow = Row("Show a distant battle behind the main menu");
        battleToggle = new Toggle();
        battleToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            DistantBattle.Enabled = e.newValue;
        });
        battleRow.Add(battleToggle);
        displayTab.Add(battleRow);

        var battleHint = new Label(
            "A few units from different races trading shots on the horizon of "
                + "the main menu. Pure scenery, no sound. Off: nothing is drawn.");
        battleHint.AddToClassList("set-hint");
        displayTab.Add(battleHint);

        displayTab.Add(Section("Start-up"));

        var introRow = Row("Show the intro");
        introToggle = new Toggle();
        introToggle.RegisterValueChangedCallback(e =>
        {
            if (building) { return; }
            SplashScreen.Enabled = e.newValue;
        });
        introRow.Add(introToggle);
        displayTab.Add(introRow);

        var introHint = new Label(
            "The CYBERSTRIKE title animation with its sound, played once when "
                + "the game starts. You can always skip it with a key or a "
                + "click. Takes effect the next time you start the game.");
        introHint.AddToClassList("set-hint");
        displayTab.Add(introHint);

        // These need the tab bodies created above and must run before any Fill, because they
        // create the controls that Fill and Open use, keyNotice among them.
        BuildAudioTab();
        BuildControlsTab();
        BuildChatTab();

        // Shown in place of the button row while a display change is being reviewed.
        confirmBar = new VisualElement();
        // Hidden until OnApply finds a mode or resolution change; FinishConfirm hides it again.
        confirmBar.AddToClassList("set-confirm");
        confirmBar.style.display = DisplayStyle.None;
        confirmText = new Label("");
        confirmText.AddToClassList("set-confirm-text");
        var keepButton = new Button(KeepNewDisplay) { text = "Keep" };
        keepButton.AddToClassList("game-menu-item");
        keepButton.style.width = 80;
        var backButton = new Button(RevertDisplay) { text = "Revert" };
        backButton.AddToClassList("game-menu-item");
        backButton.style.width = 80;
        confirmBar.Add(confirmText);
        confirmBar.Add(keepButton);
        confirmBar.Add(backButton);
        panel.Add(confirmBar);

        // Shown by OnKeyCaptured when the new key belongs to another action that could take this
        // action's current key in return.
        conflictBar = new VisualElement();
        conflictBar.AddToClassList("set-confirm");
        conflictBar.style.display = DisplayStyle.None;
        conflictText = new Label("");
        conflictText.AddToClassList("set-confirm-text");
        var swapButton = new Button(OnSwapKeys) { text = "Swap" };
        swapButton.AddToClassList("game-menu-item");
        swapButton.style.width = 80;
        var cancelConflict = new Button(HideConflict) { text = "Cancel" };
        cancelConflict.AddToClassList("game-menu-item");
        cancelConflict.style.width = 80;
        conflictBar.Add(conflictText);
        conflictBar.Add(swapButton);
        conflictBar.Add(cancelConflict);
        panel.Add(conflictBar);

        var buttonRow = new VisualElement();
        buttonRow.style.flexDirection = FlexDirection.Row;
        buttonRow.style.justifyContent = Justify.FlexEnd;
        buttonRow.style.marginTop = 12;
        // Its text and what it resets depend on lastTab; SelectTab keeps the label in step.
        resetButton = new Button(OnResetClicked) { text = "Reset to default" };
        resetButton.AddToClassList("game-menu-item");
        // The Close button goes through Dismiss, which clears any capture state so the frame guard
        // in Close can't swallow the click.
        var closeButton = new Button(Dismiss) { text = "Close" };
        closeButton.AddToClassList("game-menu-item");
        applyButton = new Button(OnApply) { text = "Apply" };
        applyButton.AddToClassList("game-menu-item");
        applyButton.AddToClassList("set-primary");
        foreach (var b in new[] { resetButton, closeButton, applyButton })
        {
            b.style.width = 130;
            b.style.marginLeft = 8;
            buttonRow.Add(b);
        }
        panel.Add(buttonRow);

        overlay.Add(panel);
        // Once attached, the overlay is what Show finds again by OverlayName.
        hudRoot.Add(overlay);
    }

    /// <summary>
    /// Plain header label used between groups of rows.
    /// </summary>
    private static VisualElement Section(string name)
    {
        var header = new Label(name);
        header.AddToClassList("set-section");
        return header;
    }

    /// <summary>
    /// Creates a row holding its label; the caller adds the control on the right.
    /// </summary>
    private static VisualElement Row(string label)
    {
        var row = new VisualElement();
        row.AddToClassList("set-row");
        var l = new Label(label);
        l.AddToClassList("set-label");
        row.Add(l);
        return row;
    }

    /// <summary>
    /// Starts from the live display state, so edits made earlier but never applied are dropped.
    /// Then clears any capture, conflict or notice, refills every tab and returns to the tab that
    /// was last shown.
    /// </summary>
    private void Open()
    {
        pending = DisplaySettings.Live();
        confirming = false;
        confirmBar.style.display = DisplayStyle.None;
        StopCapture();
        HideConflict();
        keyNotice.style.display = DisplayStyle.None;
        Fill();
        SelectTab(lastTab);
        IsOpen = true;
        GameMenu.SolidIfOverMainMenu(overlay);
        overlay.style.display = DisplayStyle.Flex;
        // Draws the overlay above the other children of the HUD root.
        overlay.BringToFront();
    }

    /// <summary>
    /// Escape and the Close button lead here, and each call ends only the innermost pending state,
    /// in this order: a capture, then a conflict prompt, then a display countdown. Only when none
    /// of these is active is the panel hidden.
    /// </summary>
    private void Close()
    {
        // When Escape cancels a capture on frame N, PollCapture and the overlay's KeyDownEvent
        // both react to it, in either order. Whichever comes second finds captureEndFrame == N, or
        // capturing already false, and so does not close the panel.
        if (Time.frameCount == captureEndFrame)
        {
            return;   // the Escape that cancelled a key capture, defeating the close
        }
        if (capturing)
        {
            CancelCapture();
            return;
        }
        // Hiding the conflict also marks the frame, so that a second handler for the same Escape
        // press lands on the guard above.
        if (conflictShown)
        {
            HideConflict();
            captureEndFrame = Time.frameCount;
            return;
        }
        if (confirming)
        {
            // Esc from the menu counts as the timeout: the risky setting is
            // the one that gets reverted.
            RevertDisplay();
            return;
        }
        // Writes any changed PlayerPrefs to disk before the panel is hidden.
        PlayerPrefs.Save();
        IsOpen = false;
        overlay.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Clears the capture state and resets captureEndFrame, so the frame guard in Close can't block
    /// this close. A pending display change is still reverted by Close, and in that case the panel
    /// stays open.
    /// </summary>
    private void Dismiss()
    {
        StopCapture();
        HideConflict();
        captureEndFrame = -10;
        Close();
    }

    /// <summary>
    /// Copies pending and the static settings into the controls. building stays set while the
    /// Display tab is written, so none of the change callbacks push the values back.
    /// </summary>
    private void Fill()
    {
        building = true;
        for (int i = 0; i < modeButtons.Length; i++)
        {
            modeButtons[i].EnableInClassList("set-seg-on", i == pending.Mode);
        }
        // Also sets the hint for the chosen mode; this throws if pending.Mode is outside 0 to 2.
        modeHint.text = ModeHints[pending.Mode];

        // Rebuilds the resolution list as well, because the choices depend on pending.Mode.
        BuildResolutionChoices();

        vsyncToggle.SetValueWithoutNotify(pending.VSync);
        // Looks up the stored cap among the known ones; IndexOf returns -1 if the cap isn't in the
        // list.
        int fpsIndex = System.Array.IndexOf(DisplaySettings.FpsCaps, pending.FpsCap);
        fpsField.SetValueWithoutNotify(fpsField.choices != null && fpsIndex >= 0
            ? fpsField.choices[fpsIndex] : fpsField.choices[2]);

        scaleSlider.SetValueWithoutNotify(pending.UiScale);
        scaleValue.text = pending.UiScale + "%";
        lastServerToggle.SetValueWithoutNotify(OnlineSettings.StartWithLastServer);
        introToggle.SetValueWithoutNotify(SplashScreen.Enabled);
        raceThemeToggle.SetValueWithoutNotify(MenuTheme.Enabled);
        battleToggle.SetValueWithoutNotify(DistantBattle.Enabled);
        pingToggle.SetValueWithoutNotify(PingReadout.Enabled);
        watchingToggle.SetValueWithoutNotify(WatchingReadout.Enabled);
        reduceFxToggle.SetValueWithoutNotify(FlairSettings.ReduceEffects);
        // Cleared before the other tabs are refreshed. Those refresh methods use
        // SetValueWithoutNotify, so their callbacks don't fire anyway.
        building = false;
        RefreshEnabled();
        RefreshAudio();
        RefreshControls();
        RefreshChat();
    }

    /// <summary>
    /// Both channel toggles and the filter toggle write to their static settings as soon as they
    /// change; this tab has no Apply step.
    /// </summary>
    private void BuildChatTab()
    {
        chatTab.Add(Section("Channels"));

        var lobbyRow = Row("Automatically join lobby chat");
        autoLobbyToggle = new Toggle();
        autoLobbyToggle.RegisterValueChangedCallback(e =>
        {
            if (!building) { ChatChannels.AutoLobby = e.newValue; }
        });
        lobbyRow.Add(autoLobbyToggle);
        chatTab.Add(lobbyRow);

        var serverRow = Row("Automatically connect to server chat");
        autoServerToggle = new Toggle();
        autoServerToggle.RegisterValueChangedCallback(e =>
        {
            if (!building) { ChatChannels.AutoServer = e.newValue; }
        });
        serverRow.Add(autoServerToggle);
        chatTab.Add(serverRow);

        var channelsHint = new Label(
            "On (the default): the chat opens by itself when you reach Play "
            + "Online, and turning it on here joins it straight away. Off: its "
            + "tab in the chat box shows a Join button, and nothing is received "
            + "or sent until you press it. You can also type /join or /leave "
            + "followed by lobby or server in the chat box. Party chat and "
            + "whispers are always on.");
        channelsHint.AddToClassList("set-hint");
        chatTab.Add(channelsHint);

        chatTab.Add(Section("Language"));

        var filterRow = Row("Hide strong language");
        chatFilterToggle = new Toggle();
        chatFilterToggle.RegisterValueChangedCallback(e =>
        {
            if (!building) { ChatFilter.Enabled = e.newValue; }
        });
        filterRow.Add(chatFilterToggle);
        chatTab.Add(filterRow);

        var filterHint = new Label(
            "On (the default): swear words and slurs in chat are shown as "
            + "stars of the same length, in every chat and during matches, on "
            + "your own lines too. It only changes what you see: other players "
            + "and staff see the original, and player names are not changed. "
            + "No filter catches every spelling.");
        filterHint.AddToClassList("set-hint");
        chatTab.Add(filterHint);
    }

    /// <summary>
    /// Reads the chat settings back into the toggles without firing their callbacks; it runs from
    /// Fill.
    /// </summary>
    private void RefreshChat()
    {
        autoLobbyToggle.SetValueWithoutNotify(ChatChannels.AutoLobby);
        autoServerToggle.SetValueWithoutNotify(ChatChannels.AutoServer);
        chatFilterToggle.SetValueWithoutNotify(ChatFilter.Enabled);
    }

    /// <summary>
    /// Each tab scrolls vertically within 430 px, and the right padding keeps content clear of the
    /// scrollbar.
    /// </summary>
    private static ScrollView TabBody()
    {
        var body = new ScrollView(ScrollViewMode.Vertical);
        body.style.maxHeight = 430f;
        body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        body.contentContainer.style.paddingRight = 10f;
        return body;
    }

    /// <summary>
    /// Hidden while a display change waits for an answer, so the confirm bar stays with the Display
    /// tab. Switching tabs also ends any capture or conflict prompt on the Controls tab.
    /// </summary>
    private void SelectTab(int index)
    {
        if (confirming)
        {
            return;
        }
        StopCapture();
        HideConflict();
        // Static, so it survives closing the panel and is shared by every instance; OnResetClicked
        // also reads it to decide what to reset.
        lastTab = index;
        displayTab.style.display = index == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        audioTab.style.display = index == 1 ? DisplayStyle.Flex : DisplayStyle.None;
        controlsTab.style.display = index == 2 ? DisplayStyle.Flex : DisplayStyle.None;
        chatTab.style.display = index == 3 ? DisplayStyle.Flex : DisplayStyle.None;
        for (int i = 0; i < tabButtons.Length; i++)
        {
            tabButtons[i].EnableInClassList("set-seg-on", i == index);
        }
        // Index 0 gives Reset to default, 1 Reset audio, 2 Reset controls, and any other index
        // Reset chat.
        resetButton.text = index == 2 ? "Reset controls"
            : index == 1 ? "Reset audio" : index == 0 ? "Reset to default" : "Reset chat";
        // Apply only means something on the tab it applies.
        applyButton.style.display = index == 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Resets only the tab that is showing, chosen by lastTab; any value other than 0, 1 or 3
    /// counts as the Controls tab. Ignored while a display change is waiting.
    /// </summary>
    private void OnResetClicked()
    {
        if (confirming)
        {
            return;
        }
        if (lastTab == 0)
        {
            // Only pending is reset here, and nothing is applied until Apply; the directly saved
            // toggles on this tab keep their values.
            pending = DisplaySettings.Default;
            Fill();
        }
        else if (lastTab == 1)
        {
            // The sound and chat resets happen at once, and Fill then reads the new values back
            // into the controls.
            SoundSettings.ResetToDefaults();
            Fill();
        }
        else if (lastTab == 3)
        {
            ChatChannels.ResetToDefaults();
            ChatFilter.ResetToDefaults();
            Fill();
        }
        else
        {
            // Any capture, conflict prompt or notice is cleared first, so no stale prompt refers
            // to a binding that has just changed.
            StopCapture();
            HideConflict();
            keyNotice.style.display = DisplayStyle.None;
            KeyBindings.ResetAll();
            Fill();
        }
    }

    // Audio tab: three sliders and a test button. Changing one saves at once;
    // nothing waits on Apply.

    private void BuildAudioTab()
    {
        // Each slider saves through its own delegate, and the test picker lists every SoundId.
        audioTab.Add(Section("Volume"));
        masterSlider = VolumeRow("Master volume", out masterValue,
            v => SoundSettings.Master = v);
        musicSlider = VolumeRow("Music", out musicValue, v => SoundSettings.Music = v);
        effectsSlider = VolumeRow("Effects", out effectsValue,
            v => SoundSettings.Effects = v);

        var muteRow = Row("Mute when in the background");
        muteBackgroundToggle = new Toggle();
        muteBackgroundToggle.RegisterValueChangedCallback(e =>
        {
            if (!building) { SoundSettings.MuteInBackground = e.newValue; }
        });
        muteRow.Add(muteBackgroundToggle);
        audioTab.Add(muteRow);

        var hint = new Label(
            "Master and Effects change the menu and notification sounds now; "
            + "Music changes the menu music. Unit and combat sounds come later.");
        hint.AddToClassList("set-hint");
        audioTab.Add(hint);

        audioTab.Add(Section("Sound test"));
        var testRow = Row("Play a sound");
        var testBar = new VisualElement();
        testBar.style.flexDirection = FlexDirection.Row;
        testBar.style.alignItems = Align.Center;
        var choices = new System.Collections.Generic.List<string>();
        // The entries are built by casting 0 to Count-1 to SoundId, so the dropdown index is the
        // sound id.
        for (int i = 0; i < SoundDefs.Count; i++)
        {
            choices.Add(SoundDefs.Name((SoundId)i));
        }
        var picker = new DropdownField(choices, 0);
        picker.AddToClassList("set-dropdown");
        picker.style.width = 260;
        // Clamped because the picker index is -1 when nothing is selected; that case plays sound
        // 0.
        var test = new Button(() => Sfx.Play(
            (SoundId)Mathf.Clamp(picker.index, 0, SoundDefs.Count - 1), 1f))
        {
            text = "Play"
        };
        test.AddToClassList("set-key");
        test.style.width = 70;
        testBar.Add(picker);
        testBar.Add(test);
        testRow.Add(testBar);
        audioTab.Add(testRow);
    }

    /// <summary>
    /// Builds one labelled 0 to 100 slider on the Audio tab. On a user change it updates the
    /// percentage label, saves through save and plays the slider sound. The label comes back
    /// through the out parameter so RefreshAudio can set it.
    /// </summary>
    private SliderInt VolumeRow(string label, out Label valueLabel, System.Action<int> save)
    {
        var row = Row(label);
        var bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        var slider = new SliderInt(0, 100, SliderDirection.Horizontal, 0f);
        slider.style.width = 180;
        var value = new Label("100%");
        value.AddToClassList("set-value");
        slider.RegisterValueChangedCallback(e =>
        {
            // Set before the building check, so the label follows the slider even during a
            // refresh.
            value.text = e.newValue + "%";
            if (building)
            {
                return;
            }
            save(e.newValue);
            Sfx.Play(SoundId.UiSlider, 1f);
        });
        bar.Add(slider);
        bar.Add(value);
        row.Add(bar);
        audioTab.Add(row);
        valueLabel = value;
        return slider;
    }

    /// <summary>
    /// SetValueWithoutNotify doesn't raise the slider callback, so the percentage labels are set
    /// here directly.
    /// </summary>
    private void RefreshAudio()
    {
        masterSlider.SetValueWithoutNotify(SoundSettings.Master);
        masterValue.text = SoundSettings.Master + "%";
        musicSlider.SetValueWithoutNotify(SoundSettings.Music);
        musicValue.text = SoundSettings.Music + "%";
        effectsSlider.SetValueWithoutNotify(SoundSettings.Effects);
        effectsValue.text = SoundSettings.Effects + "%";
        muteBackgroundToggle.SetValueWithoutNotify(SoundSettings.MuteInBackground);
    }

    // Controls tab: one button per rebindable action, plus the fixed keys and
    // the rules that don't belong to KeyBindings.

    private void BuildControlsTab()
    {
        // Notice area used by Notice for rejected keys; Open, BeginCapture and the controls reset
        // hide it.
        keyNotice = new Label("");
        keyNotice.AddToClassList("set-hint");
        keyNotice.AddToClassList("set-notice");
        keyNotice.style.display = DisplayStyle.None;
        controlsTab.Add(keyNotice);

        controlsTab.Add(Section("Camera"));
        // Adds a row for each action from CameraUp to RecenterBase, which relies on those actions
        // being numbered one after another.
        for (var action = GameAction.CameraUp; action <= GameAction.RecenterBase; action++)
        {
            controlsTab.Add(KeyRow(action));
        }
        controlsTab.Add(KeyRow(GameAction.ZoomIn));
        controlsTab.Add(KeyRow(GameAction.ZoomOut));
        controlsTab.Add(KeyRow(GameAction.SnapWave));
        controlsTab.Add(KeyRow(GameAction.SnapAction));
        controlsTab.Add(KeyRow(GameAction.FirstPerson));
        controlsTab.Add(KeyRow(GameAction.FirstPersonFree));
        controlsTab.Add(KeyRow(GameAction.FirstPersonHideUi));

        controlsTab.Add(Section("Sandbox and Replay"));
        controlsTab.Add(KeyRow(GameAction.SandboxPause));

        controlsTab.Add(Section("Command card (the grid, left to right, top to bottom)"));
        var cardRow = new VisualElement();
        cardRow.style.flexDirection = FlexDirection.Row;
        cardRow.style.flexWrap = Wrap.Wrap;
        // The fixed width makes the 100 px slot buttons wrap into lines, which forms the grid.
        cardRow.style.width = 324;
        cardRow.style.alignSelf = Align.Center;
        // Slot1 to Slot9 must also be numbered one after another.
        for (var action = GameAction.Slot1; action <= GameAction.Slot9; action++)
        {
            cardRow.Add(KeyButton(action, 100f));
        }
        controlsTab.Add(cardRow);

        controlsTab.Add(Section("Players and chat"));
        controlsTab.Add(KeyRow(GameAction.ShowPlayers));
        controlsTab.Add(KeyRow(GameAction.Chat));

        controlsTab.Add(Section("Placing units"));
        var shiftRow = Row("Hold Shift to keep the selected unit");
        shiftKeepsToggle = new Toggle();
        shiftKeepsToggle.RegisterValueChangedCallback(e =>
        {
            if (!building) { KeyBindings.ShiftKeepsSelection = e.newValue; }
        });
        shiftRow.Add(shiftKeepsToggle);
        controlsTab.Add(shiftRow);
        var shiftHint = new Label(
            "On: a click places one unit and then clears your selection; Shift "
                + "+ click places it and keeps it selected, to place several in a "
                + "row. Off: the unit stays selected after every click.");
        shiftHint.AddToClassList("set-hint");
        controlsTab.Add(shiftHint);

        controlsTab.Add(Section("Fixed"));
        controlsTab.Add(FixedRow("Cancel, back out, open the menu", "Esc"));
        controlsTab.Add(FixedRow("Select every unit of a kind on screen", "Shift + click"));
        controlsTab.Add(FixedRow("Add to / narrow a selection of placed units", "Ctrl + click"));
        controlsTab.Add(FixedRow("OutPlay Button", "Alt + F4"));

        var hint = new Label(
            "Click a key, then press the new one (Esc cancels). Changes are saved "
                + "at once and work straight away.");
        hint.AddToClassList("set-hint");
        controlsTab.Add(hint);
    }

    /// <summary>
    /// Stores the button at the action's numeric value, so every action passed here must be below
    /// 26, the length of keyButtons.
    /// </summary>
    private Button KeyButton(GameAction action, float width)
    {
        var button = new Button(() => BeginCapture(action)) { text = "" };
        button.AddToClassList("set-key");
        button.style.width = width;
        keyButtons[(int)action] = button;
        return button;
    }

    /// <summary>
    /// The label comes from KeyBindings.ActionName, and the key button on the right is 150 px wide.
    /// </summary>
    private VisualElement KeyRow(GameAction action)
    {
        var row = Row(KeyBindings.ActionName(action));
        row.Add(KeyButton(action, 150f));
        return row;
    }

    /// <summary>
    /// Shows a key as a label rather than a button, so these rows can't be clicked or rebound.
    /// </summary>
    private static VisualElement FixedRow(string label, string key)
    {
        var row = Row(label);
        var right = new Label(key);
        right.AddToClassList("set-key");
        right.AddToClassList("set-key-fixed");
        row.Add(right);
        return row;
    }

    /// <summary>
    /// Sets the Shift toggle without firing its callback, then redraws the key buttons.
    /// </summary>
    private void RefreshControls()
    {
        shiftKeepsToggle.SetValueWithoutNotify(KeyBindings.ShiftKeepsSelection);
        RefreshKeys();
    }

    /// <summary>
    /// Walks all 26 slots and skips those with no button. The action being captured shows Press a
    /// key... and the set-key-wait class; every other button shows its current binding.
    /// </summary>
    private void RefreshKeys()
    {
        for (int i = 0; i < keyButtons.Length; i++)
        {
            var button = keyButtons[i];
            if (button == null)
            {
                continue;
            }
            // waiting is only true for the button of the action being captured, and only while a
            // capture is running.
            bool waiting = capturing && captureAction == (GameAction)i;
            button.text = waiting ? "Press a key..."
                : KeyBindings.Label(KeyBindings.Get((GameAction)i));
            button.EnableInClassList("set-key-wait", waiting);
        }
    }

    /// <summary>
    /// Plays the error sound and shows the text above the controls; it stays until something hides
    /// it again.
    /// </summary>
    private void Notice(string text)
    {
        Sfx.Play(SoundId.UiError, 1f);
        keyNotice.text = text;
        keyNotice.style.display = DisplayStyle.Flex;
    }

    /// <summary>Waits for the next key press to rebind <paramref name="action"/>.</summary>
    private void BeginCapture(GameAction action)
    {
        // For example, if a capture ended on frame 500, clicks on frames 500 to 502 are ignored
        // and a click on frame 503 starts a new capture.
        if (Time.frameCount - captureEndFrame < 3)
        {
            // Fresh clicks on this button a frame after a capture ends - say, the
            // user's mouse coming down a frame or two behind an Escape keypress -
            // are ignored, so that press can't put it straight back into capture.
            return;
        }
        // Only one capture or conflict prompt can be active at a time, so any earlier one is ended
        // before this one starts.
        StopCapture();
        HideConflict();
        keyNotice.style.display = DisplayStyle.None;
        capturing = true;
        captureAction = action;
        RefreshKeys();
        // Polled every frame on the overlay's scheduler.
        capturePoll = overlay.schedule.Execute(PollCapture).Every(1);
    }

    /// <summary>
    /// Safe to call at any time; it does nothing unless a capture is running. It pauses the poll
    /// and redraws the buttons so Press a key... goes away.
    /// </summary>
    private void StopCapture()
    {
        if (!capturing)
        {
            return;
        }
        capturing = false;
        capturePoll?.Pause();
        capturePoll = null;
        RefreshKeys();
    }

    /// <summary>
    /// Ends the capture and marks the frame as well, which is what the guard in Close and the
    /// 3-frame check in BeginCapture compare against.
    /// </summary>
    private void CancelCapture()
    {
        StopCapture();
        // The Escape that stops a capture must not also close the settings.
        captureEndFrame = Time.frameCount;
    }

    /// <summary>
    /// Runs on the overlay's scheduler. It does nothing once the capture has ended or when no
    /// keyboard is present.
    /// </summary>
    private void PollCapture()
    {
        if (!capturing)
        {
            return;
        }
        var keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        // Escape is checked first, so it can never be captured as a binding.
        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            CancelCapture();
            return;
        }
        // Takes the first key in allKeys order that went down this frame; any other keys pressed
        // on the same frame are ignored.
        foreach (var key in keyboard.allKeys)
        {
            if (!key.wasPressedThisFrame)
            {
                continue;
            }
            OnKeyCaptured(captureAction, key.keyCode);
            return;
        }
    }

    /// <summary>
    /// Ends the capture, then checks the key in order. A disallowed key gives a notice, the same
    /// key changes nothing, and a key used elsewhere opens the swap prompt or gives a notice;
    /// otherwise the key is stored. Marking the frame keeps that same key press from reopening a
    /// capture.
    /// </summary>
    private void OnKeyCaptured(GameAction action, Key key)
    {
        StopCapture();
        captureEndFrame = Time.frameCount;
        // Don't leave the button focused: the next Space press would go to the
        // focused control (clicking it), which also fires in the game.
        keyButtons[(int)action].Blur();

        // KeyBindings decides which keys the action may take, and the notice shows its reason.
        if (!KeyBindings.IsAllowedFor(action, key))
        {
            Notice(KeyBindings.WhyNot(action, key));
            return;
        }
        // Pressing the key the action already has ends the capture without changing anything.
        if (KeyBindings.Get(action) == key)
        {
            return;
        }
        // A swap is only offered if the other action would accept this action's current key;
        // otherwise the key is refused with a notice.
        if (KeyBindings.TryGetConflict(action, key, out var conflict))
        {
            var current = KeyBindings.Get(action);
            if (!KeyBindings.IsAllowedFor(conflict, current))
            {
                // No swap possible: the other action can't take this one's key.
                Notice(KeyBindings.Label(key) + " is already used for \""
                    + KeyBindings.ActionName(conflict) + "\", which can't take "
                    + KeyBindings.Label(current) + ". Pick another key.");
                return;
            }
            // The pair waits here until Swap or Cancel is pressed; nothing is changed before then.
            conflictAction = action;
            conflictKey = key;
            conflictShown = true;
            conflictText.text = KeyBindings.Label(key) + " is already used for \""
                + KeyBindings.ActionName(conflict) + "\". Swap the two, or cancel "
                + "to keep things as they are.";
            conflictBar.style.display = DisplayStyle.Flex;
            return;
        }
        // The binding is stored at once; as the tab's hint says, changes are saved immediately.
        KeyBindings.Set(action, key);
        RefreshKeys();
    }

    /// <summary>
    /// Does nothing unless the prompt is showing. It hands the pending action and key to
    /// KeyBindings.Swap, then hides the bar and redraws the keys.
    /// </summary>
    private void OnSwapKeys()
    {
        if (!conflictShown)
        {
            return;
        }
        KeyBindings.Swap(conflictAction, conflictKey);
        HideConflict();
        RefreshKeys();
    }

    /// <summary>
    /// The null check lets it run before the conflict bar has been built.
    /// </summary>
    private void HideConflict()
    {
        conflictShown = false;
        if (conflictBar != null)
        {
            conflictBar.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// Fills resolutionChoices and the dropdown labels in parallel for pending.Mode, then selects
    /// the entry for the pending size. The list is never empty: borderless gets the single desktop
    /// entry, and other modes always include the pending size.
    /// </summary>
    private void BuildResolutionChoices()
    {
        resolutionChoices.Clear();
        var labels = new System.Collections.Generic.List<string>();
        Vector2Int desktop = DisplaySettings.Desktop;

        // Borderless gets one desktop entry; the dropdown also stays disabled in this mode because
        // of RefreshEnabled.
        if (pending.Mode == (int)FullScreenMode.FullScreenWindow)
        {
            // Borderless uses the desktop size; there is nothing to choose.
            resolutionChoices.Add(desktop);
            labels.Add(string.Format("Desktop ({0} x {1})", desktop.x, desktop.y));
        }
        else
        {
            foreach (var (w, h, aspect) in DisplaySettings.Standard)
            {
                // On a 1920 x 1080 desktop, for example, a 2560 x 1440 entry is left out, while
                // 1920 x 1080 and smaller sizes stay.
                if (w > desktop.x || h > desktop.y)
                {
                    continue;   // larger than the monitor: would never fit
                }
                resolutionChoices.Add(new Vector2Int(w, h));
                labels.Add(string.Format("{0} x {1}   ({2})", w, h, aspect));
            }
            // A user-dragged window size is added as an extra entry so there
            // is something to select.
            if (!resolutionChoices.Contains(new Vector2Int(pending.Width, pending.Height)))
            {
                // If the pending size is 1500 x 900, for example, and not in the standard list, it
                // is added at the end as 1500 x 900 (current), so the lookup below always finds
                // it.
                resolutionChoices.Add(new Vector2Int(pending.Width, pending.Height));
                labels.Add(string.Format("{0} x {1}   (current)", pending.Width, pending.Height));
            }
        }

        resolutionField.choices = labels;
        // In borderless the only entry is index 0. In other modes IndexOf finds the pending size,
        // which is always present after the step above.
        int selected = pending.Mode == (int)FullScreenMode.FullScreenWindow
            ? 0 : resolutionChoices.IndexOf(new Vector2Int(pending.Width, pending.Height));
        // The clamp keeps the index within the list; since the list always has at least one entry,
        // the lookup can't go out of range.
        resolutionField.SetValueWithoutNotify(labels[Mathf.Clamp(selected, 0, labels.Count - 1)]);
    }

    /// <summary>
    /// Greys out the resolution list in borderless and the frame cap while VSync is on. Fill calls
    /// this again whenever those values change.
    /// </summary>
    private void RefreshEnabled()
    {
        resolutionField.SetEnabled(pending.Mode != (int)FullScreenMode.FullScreenWindow);
        fpsField.SetEnabled(!pending.VSync);
    }

    /// <summary>
    /// Only changes pending; the mode is applied on Apply. Fill then rebuilds the resolution list
    /// and the mode hint for the new mode.
    /// </summary>
    private void OnModePicked(int mode)
    {
        if (building || confirming)
        {
            return;
        }
        pending.Mode = mode;
        Fill();
    }

    /// <summary>
    /// The index must match resolutionChoices, which the range check guards; the new size only goes
    /// into pending.
    /// </summary>
    private void OnResolutionPicked()
    {
        if (building || pending.Mode == (int)FullScreenMode.FullScreenWindow)
        {
            return;
        }
        int i = resolutionField.index;
        if (i < 0 || i >= resolutionChoices.Count)
        {
            return;
        }
        pending.Width = resolutionChoices[i].x;
        pending.Height = resolutionChoices[i].y;
    }

    /// <summary>
    /// Compares pending with the live state. Changes to VSync, frame cap or scale alone are applied
    /// and saved at once. A mode or size change is applied but not saved, and the confirm countdown
    /// starts.
    /// </summary>
    private void OnApply()
    {
        if (confirming)
        {
            return;
        }
        var live = DisplaySettings.Live();
        // A size difference only counts outside borderless. For example, live 1280 x 720 windowed
        // against pending 1600 x 900 windowed is a mode change, but any size difference while both
        // are borderless is not.
        bool modeChange = live.Mode != pending.Mode
            || (pending.Mode != (int)FullScreenMode.FullScreenWindow
                && (live.Width != pending.Width || live.Height != pending.Height));
        // Nothing here can leave the screen unusable, so there is no countdown.
        if (!modeChange)
        {
            Sfx.Play(SoundId.UiConfirm, 1f);
            DisplaySettings.Apply(pending);
            DisplaySettings.Save(pending);
            return;
        }

        // A mode/resolution change: keep the old data to fall back on.
        previous = live;
        // The live state supplies the mode and size, while scale, VSync and frame cap come from
        // the saved settings, so a revert restores the stored values for those as well.
        previous.UiScale = DisplaySettings.Load().UiScale;
        previous.VSync = DisplaySettings.Load().VSync;
        previous.FpsCap = DisplaySettings.Load().FpsCap;
        // Applied without saving: if the change is reverted or times out, the stored settings are
        // still the old ones.
        DisplaySettings.Apply(pending);

        // Setting confirming blocks tab switching, Reset, mode picks and another Apply until
        // FinishConfirm clears it.
        confirming = true;
        secondsLeft = ConfirmSeconds;
        UpdateConfirmText();
        confirmBar.style.display = DisplayStyle.Flex;
        applyButton.SetEnabled(false);
        // Stops any earlier countdown so that two timers never decrement secondsLeft together.
        countdown?.Pause();
        // After 15 ticks of 1000 ms, secondsLeft reaches 0 and RevertDisplay runs, which pauses
        // this timer through FinishConfirm.
        countdown = overlay.schedule.Execute(() =>
        {
            secondsLeft--;
            if (secondsLeft <= 0)
            {
                RevertDisplay();
            }
            else
            {
                UpdateConfirmText();
            }
        }).Every(1000);
    }

    /// <summary>
    /// Shows the number of seconds left before the change is reverted.
    /// </summary>
    private void UpdateConfirmText()
    {
        confirmText.text = string.Format(
            "Keep these display settings?  Going back in {0} s", secondsLeft);
    }

    /// <summary>
    /// Does nothing unless a display change is waiting. It stops the countdown, then saves pending,
    /// which holds the applied settings.
    /// </summary>
    private void KeepNewDisplay()
    {
        if (!confirming)
        {
            return;
        }
        Sfx.Play(SoundId.UiConfirm, 1f);
        FinishConfirm();
        // This is the only place a mode or resolution change is saved.
        DisplaySettings.Save(pending);
    }

    /// <summary>
    /// Does nothing unless a display change is waiting. It is reached from Revert, the timer
    /// reaching zero, or Escape through Close. It applies previous again and puts those values back
    /// in pending and the controls; nothing is saved.
    /// </summary>
    private void RevertDisplay()
    {
        if (!confirming)
        {
            return;
        }
        FinishConfirm();
        // Apply was called on pending without Save, so the stored settings already match previous
        // and only the screen has to be restored.
        DisplaySettings.Apply(previous);
        pending = previous;
        Fill();
    }

    /// <summary>
    /// Shared by Keep and Revert: stops the timer, clears confirming and brings back the normal
    /// button state.
    /// </summary>
    private void FinishConfirm()
    {
        countdown?.Pause();
        confirming = false;
        confirmBar.style.display = DisplayStyle.None;
        applyButton.SetEnabled(true);
    }
}
