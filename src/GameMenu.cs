using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small button in the game that opens a menu over the top of the match, with the ways
/// to resume, open the other screens, leave the match or quit.
/// </summary>
public class GameMenu
{
    /// <summary>
    /// Static, so IsOpen can be read without an instance; every new GameMenu resets it.
    /// </summary>
    static bool menuOpen;

    public Action OnReport;
    public Action OnSettings;
    public Action OnEncyclopedia;

    readonly Button menuButton;
    readonly VisualElement overlay;
    readonly Button leaveButton;
    readonly Button quitButton;
    readonly Label hint;
    readonly Label versionHint;
    readonly Label idLabel;
    readonly Button copyIdButton;
    bool confirmingLeave;
    bool confirmingQuit;
    bool replay;
    int hostedOthers;
    readonly CommsPanel commsPanel;
    readonly VisualElement commsSection;
    LockstepClient client;

    /// <summary>True while this menu, the report form or the settings panel is open.</summary>
    public static bool IsOpen => menuOpen || ReportForm.IsOpen || SettingsPanel.IsOpen;

    /// <summary>
    /// Drops a label reading the game's version into the main menu's MainMenuPanel, once.
    /// Does nothing when the panel is not there or already has the label.
    /// </summary>
    public static void AddVersionLabelToMainMenu(VisualElement hudRoot)
    {
        var panel = hudRoot.Q<VisualElement>("MainMenuPanel");
        // Running this again does nothing, because the named label is looked up first.
        if (panel == null || panel.Q<Label>("VersionLabel") != null) return;

        var label = new Label(GameVersion.Name + " version") { name = "VersionLabel" };
        label.AddToClassList("game-menu-hint");
        label.style.marginTop = 10f;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        panel.Add(label);
    }

    /// <summary>
    /// Draws the overlay solid while the main menu is shown, so the menu does not show the
    /// game behind it; otherwise the overlay keeps its own background.
    /// </summary>
    public static void SolidIfOverMainMenu(VisualElement overlay)
    {
        var menu = overlay.parent?.Q<VisualElement>("MainMenuRoot");
        // resolvedStyle reflects the last layout pass, so a display change made this frame may not
        // show here yet.
        bool onMainMenu = menu != null && menu.resolvedStyle.display != DisplayStyle.None;
        overlay.style.backgroundColor = onMainMenu
            ? new StyleColor(new Color(5f / 255f, 8f / 255f, 12f / 255f, 1f))
            : new StyleColor(StyleKeyword.Null);
    }

    /// <summary>The main menu column order, mirrored from MainMenuRoot.uxml.</summary>
    static readonly string[] GameColumnOrder =
    {
        "EncyclopediaButton", "SettingsButton", "ReportProblemButton", "QuitButton",
    };

    /// <summary>
    /// Puts a button into the main menu column in its real place in the order, before the
    /// first child that comes later in it. Buttons not in the order are appended.
    /// </summary>
    public static void AddMainMenuButton(VisualElement column, VisualElement button)
    {
        // Example: adding "SettingsButton" (order 1) to [EncyclopediaButton, ReportProblemButton]
        // puts it at index 1, before the report button. Children not in the order get -1 and never
        // cause an insert.
        int order = Array.IndexOf(GameColumnOrder, button.name);
        if (order >= 0)
        {
            for (int i = 0; i < column.childCount; i++)
            {
                if (Array.IndexOf(GameColumnOrder, column[i].name) > order)
                {
                    column.Insert(i, button);
                    return;
                }
            }
        }
        column.Add(button);
    }

    public static void AddQuitToMainMenu(VisualElement hudRoot)
    {
        var mainPanel = hudRoot.Q<VisualElement>("MainMenuPanel");
        // Returns early if the panel is absent or already has a QuitButton, so the button is never
        // added twice.
        if (mainPanel == null || mainPanel.Q<Button>("QuitButton") != null) return;

        var quit = new Button(QuitGame.Now) { text = "Quit", name = "QuitButton" };
        quit.AddToClassList("main-menu-button");
        quit.AddToClassList("menu-stack-button");

        // Uses the game column when the main menu has one; otherwise the button goes straight into
        // the panel.
        var column = hudRoot.Q<VisualElement>("MenuColGame") ?? mainPanel;
        AddMainMenuButton(column, quit);
    }

    /// <summary>The button that opens the menu.</summary>
    public VisualElement ButtonElement => menuButton;

    string gameId = "";

    public GameMenu(VisualElement hudRoot)
    {
        // Clears a stale open flag left by an earlier menu instance.
        menuOpen = false;

        menuButton = new Button(Open) { text = "Menu" };
        menuButton.AddToClassList("game-menu-button");

        overlay = new VisualElement();
        overlay.AddToClassList("game-menu-overlay");

        var panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        panel.style.width = 470;

        var title = new Label("Menu");
        title.AddToClassList("game-menu-title");

        idLabel = new Label("");
        idLabel.AddToClassList("game-menu-id");
        idLabel.style.display = DisplayStyle.None;

        copyIdButton = new Button(OnCopyId) { text = "Copy Game ID" };
        copyIdButton.AddToClassList("game-menu-item");
        copyIdButton.style.display = DisplayStyle.None;

        var resume = new Button(Close) { text = "Resume" };
        resume.AddToClassList("game-menu-item");

        var settings = new Button(() =>
        {
            Close();
            OnSettings?.Invoke();
        })
        { text = "Settings" };
        settings.AddToClassList("game-menu-item");

        var encyclopedia = new Button(() =>
        {
            Close();
            OnEncyclopedia?.Invoke();
        })
        { text = "Encyclopedia" };
        encyclopedia.AddToClassList("game-menu-item");

        var report = new Button(() =>
        {
            Close();
            OnReport?.Invoke();
        })
        { text = "Report a problem" };
        report.AddToClassList("game-menu-item");

        leaveButton = new Button(OnLeaveClicked) { text = "Leave match" };
        leaveButton.AddToClassList("game-menu-item");

        quitButton = new Button(OnQuitClicked) { text = "Quit to desktop" };
        quitButton.AddToClassList("game-menu-item");

        hint = new Label("");
        hint.AddToClassList("game-menu-hint");

        versionHint = new Label(GameVersion.Name + " version");
        versionHint.AddToClassList("game-menu-hint");

        panel.Add(title);
        panel.Add(idLabel);
        panel.Add(copyIdButton);

        // Players, chat and pings section, shown only in a live multiplayer match.
        commsSection = new VisualElement();
        commsSection.style.marginTop = 6f;
        commsSection.style.marginBottom = 4f;

        var commsLabel = new Label("Players, chat and pings");
        commsLabel.style.color = new Color(0.75f, 0.94f, 1f);
        commsLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        commsLabel.style.marginBottom = 2f;
        commsSection.Add(commsLabel);

        // The comms panel gets the HUD root as ReportRoot; it is filled only when the menu opens
        // in a live match.
        commsPanel = new CommsPanel { ReportRoot = hudRoot };
        commsSection.Add(commsPanel.Root);
        commsSection.style.display = DisplayStyle.None;

        panel.Add(resume);
        panel.Add(commsSection);
        panel.Add(settings);
        panel.Add(encyclopedia);
        panel.Add(report);
        panel.Add(leaveButton);
        panel.Add(quitButton);
        panel.Add(hint);
        panel.Add(versionHint);

        overlay.Add(panel);
        // Starts closed.
        overlay.style.display = DisplayStyle.None;

        hudRoot.Add(menuButton);
        hudRoot.Add(overlay);
    }

    /// <summary>Shows or hides the button that opens the menu.</summary>
    public void SetButtonVisible(bool visible)
    {
        menuButton.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>Show the game ID in the menu with a copy button.</summary>
    public void SetGameId(string gameId)
    {
        bool has = !string.IsNullOrEmpty(gameId);
        // Null and empty both store "", so OnCopyId can test Length without a null check.
        this.gameId = has ? gameId : "";
        idLabel.text = has ? "Game ID: " + gameId : "";
        idLabel.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
        copyIdButton.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void OnCopyId()
    {
        if (gameId.Length == 0) return;
        GUIUtility.systemCopyBuffer = gameId;
        copyIdButton.text = "Copied!";
        // Puts the label back after 2000 ms. Each click schedules its own reset, so quick repeated
        // clicks queue several.
        copyIdButton.schedule.Execute(() => copyIdButton.text = "Copy Game ID").StartingIn(2000);
    }

    /// <summary>A watched replay has nobody to be disconnected from.</summary>
    public void SetReplay(bool isReplay)
    {
        replay = isReplay;
        // The leave text is not changed while a menu is open, so a confirmation prompt there stays
        // as it is. Open sets the text again in any case.
        if (!IsOpen) leaveButton.text = replay ? "Exit replay" : "Leave match";
    }

    /// <summary>The match's connection, for the players panel. Set once the client exists.</summary>
    public void SetClient(LockstepClient lockstepClient)
    {
        client = lockstepClient;
    }

    /// <summary>Opens the menu, showing and refreshing the players panel in a live multiplayer match.</summary>
    public void Open()
    {
        menuOpen = true;
        // Live means there is a client, this is not a replay, and PlayerId is not 255. Only then
        // is the players section shown and refreshed.
        bool live = client != null && !replay && client.PlayerId != 255;
        commsSection.style.display = live ? DisplayStyle.Flex : DisplayStyle.None;
        if (live) commsPanel.Refresh(client);
        // Each open starts with both confirmations disarmed and the hint empty.
        confirmingLeave = false;
        leaveButton.text = replay ? "Exit replay" : "Leave match";
        leaveButton.style.backgroundColor = StyleKeyword.Null;
        ResetQuitConfirm();
        hint.text = "";

        // Counted once when the menu opens; players joining or leaving while it is open are not
        // reflected until the next Open.
        hostedOthers = CountHostedOthers();

        overlay.style.display = DisplayStyle.Flex;
        // Brings the overlay to the front so it draws above HUD elements added after it.
        overlay.BringToFront();
    }

    public void Close()
    {
        menuOpen = false;
        overlay.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// How many other players are connected to the match this player is hosting. Zero when
    /// they are not hosting.
    /// </summary>
    int CountHostedOthers()
    {
        if (replay || client == null || !client.IsHost) return 0;
        var server = UnityEngine.Object.FindAnyObjectByType<LockstepServer>();
        if (server == null || !server.IsRunning) return 0;
        // ConnectedCount includes the host, so 3 connected gives 2 others. The clamp keeps the
        // result at 0 when nobody is connected.
        return Mathf.Max(0, server.ConnectedCount - 1);
    }

    void ResetQuitConfirm()
    {
        confirmingQuit = false;
        quitButton.text = "Quit to desktop";
        quitButton.style.backgroundColor = StyleKeyword.Null;
    }

    void OnQuitClicked()
    {
        // The first click arms the confirmation; the second click quits. A replay quits on the
        // first click.
        if (!replay && !confirmingQuit)
        {
            confirmingQuit = true;
            // Arming quit disarms leave, so only one confirmation is pending at a time.
            confirmingLeave = false;
            leaveButton.text = replay ? "Exit replay" : "Leave match";
            leaveButton.style.backgroundColor = StyleKeyword.Null;

            // The warning is based on hostedOthers from the last Open, not a fresh count.
            if (hostedOthers > 0)
            {
                quitButton.text = "Yes, end the match and quit";
                // Red, since this one ends the match for the other players still in it.
                quitButton.style.backgroundColor = new Color(0.36f, 0.11f, 0.09f, 1f);
                hint.text = $"You are hosting. If you quit, the match ends for everyone " +
                            $"({hostedOthers} other player{(hostedOthers == 1 ? "" : "s")}).";
            }
            else
            {
                quitButton.text = "Yes, quit to desktop";
                hint.text = "You will leave the match, your team plays on without you, and the game closes.";
            }
            return;
        }

        // Close clears the static open flag before the session quits.
        Close();
        MatchSession.QuitToDesktop();
    }

    void OnLeaveClicked()
    {
        // Any click on leave disarms a pending quit confirmation first.
        ResetQuitConfirm();
        if (!replay && !confirmingLeave)
        {
            confirmingLeave = true;
            if (hostedOthers > 0)
            {
                leaveButton.text = "Yes, end the match for everyone";
                // The same red as the hosting quit warning, because this leave also ends the match
                // for the other players.
                leaveButton.style.backgroundColor = new Color(0.36f, 0.11f, 0.09f, 1f);
                hint.text = $"You are hosting. If you leave, the match ends for everyone " +
                            $"({hostedOthers} other player{(hostedOthers == 1 ? "" : "s")}).";
                return;
            }
            leaveButton.text = "Yes, leave the match";
            hint.text = "You will leave the game and your team plays on without you.";
            return;
        }

        // This is reached on the confirming click, or on the first click when watching a replay.
        Close();
        MatchSession.ReturnToMenu();
    }
}
