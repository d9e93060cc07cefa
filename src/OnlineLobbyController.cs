/*
 * Runs the online side of the main menu: it binds the HUD's menu, browse, login and server-picker
 * elements each time the UI document reloads, wires their buttons, and switches between those
 * screens by setting inline display styles. Update polls the account, social and server helpers
 * every frame, raises the legal and warning cards, follows a party leader into an announced game,
 * and refreshes the open-game list every three seconds while the browse panel is up. Received game
 * and watch lists are filtered by party size and repainted only when their signature changes.
 * Every join, watch or quick-match entry goes through JoinMatch or WatchMatch. These are guarded
 * by joinInProgress and fetch an account ticket for a logged-in player before handing the address
 * and port to the lockstep client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;


/// <summary>
/// Awake fetches the MatchDirectoryClient with no null check, and the attribute ensures one is
/// present. Every other helper component is found or added in Awake.
/// </summary>
[RequireComponent(typeof(MatchDirectoryClient))]
public class OnlineLobbyController : MonoBehaviour
{
    /// <summary>
    /// Assigned in the inspector. The status provider and the follow and quick-match checks treat a
    /// null client as not seated in a match, but the tutorial, sandbox, solo and connect calls use
    /// it directly.
    /// </summary>
    [SerializeField] LockstepClient lockstepClient;

    /// <summary>
    /// Team size used only when AutoConnect creates a game. The Create button uses
    /// OnlineSettings.CreateTeamSize instead.
    /// </summary>
    const int DefaultPlayersPerTeam = 3;

    MatchDirectoryClient directoryClient;
    PanelRenderer hudPanelRenderer;
    int hudPanelVersion = -1; // Unity's version number for the HUD document, used to ignore stale reload callbacks.

    VisualElement mainMenuRootElement;
    VisualElement mainMenuPanelElement;
    VisualElement profileScreenElement;
    VisualElement ladderScreenElement;
    VisualElement browseGamesPanelElement;
    TextField createGameNameField;
    Button browseGamesButton;
    Button createGameButton;
    Button createVisibilityButton;
    Button createSizeButton;
    /// <summary>
    /// Toggled by the visibility button. UpdateCreateRow forces it back to false whenever the
    /// player cannot pick visibility, and OnCreateGameClicked checks leadership again before
    /// honouring it.
    /// </summary>
    bool createPartyOnly;
    /// <summary>
    /// Set after each received game list and by WatchFriend. Update sends one watch-list request
    /// per setting, only while the browse panel is up, the picker is closed and the directory
    /// client is idle, then clears the flag.
    /// </summary>
    bool watchListWanted;
    Button browseBackButton;
    ScrollView gameListScroll;
    Label browseStatusLabel;

    /// <summary>
    /// Owns the server list, pings and the selected host. Its Changed and SlotOpened events drive
    /// OnServersChanged and OnServerSlotOpened.
    /// </summary>
    ServerBrowser servers;
    /// <summary>
    /// Rebuilt on every HUD reload, because it is constructed from that reload's root.
    /// </summary>
    ServerPickerView serverView;
    VisualElement serverPickerElement, serverCardElement, quickMatchBoxElement, createRowElement;
    Label openGamesLabel;
    Button serverChangeButton, serverRefreshButton, serverDoneButton;
    /// <summary>
    /// While true, Update neither refreshes the game list nor asks for the watch list, and
    /// SetPickerOpen hides every list part of the panel.
    /// </summary>
    bool pickerOpen;
    /// <summary>
    /// The latest lists from the directory. RenderGameList rebuilds the view from these two, so a
    /// party change can repaint without a new request. lastGames is replaced by an empty list when
    /// the shown host changes.
    /// </summary>
    List<MatchDirectoryClient.GameInfo> lastGames = new List<MatchDirectoryClient.GameInfo>();
    List<MatchDirectoryClient.WatchInfo> lastWatch = new List<MatchDirectoryClient.WatchInfo>();
    // The host whose games we are showing, so the list clears only when you genuinely switch servers.
    string shownHost = string.Empty;

    /// <summary>
    /// Stamp of the last party announcement followed. It is static, so it outlives this component
    /// and a scene reload, which keeps a rebuilt menu from following the same announcement again.
    /// </summary>
    static long lastFollowedStamp;
    // A party announcement older than this is a game that has ended, not one to walk straight into.
    const int StaleAnnouncementSeconds = 120;

    AccountClient account;
    Label accountLabel;
    Button accountButton;
    Button profileButton;
    VisualElement accountCornerElement;
    /// <summary>
    /// Caches the last display written to the account corner, so Update only writes the style when
    /// visibility flips.
    /// </summary>
    bool cornerShown;
    AccountPanelController profilePanel;
    LadderPanelController ladderPanel;
    Label accountRanksLabel;
    Button ladderButton;

    VisualElement loginPanelElement;
    TextField loginUserField, loginPasswordField, loginInviteField, loginEmailField;
    Button loginButton, registerButton, loginBackButton, forgotPasswordButton;
    Toggle loginTermsToggle, loginPrivacyToggle;
    Button loginReadLegalButton;
    VisualElement legalRoot;
    /// <summary>
    /// Keeps the terms card from being opened again on every frame while it is up. All three of its
    /// callbacks clear the flag.
    /// </summary>
    bool termsPromptUp;
    /// <summary>
    /// Same guard for the warning card. The warning also waits while the terms card is up.
    /// </summary>
    bool warningPromptUp;
    VisualElement warningCard;
    Label loginStatusLabel;
    // A message to show once the main menu is back, e.g. being sent out of a cancelled rated game.
    string pendingNotice;
    SocialClient social;
    SocialPanelController socialPanel;
    /// <summary>
    /// Real-time moment of the next automatic follow attempt, one second after the previous one.
    /// </summary>
    float nextFollowCheckAt;

    /// <summary>
    /// Seconds between background list refreshes, measured with Time.realtimeSinceStartup, so time
    /// scale does not affect it.
    /// </summary>
    const float GameListRefreshSeconds = 3f;
    float nextListRefreshAt;
    // How long a spoken status (a ban, a full server, a cancelled game) survives on screen before the
    // next background refresh may overwrite it.
    float statusHoldUntil;
    /// <summary>
    /// Last seen login state. Update compares it with the account each frame and repaints the
    /// account strip only on a change.
    /// </summary>
    bool wasLoggedIn;
    /// <summary>
    /// Set by JoinMatch and WatchMatch to refuse a second join. Within this class it is reset only
    /// when a ticket request fails; a successful hand-off to the lockstep client leaves it set.
    /// </summary>
    bool joinInProgress;
    /// <summary>
    /// Allows the leader's leftover-announcement clear in OnSocialChanged to happen only once per
    /// component.
    /// </summary>
    bool clearedStaleAnnouncement;
    /// <summary>
    /// Passed unchanged to the lockstep client on every connect and watch.
    /// </summary>
    string instanceTag = "default";
    // The list on screen, as of when it was last changed, so repainting it does not throw away the mouse that
    // is about to click its Join button.
    string lastGameListSignature = string.Empty;
    // No game to join yet, and the loop that checks again until one appears.
    string autoJoinRetryAddress;

    /// <summary>
    /// Id of the quick match last joined. It is static so it survives a scene reload.
    /// TryJoinQuickMatchGame ignores that id again, and ForgetFinishedQuickMatch uses it to
    /// recognise the queue entry to leave.
    /// </summary>
    static string lastQuickMatchId = string.Empty;
    /// <summary>
    /// Id of the quick match whose game this client is creating. A repeat call for the same id
    /// returns early, and a failure clears it so a later call can retry.
    /// </summary>
    string creatingQuickMatchId = string.Empty;
    /// <summary>
    /// Throttles ForgetFinishedQuickMatch to one queue leave every three seconds.
    /// </summary>
    float nextForgetCheckAt;
    // The game list is fetched with a ticket signed for this party and host, reused for a few minutes
    // rather than fetched again on every refresh.
    string listTicket;
    /// <summary>
    /// The party code and host the cached ticket was fetched for. A different party or server
    /// forces a fresh ticket.
    /// </summary>
    string listTicketParty = string.Empty;
    string listTicketHost = string.Empty;
    /// <summary>
    /// Real time the cached ticket was fetched. It is reused while less than ListTicketReuseSeconds
    /// (300) have passed.
    /// </summary>
    float listTicketAt;
    /// <summary>
    /// True while a list ticket is being fetched, so overlapping refreshes do not start a second
    /// fetch.
    /// </summary>
    bool fetchingListTicket;
    const float ListTicketReuseSeconds = 300f;


    /// <summary>
    /// Finds each helper component on this object and adds any that is missing, so account,
    /// servers, social and the two panels are set once Awake returns. It also takes the one-shot
    /// notice left by the previous scene.
    /// </summary>
    void Awake()
    {
        directoryClient = GetComponent<MatchDirectoryClient>();
        account = GetComponent<AccountClient>();
        if (account == null)
        {
            account = gameObject.AddComponent<AccountClient>();
        }
        servers = GetComponent<ServerBrowser>();
        if (servers == null)
        {
            servers = gameObject.AddComponent<ServerBrowser>();
        }
        social = GetComponent<SocialClient>();
        if (social == null)
        {
            social = gameObject.AddComponent<SocialClient>();
        }
        socialPanel = GetComponent<SocialPanelController>();
        if (socialPanel == null)
        {
            socialPanel = gameObject.AddComponent<SocialPanelController>();
        }
        // Lets the social panel's watch action on a friend route through WatchFriend, which checks
        // the current watch list first.
        socialPanel.WatchFriendRequested = WatchFriend;

        // The player keeps updating while the window is unfocused, so polling and the network
        // connection keep going in the background.
        Application.runInBackground = true;
        // The chat and quick-match controllers are only ensured to exist here. No reference to
        // them is kept.
        if (GetComponent<ChatPanelController>() == null)
        {
            gameObject.AddComponent<ChatPanelController>();
        }

        if (GetComponent<QuickMatchController>() == null)
        {
            gameObject.AddComponent<QuickMatchController>();
        }
        ladderPanel = GetComponent<LadderPanelController>();
        if (ladderPanel == null)
        {
            ladderPanel = gameObject.AddComponent<LadderPanelController>();
        }

        profilePanel = GetComponent<AccountPanelController>();
        if (profilePanel == null)
        {
            profilePanel = gameObject.AddComponent<AccountPanelController>();
        }

        // Status reported to friends. Not seated (no client, PlayerId 255, or only watching) gives
        // "lobby" while a join is under way and "browsing" otherwise. Seated gives "match" once
        // the roster is complete and "lobby" before that.
        social.StatusProvider = () =>
        {
            bool idle = lockstepClient == null || lockstepClient.PlayerId == 255 || lockstepClient.IsWatchingOnline;
            return idle ? (joinInProgress ? "lobby" : "browsing") : (lockstepClient.RosterComplete ? "match" : "lobby");
        };
        // The notice is taken and cleared at once so it is shown only once. RenderGameList shows
        // it with the first list that arrives from the server.
        pendingNotice = MatchSession.PendingNotice;
        MatchSession.PendingNotice = null;
    }

    // True while the server browser is on screen, where the game list is refreshed and joins are wanted.
    public bool BrowsePanelVisible =>
        browseGamesPanelElement != null
        && browseGamesPanelElement.style.display.value == DisplayStyle.Flex
        && mainMenuRootElement != null && mainMenuRootElement.style.display.value != DisplayStyle.None;

    // True while any screen layered over the menu is showing.
    bool AnotherMenuScreenShowing()
    {
        // Each overlay is checked through its inline display value, which is what this class
        // writes when it shows or hides a screen.
        foreach (VisualElement overlay in new VisualElement[] { browseGamesPanelElement, loginPanelElement,
                                                                profileScreenElement, ladderScreenElement })
        {
            if (overlay != null && overlay.style.display.value == DisplayStyle.Flex)
                return true;
        }
        return false;
    }

    // Whether the menu card itself is what is up, not just that it was not told to hide.
    bool MenusVisible =>
        mainMenuRootElement != null && mainMenuRootElement.style.display.value != DisplayStyle.None;

    /// <summary>
    /// Public read-only view of MenusVisible for other components.
    /// </summary>
    public bool MenusAreVisible => MenusVisible;

    /// <summary>
    /// Runs every frame. It polls account and legal state, keeps the menu layers consistent, pushes
    /// server and presence data to the social client, and then does at most one directory request:
    /// a watch-list request or a game-list refresh.
    /// </summary>
    void Update()
    {
        // A login or logout made anywhere, including a restored session, is picked up here and the
        // account strip is repainted.
        if (account.LoggedIn != wasLoggedIn)
        {
            wasLoggedIn = account.LoggedIn;
            RefreshAccountStrip();
        }
        // The rules and a running warning wait until the players are looking at the menu, so a card is never
        // painted over a game.
        if (account.LoggedIn && account.TermsNeeded > 0 && !termsPromptUp && legalRoot != null && MenusVisible)
        {
            termsPromptUp = true;
            // The number needed is read once and handed to the card, so later changes to
            // TermsNeeded do not affect a card already open.
            int need = account.TermsNeeded;
            LegalUi.ShowAccept(legalRoot, account, need,
                () => { termsPromptUp = false; },
                () => { termsPromptUp = false; RefreshAccountStrip(); },
                () => { termsPromptUp = false; RefreshAccountStrip(); });
        }
        if (account.LoggedIn && account.WarningId > 0 && !warningPromptUp && !termsPromptUp && legalRoot != null && MenusVisible)
        {
            warningPromptUp = true;
            warningCard = WarningUi.Show(legalRoot, account, account.WarningText, account.WarningId,
                () => { warningPromptUp = false; warningCard = null; });
        }
        else if (warningCard != null && !account.LoggedIn)
        {
            // Logging out closes the card, because it spoke for the account that left.
            warningCard.RemoveFromHierarchy();
            warningCard = null;
            warningPromptUp = false;
        }

        // Safety net: if the main menu card is showing together with an overlay screen, the menu
        // card is hidden and a warning is logged.
        if (mainMenuPanelElement != null && mainMenuPanelElement.style.display.value != DisplayStyle.None && AnotherMenuScreenShowing())
        {
            Debug.LogWarning("[Menu] the main menu was showing under another menu screen; hidden.");
            mainMenuPanelElement.style.display = DisplayStyle.None;
        }

        if (accountCornerElement != null)
        {
            // The account corner only belongs on the browse panel, so it follows that panel's
            // visibility.
            bool wantCorner = BrowsePanelVisible;
            if (wantCorner != cornerShown)
            {
                cornerShown = wantCorner;
                accountCornerElement.style.display = wantCorner ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
        // Server id 0 means no server is selected: the browse panel is hidden or the server list
        // has not loaded.
        social.ServerId = BrowsePanelVisible && servers.Loaded && servers.Selected != null ? servers.Selected.Info.id : 0;
        social.ServerName = servers.SelectedName;
        // Following is not left to a single arrival: while it stays unresolved this asks again every second.
        if (social.InParty && !social.IsPartyLeader && Time.realtimeSinceStartup >= nextFollowCheckAt)
        {
            // Throttles the follow attempt to once a second while a follower is in a party.
            nextFollowCheckAt = Time.realtimeSinceStartup + 1f;
            TryFollowLeader(automatic: true);
        }
        // Called every frame, but the method throttles itself to one queue leave every three
        // seconds.
        ForgetFinishedQuickMatch();
        // The browser is told whether the panel is showing, so it can tick its pings or slot
        // checks accordingly.
        servers.Tick(BrowsePanelVisible);
        // A pending watch-list request takes this frame's turn. The return keeps a game-list
        // request from going out in the same frame, and a failure is ignored until the next list
        // sets the flag again.
        if (watchListWanted && BrowsePanelVisible && !pickerOpen && !joinInProgress && !QuickMatchSettingUp
            && !directoryClient.IsBusy)
        {
            watchListWanted = false;
            directoryClient.RequestWatchList(DirectoryAddress(), string.Empty, OnWatchListReceived,
                message => { });
            return;
        }

        // List refresh pauses while the panel is hidden, the picker is open, a join is running, or
        // a quick match is being set up.
        if (!BrowsePanelVisible || pickerOpen || joinInProgress || QuickMatchSettingUp
            || Time.realtimeSinceStartup < nextListRefreshAt)
        {
            return;
        }
        // The next refresh is scheduled before the busy check, so a busy directory client skips
        // this round and is tried again three seconds later rather than on every frame.
        nextListRefreshAt = Time.realtimeSinceStartup + GameListRefreshSeconds;
        if (directoryClient.IsBusy)
        {
            return;
        }
        // A silent refresh leaves the status label alone, so background refreshes do not flash
        // "Loading games...".
        RefreshGameList(true);
    }

    /// <summary>
    /// Without a PanelRenderer the method logs and returns before subscribing any handler, so the
    /// social and server events are not listened to either.
    /// </summary>
    void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer == null)
        {
            Debug.LogError("[OnlineLobbyController] No PanelRenderer found in the scene -- see Assets/UI/Hud.uxml. The Browse Games panel will not render or be clickable.");
            return;
        }
        // OnHudReload is called with the document root whenever the HUD loads. All element fields
        // stay null until it has run at least once.
        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
        social.Changed += OnSocialChanged;
        servers.Changed += OnServersChanged;
        servers.SlotOpened += OnServerSlotOpened;
    }

    /// <summary>
    /// Mirrors OnEnable. The null checks cover the case where OnEnable returned early or the
    /// helpers were destroyed first.
    /// </summary>
    void OnDisable()
    {
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
        if (social != null)
        {
            social.Changed -= OnSocialChanged;
        }
        if (servers != null)
        {
            servers.Changed -= OnServersChanged;
            servers.SlotOpened -= OnServerSlotOpened;
        }
    }

    /// <summary>
    /// Rebinds every element field from a freshly loaded root, wires all buttons, hides every
    /// overlay and shows the main menu card. It then adds the rest of the menu and may reopen the
    /// browse panel after a match. A repeat call with the same version number is ignored.
    /// </summary>
    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;
        UiSounds.Attach(root);
        // Recomputes layout classes and the browse panel's size each time the root's geometry
        // changes.
        root.RegisterCallback<GeometryChangedEvent>(e =>
        {
            float width = root.resolvedStyle.width;
            // The width is NaN or zero before the first layout pass, and nothing is changed then.
            if (float.IsNaN(width) || width <= 0f)
            {
                return;
            }
            root.EnableInClassList("hud-compact", width < 1500f);
            root.EnableInClassList("hud-tight", width < 1200f);
            VisualElement browsePanel = root.Q<VisualElement>("BrowseGamesPanel");
            if (browsePanel == null)
            {
                return;
            }
            // Below 1500 px the panel sits between a 294 px left margin and 304 px reserved on the
            // right. At width 1400, right is 1096, the gap is 802, width clamps to 700 and the
            // margin is 294 + 51 = 345. At 900 the gap of 302 clamps up to 340 and the margin
            // stays 294.
            if (width < 1500f)
            {
                float left = 294f;
                float right = width - 304f;
                float panelWidth = Mathf.Clamp(right - left, 340f, 700f);
                browsePanel.style.alignSelf = Align.FlexStart;
                browsePanel.style.width = panelWidth;
                browsePanel.style.marginLeft = left + Mathf.Max(0f, (right - left - panelWidth) / 2f);
                return;
            }
            // At 1500 px or wider, the inline size is removed so the stylesheet's layout applies
            // again.
            browsePanel.style.alignSelf = StyleKeyword.Null;
            browsePanel.style.width = StyleKeyword.Null;
            browsePanel.style.marginLeft = StyleKeyword.Null;
        });

        mainMenuRootElement = root.Q<VisualElement>("MainMenuRoot");
        mainMenuPanelElement = root.Q<VisualElement>("MainMenuPanel");
        browseGamesPanelElement = root.Q<VisualElement>("BrowseGamesPanel");
        createGameNameField = root.Q<TextField>("CreateGameNameField");
        browseGamesButton = root.Q<Button>("BrowseGamesButton");
        createGameButton = root.Q<Button>("CreateGameButton");
        createVisibilityButton = root.Q<Button>("CreateVisibilityButton");
        createSizeButton = root.Q<Button>("CreateSizeButton");
        browseBackButton = root.Q<Button>("BrowseBackButton");
        gameListScroll = root.Q<ScrollView>("GameListScroll");
        browseStatusLabel = root.Q<Label>("BrowseStatusLabel");
        serverPickerElement = root.Q<VisualElement>("ServerPicker");
        serverCardElement = root.Q<VisualElement>("ServerCard");
        quickMatchBoxElement = root.Q<VisualElement>("QuickMatchBox");
        createRowElement = root.Q<VisualElement>("CreateRow");
        openGamesLabel = root.Q<Label>("OpenGamesLabel");
        serverChangeButton = root.Q<Button>("ServerChangeButton");
        serverRefreshButton = root.Q<Button>("ServerRefreshButton");
        serverDoneButton = root.Q<Button>("ServerPickerDoneButton");
        // The picker view is rebuilt for this root, and the picker is marked closed and the shown
        // host forgotten. The first server change after a reload therefore repaints the list.
        serverView = new ServerPickerView(servers, root);
        pickerOpen = false;
        shownHost = string.Empty;
        accountLabel = root.Q<Label>("AccountLabel");
        accountButton = root.Q<Button>("AccountButton");
        profileButton = root.Q<Button>("ProfileButton");
        accountRanksLabel = root.Q<Label>("AccountRanksLabel");
        ladderButton = root.Q<Button>("LadderButton");
        accountCornerElement = root.Q<VisualElement>("AccountCorner");
        // Forces Update to write the corner's display again on the next frame, since the new
        // element has no known state.
        cornerShown = false;
        loginPanelElement = root.Q<VisualElement>("LoginPanel");
        loginUserField = root.Q<TextField>("LoginUserField");
        loginPasswordField = root.Q<TextField>("LoginPasswordField");
        loginInviteField = root.Q<TextField>("LoginInviteField");
        loginEmailField = root.Q<TextField>("LoginEmailField");
        forgotPasswordButton = root.Q<Button>("ForgotPasswordButton");
        loginButton = root.Q<Button>("LoginButton");
        registerButton = root.Q<Button>("RegisterButton");
        loginBackButton = root.Q<Button>("LoginBackButton");
        loginStatusLabel = root.Q<Label>("LoginStatusLabel");
        legalRoot = root;
        loginTermsToggle = root.Q<Toggle>("LoginTermsToggle");
        loginPrivacyToggle = root.Q<Toggle>("LoginPrivacyToggle");
        loginReadLegalButton = root.Q<Button>("LoginReadLegalButton");
        // The read-legal button is optional. The login fields and buttons below it are used
        // without null checks.
        if (loginReadLegalButton != null)
        {
            loginReadLegalButton.clicked += () => LegalUi.ShowDocs(legalRoot, account, false);
        }
        loginUserField.label = "Username";
        loginPasswordField.label = "Password";
        // The password field masks its input with asterisks.
        loginPasswordField.isPasswordField = true;
        loginPasswordField.maskChar = '*';
        loginInviteField.label = "Invite code";
        loginEmailField.label = "Email";

        // Handlers are attached to this reload's elements. A later reload queries new element
        // references and wires them again.
        browseGamesButton.clicked += OnBrowseGamesClicked;
        serverChangeButton.clicked += () => SetPickerOpen(true);
        serverDoneButton.clicked += () => SetPickerOpen(false);
        serverRefreshButton.clicked += () => servers.RefreshPings();
        createGameButton.clicked += OnCreateGameClicked;
        createVisibilityButton.clicked += () =>
        {
            createPartyOnly = !createPartyOnly;
            UpdateCreateRow();
        };
        createSizeButton.clicked += () =>
        {
            // Cycles the team size 1 → 2 → 3 → 1. A stored 3 gives 3 % 3 + 1 = 1.
            OnlineSettings.CreateTeamSize = OnlineSettings.CreateTeamSize % 3 + 1;
            UpdateCreateRow();
        };
        browseBackButton.clicked += OnBackClicked;
        accountButton.clicked += OnAccountButtonClicked;
        // Without a ladder button the ladder panel is simply unreachable from here; the profile
        // button is assumed present.
        profileButton.clicked += () => profilePanel.Open();
        if (ladderButton != null)
        {
            ladderButton.clicked += () => ladderPanel.Open();
        }
        loginButton.clicked += OnLoginClicked;
        registerButton.clicked += OnRegisterClicked;
        // Opens the account server's forgot-password page in the system browser.
        forgotPasswordButton.clicked += () => Application.OpenURL(AccountClient.BaseUrl + "/forgot");
        // Back from the login panel returns to the browse panel, not the main menu card.
        loginBackButton.clicked += ShowBrowsePanel;

        profileScreenElement = root.Q<VisualElement>("ProfilePanel");
        ladderScreenElement = root.Q<VisualElement>("LadderPanel");
        // Hides every overlay screen, collecting the names of any that were not already hidden for
        // the warning below, and then shows the main menu card.
        string alreadyShowing = string.Empty;
        foreach (VisualElement screen in new VisualElement[] { browseGamesPanelElement, loginPanelElement,
                                                               profileScreenElement, ladderScreenElement })
        {
            if (screen == null)
            {
                continue;
            }
            if (screen.style.display.value != DisplayStyle.None)
            {
                alreadyShowing += screen.name + " ";
            }
            screen.style.display = DisplayStyle.None;
        }
        mainMenuPanelElement.style.display = DisplayStyle.Flex;
        if (alreadyShowing.Length > 0)
        {
            Debug.LogWarning("[Menu] at start these screens were already showing and have been hidden: " + alreadyShowing);
        }

        // Paints the create row and account strip for the current state. A logged-in session is
        // also restored, and the strip is repainted when that finishes, whatever the result.
        UpdateCreateRow();
        RefreshAccountStrip();
        if (account.LoggedIn)
        {
            account.RestoreSession(ok => RefreshAccountStrip());
        }
        MenuFx.Attach(root);
        // The splash only appears on a normal menu load, not when the menu reopens straight into
        // Play Online after a match.
        if (!MatchSession.ReopenBrowseOnLoad)
        {
            SplashScreen.ShowOnce(root);
        }
        // The rest of the main menu: the game column in GameMenu's order and the version label,
        // then Solo Modes (tutorial, Versus AI, Spectator, Sandbox) and Replays in the play
        // column, the last run's crash report, a replay restarted before this reload and, under -broadcast,
        // the next broadcast match.
        Encyclopedia.AddMainMenuButton(root);
        SettingsPanel.AddMainMenuButton(root);
        ReportForm.AddMainMenuButton(root);
        GameMenu.AddQuitToMainMenu(root);
        GameMenu.AddVersionLabelToMainMenu(root);
        // The replay menu is made once here and shared by the Solo Modes entry and the Replays
        // button.
        ReplayMenu replayMenu = ReplayHost.MakeMenu(root, lockstepClient);
        new SoloModesMenu(root, new TutorialMenu(root, StartTutorialChapter), () => lockstepClient.StartSandbox(),
            () => replayMenu.OpenPanel(), (perTeam, races) => lockstepClient.StartVersusAi(perTeam, races),
            (perTeam, races, styles, speed) => lockstepClient.StartSpectator(perTeam, races, styles, speed));
        // Built in code and placed in the play column, or on the main menu card if the HUD has no
        // MenuColPlay element.
        var replaysButton = new Button(() => replayMenu.OpenPanel()) { text = "Replays", name = "ReplaysButton" };
        replaysButton.AddToClassList("main-menu-button");
        replaysButton.AddToClassList("menu-stack-button");
        (root.Q<VisualElement>("MenuColPlay") ?? mainMenuPanelElement).Add(replaysButton);
        CrashPrompt.Show(root);
        ReplayHost.ResumePending(root, lockstepClient);
        BroadcastDirector.Join(root, lockstepClient);
        // The reopen flag is cleared before opening, so the browse panel is reopened only once per
        // match return.
        if (MatchSession.ReopenBrowseOnLoad && !string.IsNullOrEmpty(MatchSession.OnlineDirectoryAddress))
        {
            MatchSession.ReopenBrowseOnLoad = false;
            OpenPlayOnline(MatchSession.OnlineDirectoryAddress);
        }
    }

    /// <summary>
    /// The tutorial's start, from the row picked in <see cref="TutorialMenu"/>: the chapter's first
    /// step, its board (it plays the player's seat until the take-over and the opponent's seat),
    /// the take-over in movement-phase ticks and whether the board picks the race. The match HUD
    /// makes the <see cref="TutorialController"/> once the client is in the tutorial.
    /// </summary>
    void StartTutorialChapter(int index)
    {
        // The index is used directly into TutorialPlan.Options with no range check.
        TutorialPlan.Option option = TutorialPlan.Options[index];
        TutorialPlan.ChosenFirstStep = option.FirstStep;
        GhostScript board = GhostScript.Load(option.GhostId);
        // The demonstrator plays the player's seat as the Earthlings, the race every lesson uses.
        GhostScript demo = GhostScript.Load("earthlings_demo");
        // The menu root is hidden before the tutorial starts, so it is not drawn over the board.
        mainMenuRootElement.style.display = DisplayStyle.None;
        // The take-over is given in seconds and converted to simulation ticks here.
        lockstepClient.StartTutorial(demo, board, option.TakeoverSeconds * MatchPhase.TicksPerSecond, option.RacePicked);
    }

    void OnBrowseGamesClicked()
    {
        // A null host lets the server browser choose the server on its own.
        OpenPlayOnline(null);
    }

    /// <summary>
    /// Swaps the main menu card for the browse panel with the picker closed, and starts the server
    /// browser. It is used by the button and by the return-after-match path in OnHudReload.
    /// </summary>
    void OpenPlayOnline(string returnHost)
    {
        mainMenuPanelElement.style.display = DisplayStyle.None;
        browseGamesPanelElement.style.display = DisplayStyle.Flex;
        SetPickerOpen(false);
        // Clearing the shown host makes the next OnServersChanged treat the selected server as
        // new, so the list is cleared and fetched for it.
        shownHost = string.Empty;
        UpdateOpenGamesLabel();
        servers.Begin(returnHost);
        serverView.UpdateCard();
    }

    /// <summary>
    /// Shows either the server picker or the selected-server card plus every game-list part, never
    /// both. The flag is set first, so the state is kept even when the UI is not bound yet.
    /// </summary>
    void SetPickerOpen(bool open)
    {
        pickerOpen = open;
        if (serverPickerElement == null)
        {
            return;
        }
        serverPickerElement.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        serverCardElement.style.display = open ? DisplayStyle.None : DisplayStyle.Flex;
        VisualElement rightColumn = browseGamesPanelElement?.Q<VisualElement>("PlayOnlineRight");
        if (rightColumn != null)
        {
            rightColumn.style.display = open ? DisplayStyle.None : DisplayStyle.Flex;
        }
        VisualElement rankedHeader = browseGamesPanelElement?.Q<VisualElement>("RankedHeader");
        foreach (VisualElement part in new VisualElement[] { rankedHeader, quickMatchBoxElement, openGamesLabel,
                                                             gameListScroll, browseStatusLabel, createRowElement, browseBackButton })
        {
            if (part != null)
            {
                part.style.display = open ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }
        // Opening clears the note, rebuilds the rows and asks the browser for fresh data. Closing
        // repaints the card and silently refreshes the game list.
        if (open)
        {
            serverView.SetNote(string.Empty);
            serverView.RebuildList(true);
            servers.Refresh();
            return;
        }
        serverView.UpdateCard();
        RefreshGameList(true);
    }

    /// <summary>
    /// Repaints the server card, and the picker rows if open, on every change. The game list is
    /// cleared and refetched only when the selected host really differs from the shown one.
    /// </summary>
    void OnServersChanged()
    {
        if (serverView == null)
        {
            return;
        }
        serverView.UpdateCard();
        if (pickerOpen)
        {
            serverView.RebuildList(false);
        }
        string host = servers.SelectedHost;
        // Compared case-insensitively, so "EU.host" and "eu.host" count as the same server.
        // Nothing is cleared until the browser has loaded.
        if (string.Equals(host, shownHost, StringComparison.OrdinalIgnoreCase) || !servers.Loaded)
        {
            return;
        }
        shownHost = host;
        // A new list object rather than Clear, so a list passed earlier to RenderGameList is not
        // emptied in place.
        lastGames = new List<MatchDirectoryClient.GameInfo>();
        // The empty signature forces the next render to repaint even if the new server's rows look
        // identical.
        lastGameListSignature = string.Empty;
        if (gameListScroll != null)
        {
            gameListScroll.Clear();
        }
        UpdateOpenGamesLabel();
        if (BrowsePanelVisible && !pickerOpen)
        {
            RefreshGameList(false);
        }
    }

    /// <summary>
    /// When the browser moves the player onto a server with a free slot, the message is held on the
    /// status label for eight seconds and copied to the picker's note.
    /// </summary>
    void OnServerSlotOpened(ServerBrowser.Row row)
    {
        string message = "Room opened on " + row.Info.name + " -- you're on it now.";
        SetStickyStatus(message, 8f);
        if (serverView != null)
        {
            serverView.SetNote(message);
        }
    }

    void UpdateOpenGamesLabel()
    {
        if (openGamesLabel != null)
        {
            openGamesLabel.text = servers.Loaded ? "Or pick an open game on " + servers.SelectedName : "Or pick an open game";
        }
    }

    /// <summary>
    /// Leaves any running quick-match search before going back, so the player is not matched while
    /// outside the panel.
    /// </summary>
    void OnBackClicked()
    {
        CancelQuickSearch();
        SetPickerOpen(false);
        browseGamesPanelElement.style.display = DisplayStyle.None;
        mainMenuPanelElement.style.display = DisplayStyle.Flex;
    }

    public void HideBrowsePanel()
    {
        browseGamesPanelElement.style.display = DisplayStyle.None;
    }

    public void ShowBrowsePanel()
    {
        loginPanelElement.style.display = DisplayStyle.None;
        browseGamesPanelElement.style.display = DisplayStyle.Flex;
        RefreshAccountStrip();
    }

    /// <summary>
    /// Paints the guest or logged-in account strip. The logged-in path shows the username at once
    /// and then the win and loss line once stats arrive.
    /// </summary>
    void RefreshAccountStrip()
    {
        // Nothing to paint until the HUD has been bound.
        if (accountLabel == null)
        {
            return;
        }
        if (profileButton != null)
        {
            profileButton.style.display = account.LoggedIn ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (account.LoggedIn)
        {
            accountLabel.text = "Logged in as " + account.Username;
            accountButton.text = "Log out";
            account.GetStats(stats =>
            {
                // The callback checks the login again, so stats arriving after a logout do not
                // overwrite the guest text.
                if (stats != null && account.LoggedIn && accountLabel != null)
                {
                    accountLabel.text = string.Format("{0}  --  {1}W {2}L, left early {3}",
                        account.Username, stats.won, stats.lost, stats.left_early);
                    if (accountRanksLabel != null)
                    {
                        accountRanksLabel.text = RankStyle.RichLine(stats);
                    }
                }
            });
            return;
        }
        accountLabel.text = "Playing as guest (no stats are kept)";
        if (accountRanksLabel != null)
        {
            accountRanksLabel.text = string.Empty;
        }
        accountButton.text = "Log in";
    }

    /// <summary>
    /// Logs out in place when logged in. Otherwise it swaps the browse panel for the login panel
    /// with an empty status.
    /// </summary>
    void OnAccountButtonClicked()
    {
        if (account.LoggedIn)
        {
            account.Logout();
            RefreshAccountStrip();
            return;
        }
        browseGamesPanelElement.style.display = DisplayStyle.None;
        loginPanelElement.style.display = DisplayStyle.Flex;
        loginStatusLabel.text = string.Empty;
    }

    /// <summary>
    /// Busy disables both buttons and shows a contacting message. Not busy only re-enables them,
    /// and the caller sets the result text.
    /// </summary>
    void SetLoginBusy(bool busy)
    {
        loginButton.SetEnabled(!busy);
        registerButton.SetEnabled(!busy);
        if (busy)
        {
            loginStatusLabel.text = "Contacting the account server...";
        }
    }

    void OnLoginClicked()
    {
        SetLoginBusy(true);
        account.Login(loginUserField.value, loginPasswordField.value, OnAuthFinished);
    }

    /// <summary>
    /// Registration needs both legal boxes ticked, when the toggles exist, and a plausible email
    /// before anything is sent.
    /// </summary>
    void OnRegisterClicked()
    {
        if (loginTermsToggle != null && loginPrivacyToggle != null
            && (!loginTermsToggle.value || !loginPrivacyToggle.value))
        {
            loginStatusLabel.text = "Tick both boxes to accept the Terms of Service and confirm you have read the Privacy Policy.";
            return;
        }
        string email = loginEmailField.value.Trim();
        if (email.Length < 5 || email.IndexOf('@') < 1 || email.LastIndexOf('.') < email.IndexOf('@') + 2)
        {
            loginStatusLabel.text = "Enter an email address for the new account. It is only used to reset a forgotten password.";
            return;
        }
        SetLoginBusy(true);
        // The legal version is fetched first, so the account records which terms were accepted. If
        // it cannot be fetched, version 0 is sent.
        account.GetLegal(legal =>
            account.Register(loginUserField.value, loginPasswordField.value, loginInviteField.value, email,
                legal != null ? legal.Version : 0, OnAuthFinished));
    }

    /// <summary>
    /// Shared ending for login and register. An error stays on the login panel. Success clears the
    /// password and the legal boxes, then returns to the browse panel with a visible list refresh.
    /// </summary>
    void OnAuthFinished(string error)
    {
        SetLoginBusy(false);
        if (error != null)
        {
            loginStatusLabel.text = error;
            return;
        }
        loginPasswordField.value = string.Empty;
        if (loginTermsToggle != null)
        {
            loginTermsToggle.value = false;
            loginPrivacyToggle.value = false;
        }
        ShowBrowsePanel();
        RefreshGameList(false);
    }

    /// <summary>
    /// Requests the open-game list for the selected server. Guests and players outside a party send
    /// no ticket. A party member sends a ticket for the party and host, fetched at most once per
    /// 300 seconds.
    /// </summary>
    void RefreshGameList(bool silent = false)
    {
        // Without a loaded server list there is no host to ask, so only the status may change.
        if (!servers.Loaded)
        {
            if (!silent)
            {
                SetStatus("Looking for servers...");
            }
            return;
        }
        if (!silent)
        {
            SetStatus("Loading games...");
        }
        // Any refresh, including a manual one, pushes the next background refresh three seconds
        // out.
        nextListRefreshAt = Time.realtimeSinceStartup + GameListRefreshSeconds;
        string party = social.InParty ? social.CurrentParty.code : string.Empty;
        if (!account.LoggedIn || party.Length == 0)
        {
            SendListRequest(string.Empty);
            return;
        }
        string host = DirectoryAddress();
        // The cached ticket is reused only for the same party code, the same host, and under 300
        // seconds of age.
        if (listTicket != null && listTicketParty == party && listTicketHost == host
            && Time.realtimeSinceStartup - listTicketAt < ListTicketReuseSeconds)
        {
            SendListRequest(listTicket);
            return;
        }
        // A refresh arriving while a ticket is being fetched sends nothing; the fetch's own
        // callback will send the request.
        if (fetchingListTicket)
        {
            return;
        }
        fetchingListTicket = true;
        account.GetTicket(host, (ticket, error) =>
        {
            fetchingListTicket = false;
            if (ticket != null)
            {
                listTicket = ticket;
                listTicketParty = party;
                listTicketHost = host;
                listTicketAt = Time.realtimeSinceStartup;
            }
            // A failed fetch caches nothing and still asks for the list, without a ticket.
            SendListRequest(ticket ?? string.Empty);
        });
    }

    void SendListRequest(string ticket)
    {
        directoryClient.RequestGameList(DirectoryAddress(), ticket, OnGameListReceived, OnDirectoryError);
    }

    /// <summary>
    /// True for a party member who is not its leader. Such a player cannot create or join games
    /// directly and follows the leader instead.
    /// </summary>
    bool PartyMemberNotLeader => social.InParty && !social.IsPartyLeader;

    /// <summary>
    /// Syncs the create row with account and party state. It is called on every social change and
    /// after each size or visibility click.
    /// </summary>
    void UpdateCreateRow()
    {
        if (createVisibilityButton == null)
        {
            return;
        }
        if (createSizeButton != null)
        {
            createSizeButton.text = string.Format("{0} v {1}", OnlineSettings.CreateTeamSize, OnlineSettings.CreateTeamSize);
        }
        // Only a logged-in party leader may choose party-only visibility. Anyone else is reset to
        // Public and the button is hidden.
        bool canPickVisibility = account.LoggedIn && social.InParty && social.IsPartyLeader;
        if (!canPickVisibility)
        {
            createPartyOnly = false;
        }
        createVisibilityButton.style.display = canPickVisibility ? DisplayStyle.Flex : DisplayStyle.None;
        createVisibilityButton.text = createPartyOnly ? "Party only" : "Public";
        createGameButton.SetEnabled(!PartyMemberNotLeader);
        createGameNameField.SetEnabled(!PartyMemberNotLeader);
    }

    /// <summary>
    /// Creates a game on the selected server and joins it on success. The game name defaults to
    /// "New Game" when the field is blank.
    /// </summary>
    void OnCreateGameClicked()
    {
        CancelQuickSearch();
        if (PartyMemberNotLeader)
        {
            SetStickyStatus("Your party leader picks the game -- you will join it automatically.", 5f);
            return;
        }
        string gameName = string.IsNullOrWhiteSpace(createGameNameField.value) ? "New Game" : createGameNameField.value.Trim();
        string address = DirectoryAddress();
        bool partyOnly = createPartyOnly && social.InParty && social.IsPartyLeader;
        int teamSize = OnlineSettings.CreateTeamSize;
        // An empty member array still counts as one player. A party of 3 with team size 2 is
        // refused, and the message asks for a "3 v 3" game.
        int partySize = social.InParty ? Mathf.Max(1, social.CurrentParty.members.Length) : 1;
        if (partySize > teamSize)
        {
            SetStickyStatus(string.Format("Your party of {0} needs a {1} v {2} game or bigger -- press the size button.",
                partySize, partySize, partySize), 6f);
            return;
        }
        SetStatus("Creating game...");
        // A guest, or any public game, is created without a ticket. Only a party-only game needs
        // one, since the server must know the party.
        if (!account.LoggedIn || !partyOnly)
        {
            directoryClient.CreateGame(address, gameName, teamSize,
                port => JoinMatch(address, port, gameName),
                message => OnCreateFailed(address, message));
            return;
        }
        account.GetTicket(address, (ticket, error) =>
        {
            if (ticket == null)
            {
                SetStickyStatus(error, 6f);
                return;
            }
            directoryClient.CreateGame(address, gameName, teamSize, partyOnly, ticket,
                port => JoinMatch(address, port, gameName),
                message => OnCreateFailed(address, message));
        });
    }

    /// <summary>
    /// Used for launches without the menu. A "-login=user:pass" argument logs in first, split at
    /// the first colon only, so the password may contain colons.
    /// </summary>
    public void AutoConnect(string directoryAddress, bool createGame, string gameName)
    {
        foreach (string argument in Environment.GetCommandLineArgs())
        {
            if (!argument.StartsWith("-login="))
            {
                continue;
            }
            string[] parts = argument.Substring("-login=".Length).Split(new char[] { ':' }, 2);
            // A -login argument with no colon stops the scan, and the connection goes ahead as a
            // guest.
            if (parts.Length != 2)
            {
                break;
            }
            // A failed login is only logged; the auto-connect still continues.
            account.Login(parts[0], parts[1], error =>
            {
                if (error != null)
                {
                    Debug.LogError("[OnlineLobbyController] -login failed: " + error);
                }
                AutoConnectAfterLogin(directoryAddress, createGame, gameName);
            });
            return;
        }
        AutoConnectAfterLogin(directoryAddress, createGame, gameName);
    }

    void AutoConnectAfterLogin(string directoryAddress, bool createGame, string gameName)
    {
        if (createGame)
        {
            // Joins the created game's port on the same directory.
            directoryClient.CreateGame(directoryAddress, gameName, DefaultPlayersPerTeam, port =>
                JoinMatch(directoryAddress, port), error =>
                Debug.LogError("[OnlineLobbyController] AutoConnect create failed: " + error));
            return;
        }
        AutoJoinFirstAvailable(directoryAddress);
    }

    // Joins the first open game, waiting for one if the directory holds none yet.
    void AutoJoinFirstAvailable(string directoryAddress)
    {
        directoryClient.RequestGameList(directoryAddress, games =>
        {
            if (games.Count > 0)
            {
                JoinMatch(directoryAddress, games[0].Port);
                return;
            }
            // Invoke cannot pass arguments, so the address is kept in a field for RetryAutoJoin.
            autoJoinRetryAddress = directoryAddress;
            Invoke(nameof(RetryAutoJoin), 1f);
        }, error =>
            Debug.LogError("[OnlineLobbyController] AutoConnect list failed: " + error));
    }

    void RetryAutoJoin()
    {
        AutoJoinFirstAvailable(autoJoinRetryAddress);
    }

    /// <summary>
    /// A server list replaces the cached games and is rendered with fromServer true, which lets it
    /// update the status line.
    /// </summary>
    void OnGameListReceived(List<MatchDirectoryClient.GameInfo> games)
    {
        lastGames = games;
        // The watch list rides the same refresh schedule. OnWatchListReceived repaints it.
        watchListWanted = true;
        RenderGameList(true);
    }

    /// <summary>
    /// The watch list only repaints; it never touches the status line.
    /// </summary>
    void OnWatchListReceived(List<MatchDirectoryClient.WatchInfo> games)
    {
        lastWatch = games;
        RenderGameList(false);
    }

    /// <summary>
    /// Rebuilds the scroll view from the cached lists. fromServer is true only for a fresh game
    /// list and allows the pending notice and the status line to be updated.
    /// </summary>
    void RenderGameList(bool fromServer)
    {
        // Only a game that can take the whole party is listed, so a full seat is never offered.
        if (gameListScroll == null)
        {
            return;
        }
        // The same party-size rule as creating: no party or an empty party counts as one.
        int partySize = social.InParty ? Mathf.Max(1, social.CurrentParty.members.Length) : 1;
        List<MatchDirectoryClient.GameInfo> fit = new List<MatchDirectoryClient.GameInfo>();
        foreach (MatchDirectoryClient.GameInfo game in lastGames)
        {
            // A party-only game is always kept, while a public game needs that many free seats on
            // one team. With a party of 3, a public game with 2 free seats is dropped.
            if (game.PartyOnly || game.MaxTeamFree >= partySize)
            {
                fit.Add(game);
            }
        }
        // The notice carried over from the last scene is held on screen for ten seconds, once.
        if (fromServer && pendingNotice != null)
        {
            SetStickyStatus(pendingNotice, 10f);
            pendingNotice = null;
        }
        // A status held by SetStickyStatus is not overwritten until its time is up. An empty
        // string clears the label when there are games to show.
        if (fromServer && Time.realtimeSinceStartup >= statusHoldUntil)
        {
            SetStatus(lastGames.Count == 0 ? "No open games."
                : fit.Count == 0 ? string.Format("No open game has room for a party of {0}.", partySize) : string.Empty);
        }
        // The signature covers everything the rows display. The follower flag is included because
        // it enables or disables the Join buttons.
        StringBuilder signature = new StringBuilder().Append(partySize).Append(PartyMemberNotLeader ? 'f' : 'l').Append('#');
        foreach (MatchDirectoryClient.GameInfo row in fit)
        {
            signature.Append(row.GameId).Append(':').Append(row.DisplayName).Append(':').Append(row.CurrentPlayers).Append(':').Append(row.Port).Append(row.PartyOnly ? 'P' : 'o').Append('|');
        }
        signature.Append('|');
        foreach (MatchDirectoryClient.WatchInfo row in lastWatch)
        {
            // Play time is counted in 30-second steps, so a running clock repaints the list at
            // most twice a minute. 35 s and 59 s both give step 1.
            signature.Append(row.GameId).Append(':').Append(row.SecondsPlayed / 30).Append(':').Append(row.Players).Append(':').Append(row.Spectators).Append(row.SpectatorsFull ? 'F' : 'o').Append(',');
        }

        // Skipped when nothing changed and the view has content, so a Join button is not rebuilt
        // under the pointer. An empty view is always rebuilt.
        if (signature.ToString() == lastGameListSignature && gameListScroll.childCount > 0)
        {
            return;
        }
        lastGameListSignature = signature.ToString();
        gameListScroll.Clear();
        // With nothing that fits, a hint that depends on whether any game exists at all replaces
        // the rows. The games in progress are still listed.
        if (fit.Count == 0)
        {
            Label emptyLabel = new Label(lastGames.Count == 0 ? "No open games -- create one below."
                : string.Format("No open game has room for your party of {0} -- create one below.", partySize));
            emptyLabel.AddToClassList("game-list-empty-label");
            gameListScroll.Add(emptyLabel);
            AddWatchRows();
            return;
        }

        foreach (MatchDirectoryClient.GameInfo game in fit)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("game-list-row");

            Label nameLabel = new Label(game.PartyOnly ? game.DisplayName + "   (your party)" : game.DisplayName);
            nameLabel.AddToClassList("game-list-row-name");
            row.Add(nameLabel);

            // Capacity is both teams. 4 players in a 3-per-team game shows "4/6".
            Label playersLabel = new Label(string.Format("{0}/{1}", game.CurrentPlayers, game.PlayersPerTeam * 2));
            playersLabel.AddToClassList("game-list-row-count");
            row.Add(playersLabel);

            // Each click handler captures its own game.
            Button joinButton = new Button(() => OnJoinListedGame(game)) { text = "Join" };
            joinButton.AddToClassList("main-menu-button");
            joinButton.AddToClassList("game-list-row-join");
            // Followers see the Join buttons but cannot press them.
            joinButton.SetEnabled(!PartyMemberNotLeader);
            row.Add(joinButton);

            gameListScroll.Add(row);
        }
        AddWatchRows();
    }

    // Games on the server that are still being played, below the ones people can join.
    void AddWatchRows()
    {
        if (lastWatch.Count == 0)
        {
            return;
        }
        Label header = new Label("In progress");
        header.AddToClassList("game-list-section");
        gameListScroll.Add(header);
        foreach (MatchDirectoryClient.WatchInfo row in lastWatch)
        {
            MatchDirectoryClient.WatchInfo game = row;
            VisualElement rowElement = new VisualElement();
            rowElement.AddToClassList("game-list-row");

            // The name shows the format and elapsed time. 125 seconds played reads "2:05".
            Label nameLabel = new Label(string.Format("{0}   {1}v{2}  -  {3}:{4:00}", game.DisplayName,
                game.PlayersPerTeam, game.PlayersPerTeam, game.SecondsPlayed / 60, game.SecondsPlayed % 60));
            nameLabel.AddToClassList("game-list-row-name");
            rowElement.Add(nameLabel);

            // A delayed spectator feed shows its lag in seconds; no delay shows "Live".
            Label behindLabel = new Label(game.DelaySeconds > 0 ? game.DelaySeconds + " s behind" : "Live");
            behindLabel.AddToClassList("game-list-tag");
            behindLabel.AddToClassList(game.DelaySeconds > 0 ? "game-list-tag-delay" : "game-list-tag-live");
            rowElement.Add(behindLabel);

            Label countLabel = new Label(game.Spectators > 0 ? game.Spectators + " watching" : string.Empty);
            countLabel.AddToClassList("game-list-row-count");
            countLabel.style.width = 84f;
            rowElement.Add(countLabel);

            MatchDirectoryClient.WatchInfo listed = game;
            // A full game keeps its row but the button reads "Full" and is disabled.
            Button watchButton = new Button(() => WatchListedGame(listed)) { text = game.SpectatorsFull ? "Full" : "Watch" };
            watchButton.AddToClassList("main-menu-button");
            watchButton.AddToClassList("game-list-row-join");
            watchButton.SetEnabled(!game.SpectatorsFull);
            rowElement.Add(watchButton);

            gameListScroll.Add(rowElement);
        }
    }

    /// <summary>
    /// Cancels any quick-match search before watching, like the join path.
    /// </summary>
    void WatchListedGame(MatchDirectoryClient.WatchInfo game)
    {
        CancelQuickSearch();
        WatchMatch(DirectoryAddress(), game.Port, game.DelaySeconds, game.DisplayName);
    }

    // A friend's own Watching card. The list it answers from was already in reach, so a match that just ended or a
    // spectator seat that has filled is said plainly instead of waved through to a join that would then be refused.
    void WatchFriend(int accountId, string name)
    {
        foreach (MatchDirectoryClient.WatchInfo row in lastWatch)
        {
            if (row.HasAccount(accountId))
            {
                if (row.SpectatorsFull)
                {
                    SetStickyStatus(name + "'s game already has all the spectators it can take.", 6f);
                    return;
                }
                WatchMatch(DirectoryAddress(), row.Port, row.DelaySeconds, name + "'s game");
                return;
            }
        }
        // When the friend is not found, the next Update is made to refetch the list, and with it
        // the watch list, right away, so a second try can succeed.
        watchListWanted = true;
        nextListRefreshAt = 0f;
        SetStickyStatus("Can't find " + name + "'s game on this server. It may be on another server, or it has just ended.", 7f);
    }

    /// <summary>
    /// The spectator counterpart of JoinMatch. It uses the same joinInProgress guard and records
    /// the server for the match session before connecting.
    /// </summary>
    void WatchMatch(string address, int port, int delaySeconds, string gameName)
    {
        if (joinInProgress)
        {
            return;
        }
        joinInProgress = true;
        socialPanel.ShowInfo("Joining " + gameName + " as a spectator...", 8f);
        MatchSession.OnlineDirectoryAddress = address;
        MatchSession.OnlineServerName = ServerNameFor(address);
        // Same rule as a player game: a logged-in watcher who fails to get a ticket is not let in as a guest.
        if (!account.LoggedIn)
        {
            ConnectToWatch(address, port, string.Empty, delaySeconds);
            return;
        }
        SetStatus("Joining...");
        account.GetTicket(address, (ticket, error) =>
        {
            if (ticket == null)
            {
                joinInProgress = false;
                SetStickyStatus(error + " The spectator join was cancelled.", 8f);
                return;
            }
            ConnectToWatch(address, port, ticket, delaySeconds);
        });
    }

    /// <summary>
    /// Hides the menu root and hands the connection to the lockstep client. The port is narrowed to
    /// ushort.
    /// </summary>
    void ConnectToWatch(string address, int port, string ticket, int delaySeconds)
    {
        if (mainMenuRootElement != null)
        {
            mainMenuRootElement.style.display = DisplayStyle.None;
        }
        lockstepClient.ConnectToWatch(address, (ushort)port, ticket, delaySeconds, instanceTag);
    }

    /// <summary>
    /// The followers' guard is repeated here, since the button state and the click can disagree.
    /// </summary>
    void OnJoinListedGame(MatchDirectoryClient.GameInfo game)
    {
        CancelQuickSearch();
        if (PartyMemberNotLeader)
        {
            SetStickyStatus("Your party leader picks the game -- you will join it automatically.", 5f);
            return;
        }
        JoinMatch(DirectoryAddress(), game.Port, game.DisplayName);
    }

    /// <summary>
    /// The single join path for listed games, created games, followed leaders and quick matches. It
    /// records the server for the match session, then connects: a guest with no ticket, a logged-in
    /// player only after a ticket arrives.
    /// </summary>
    void JoinMatch(string address, int port, string gameName = "", bool followingLeader = false, string note = null, string quickMatchId = null)
    {
        // A second join while one is running is dropped silently.
        if (joinInProgress)
        {
            return;
        }
        joinInProgress = true;
        socialPanel.ShowInfo(note ?? "Joining game...", 8f);
        MatchSession.OnlineDirectoryAddress = address;
        MatchSession.OnlineServerName = ServerNameFor(address);

        if (!account.LoggedIn)
        {
            ConnectToMatch(address, port, string.Empty);
            return;
        }

        SetStatus("Joining...");
        account.GetTicket(address, (ticket, error) =>
        {
            if (ticket == null)
            {
                joinInProgress = false;
                // Let the next card try again, otherwise a transient refusal strands the party on it.
                if (quickMatchId != null)
                {
                    // Clearing the static id lets TryJoinQuickMatchGame accept the same match id
                    // again.
                    lastQuickMatchId = string.Empty;
                }
                SetStickyStatus(error + " Joining as a guest instead would lose your stats, so the join was cancelled.", 8f);
                return;
            }
            // A party follower steers with the card; leadership belongs to whoever made the game.
            if (!followingLeader && social.IsPartyLeader)
            {
                social.AnnounceGame(address, port, gameName);
            }
            ConnectToMatch(address, port, ticket);
        });
    }

    /// <summary>
    /// The ticket is set before Connect so the connection uses it. Guests pass an empty string.
    /// </summary>
    void ConnectToMatch(string address, int port, string ticket)
    {
        if (mainMenuRootElement != null)
        {
            mainMenuRootElement.style.display = DisplayStyle.None;
        }
        lockstepClient.AuthTicket = ticket;
        lockstepClient.Connect(address, false, instanceTag, (ushort)port);
    }

    /// <summary>
    /// While a quick match is found or starting, the background list refresh and watch-list
    /// requests pause.
    /// </summary>
    bool QuickMatchSettingUp =>
        social != null && (social.Queue.state == "found" || social.Queue.state == "starting");

    /// <summary>
    /// Leaves the matchmaking queue only while it is still searching. A match already found is left
    /// alone.
    /// </summary>
    public void CancelQuickSearch()
    {
        if (social != null && social.Queue.state == "searching")
        {
            social.QueueLeave(null);
        }
    }

    /// <summary>
    /// Creates the game for a quick match. It returns false only when a join or directory request
    /// is busy, so the caller can ask again; every other case returns true. An empty id, the same
    /// id already being created, or a client already seated ends it early.
    /// </summary>
    public bool TryCreateQuickMatchGame(string matchId)
    {
        if (string.IsNullOrEmpty(matchId) || creatingQuickMatchId == matchId)
        {
            return true;
        }
        if (joinInProgress || directoryClient.IsBusy)
        {
            return false;
        }
        if (lockstepClient != null && lockstepClient.PlayerId != 255)
        {
            return true;
        }
        // Recorded before the async ticket request, so repeat calls for this id return at once.
        // Both failure paths clear it for a retry.
        creatingQuickMatchId = matchId;
        string address = QuickMatchAddress();
        SetStatus("Opening your Ranked Match...");
        account.GetTicket(address, (ticket, error) =>
        {
            if (ticket == null)
            {
                creatingQuickMatchId = string.Empty;
                SetStickyStatus(error, 6f);
                return;
            }
            directoryClient.CreateQueueGame(address, ticket, port =>
            {
                // The new port is announced to the queue first, then joined through the same
                // deduplicated path the other players use.
                social.QueueAnnounceGame(address, port, null);
                TryJoinQuickMatchGame(matchId, address, port);
            }, message =>
            {
                creatingQuickMatchId = string.Empty;
                SetStickyStatus(message, 6f);
            });
        });
        return true;
    }

    /// <summary>
    /// Joins a quick match's game at most once per match id. Nothing happens if a join is running
    /// or the client is already seated, and an empty address falls back to the quick-match server.
    /// </summary>
    public void TryJoinQuickMatchGame(string matchId, string address, int port)
    {
        if (string.IsNullOrEmpty(matchId) || lastQuickMatchId == matchId || joinInProgress)
        {
            return;
        }
        if (lockstepClient != null && lockstepClient.PlayerId != 255)
        {
            return;
        }
        // Recorded before joining, so repeated queue updates for the same match do not start more
        // joins.
        lastQuickMatchId = matchId;
        if (string.IsNullOrEmpty(address))
        {
            address = QuickMatchAddress();
        }
        JoinMatch(address, port, "Quick Match", followingLeader: true, note: "Joining your Ranked Match...", quickMatchId: matchId);
    }

    /// <summary>
    /// When the queue still says "joining" for the match this client joined, but the client is
    /// neither joining nor seated, the queue entry is left. Leave calls are spaced at least three
    /// seconds apart.
    /// </summary>
    void ForgetFinishedQuickMatch()
    {
        if (social == null || social.Queue.state != "joining" || social.Queue.match_id != lastQuickMatchId)
        {
            return;
        }
        if (joinInProgress || (lockstepClient != null && lockstepClient.PlayerId != 255))
        {
            return;
        }
        if (Time.realtimeSinceStartup < nextForgetCheckAt)
        {
            return;
        }
        nextForgetCheckAt = Time.realtimeSinceStartup + 3f;
        social.QueueLeave(null);
    }

    // The server that has been selected.
    string DirectoryAddress()
    {
        return servers.SelectedHost;
    }

    /// <summary>
    /// Display name for a host, matched case-insensitively against the browser's rows. The fixed
    /// host gets a fixed name, and any other unknown host is shown as its address.
    /// </summary>
    string ServerNameFor(string address)
    {
        foreach (ServerBrowser.Row row in servers.Rows)
        {
            if (string.Equals(row.Info.host, address, StringComparison.OrdinalIgnoreCase))
            {
                return row.Info.name;
            }
        }
        return string.Equals(address, "lobby.example", StringComparison.OrdinalIgnoreCase)
            ? "Official server" : address;
    }

    // The quick-match server: the official one on the account server's list.
    string QuickMatchAddress()
    {
        ServerBrowser.Row official = servers.Rows.Find(r => r.Info.official);
        return official != null ? official.Info.host : "lobby.example";
    }

    // A full server is reported to the browser; any other refusal is read out as it was said.
    void OnCreateFailed(string address, string message)
    {
        // Only this exact message counts as a full server; any other wording goes to the general
        // error path.
        if (message != "The server is full -- try again in a minute.")
        {
            OnDirectoryError(message);
            return;
        }
        string serverName = ServerNameFor(address);
        // Auto is read before the failure is reported, and it picks which advice is shown.
        bool auto = servers.Auto;
        servers.ReportFull(address);
        SetStickyStatus(auto
            ? serverName + " is full. Switched to the next best server -- press Create again."
            : serverName + " is full. Waiting for room on it, or press Change to pick another server.", 8f);
    }

    /// <summary>
    /// Every directory error is held on the status line for six seconds.
    /// </summary>
    void OnDirectoryError(string message)
    {
        SetStickyStatus(message, 6f);
    }

    /// <summary>
    /// Writes the status and holds it for the given seconds. Only the list-driven status in
    /// RenderGameList respects the hold; direct SetStatus calls still overwrite it.
    /// </summary>
    void SetStickyStatus(string message, float seconds)
    {
        SetStatus(message);
        statusHoldUntil = Time.realtimeSinceStartup + seconds;
    }

    /// <summary>
    /// Any party or queue change refreshes the create row and the rendered list. After that, a
    /// leader may clear an old announcement and a follower tries to follow.
    /// </summary>
    void OnSocialChanged()
    {
        UpdateCreateRow();
        RenderGameList(false);
        SocialClient.Party party = social.CurrentParty;
        if (party == null)
        {
            return;
        }

        // A leader who is not in a game clears an announcement left over from an earlier one, once.
        if (social.IsPartyLeader)
        {
            // Runs only when the leader has an announced game but is not joining or seated. The
            // announcement is therefore left over, and it is cleared once.
            if (party.game != null && party.game.port > 0 && !clearedStaleAnnouncement && !joinInProgress
                && (lockstepClient == null || lockstepClient.PlayerId == 255))
            {
                clearedStaleAnnouncement = true;
                social.ClearAnnouncedGame();
            }
            return;
        }

        // The follow path has its own stamp and age checks.
        TryFollowLeader(automatic: true);
    }

    // The button that catches up after arriving. Deliberately the same path the automatic follow uses, so
    // it is not a second route into a game with its own holes in it.
    public void FollowPartyGame()
    {
        TryFollowLeader(automatic: false);
    }

    /// <summary>
    /// Joins the game the party leader announced. Both the automatic poll and the button use this
    /// path, which needs a logged-in follower who is not joining or seated.
    /// </summary>
    void TryFollowLeader(bool automatic)
    {
        SocialClient.Party party = social.CurrentParty;
        if (party == null || social.IsPartyLeader || party.game == null || party.game.port <= 0)
        {
            return;
        }
        if (joinInProgress || !account.LoggedIn || (lockstepClient != null && lockstepClient.PlayerId != 255))
        {
            return;
        }
        // The card the leader announced once and left behind answers for a game that has since ended too,
        // and walking a player into one of those is worse than not offering. Each announcement is followed
        // once; the button gets one try.
        if (automatic)
        {
            // Automatic follows skip an announcement already followed, one older than 120 seconds
            // by the server's clock, and any time the menu is hidden. Stamp 1000 at server time
            // 1150 is 150 seconds old and is skipped. The button bypasses these three checks.
            if (party.game.stamp == lastFollowedStamp)
            {
                return;
            }
            if (social.ServerNow - party.game.stamp > StaleAnnouncementSeconds)
            {
                return;
            }
            if (!MenusVisible)
            {
                return;
            }
        }
        // The stamp is recorded before joining, so a failed join is not retried automatically for
        // the same announcement.
        lastFollowedStamp = party.game.stamp;
        SetStickyStatus("Joining " + party.leader + "'s game...", 6f);
        // Passes followingLeader, so JoinMatch does not announce this game as the follower's own.
        JoinMatch(party.game.address, party.game.port, party.game.name, followingLeader: true,
            note: "Joining " + party.leader + "'s game...");
    }

    /// <summary>
    /// Does nothing until the HUD has been bound.
    /// </summary>
    void SetStatus(string message)
    {
        if (browseStatusLabel != null)
        {
            browseStatusLabel.text = message;
        }
    }
}
