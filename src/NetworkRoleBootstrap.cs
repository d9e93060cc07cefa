using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Decides whether this instance runs as the lockstep server or as a lockstep client.
///
/// In player builds we host by default. In the Editor we host only when forceHostInEditor
/// is set.
///
/// Command-line overrides (any order):
///   -host                       force the server role
///   -client                     force the client role
///   -noMenu                     skip the Host/Join menu
///   -selfplay                   self-play mode (implies -noMenu)
///   -serverip=<address>         address a client should connect to (default 127.0.0.1)
///   -teamSize N / -teamSize=N   per-team head count, clamped to 1..3
///   -directory=<address>        connect through the online lobby
///   -logfile <tag>              instance tag passed to the client
/// </summary>
public class NetworkRoleBootstrap : MonoBehaviour
{
    [SerializeField] LockstepServer lockstepServer;
    [SerializeField] LockstepClient lockstepClient;

    [SerializeField] bool forceHostInEditor = false;

    [SerializeField] bool showMenuInEditor = false;

    /// <summary>When true, the Host/Join menu is hidden and the match starts automatically.</summary>
    bool noMenu = false;

    /// <summary>Self-play flag. Implies noMenu.</summary>
    bool selfPlay = false;

    /// <summary>Override of the per-team head count. 0 means "use the LockstepServer value".
    /// Set with <c>-teamSize N</c> or <c>-teamSize=N</c> on the command line. Clamped to 1..3.</summary>
    int playersPerTeamOverride = 0;

    public bool ShowMenuInEditor => showMenuInEditor;

    // UI Toolkit state
    PanelRenderer hudPanelRenderer;
    VisualElement menuRootElement;
    TextField serverIpField;
    Button hostButton;
    Button joinButton;

    void Awake()
    {
        // Default role before argument parsing: player builds host, the Editor becomes a client
        // unless forceHostInEditor is set. A later -host or -client overrides this.
        bool wantHost = !Application.isEditor || forceHostInEditor;
        string serverAddress = "127.0.0.1";
        string directoryAddress = null; // -directory=<address> -> connect via the online lobby

        var args = System.Environment.GetCommandLineArgs();
        // Arguments are read in order, so when a flag repeats, the last one wins (for example
        // "-host -client" gives a client).
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-host") { wantHost = true; }
            else if (args[i] == "-client") { wantHost = false; }
            else if (args[i] == "-noMenu") { noMenu = true; }
            else if (args[i] == "-selfplay") { selfPlay = true; }
            else if (args[i].StartsWith("-serverip=")) { serverAddress = args[i].Substring("-serverip=".Length); }
            else if (args[i] == "-teamSize" && i + 1 < args.Length && int.TryParse(args[i + 1], out var teamSizeArg))
            {
                // Out-of-range sizes are clamped rather than rejected: 0 becomes 1 and 5 becomes
                // 3.
                playersPerTeamOverride = Mathf.Clamp(teamSizeArg, 1, 3);
            }
            else if (args[i].StartsWith("-teamSize=") && int.TryParse(args[i].Substring("-teamSize=".Length), out var teamSizeEq))
            {
                playersPerTeamOverride = Mathf.Clamp(teamSizeEq, 1, 3);
            }
            else if (args[i].StartsWith("-directory=")) { directoryAddress = args[i].Substring("-directory=".Length); }
            else if (args[i] == "-logfile" && i + 1 < args.Length)
            {
                instanceTag = args[i + 1];
            }
        }

        // Editor: skip the Host/Join UI unless showMenuInEditor is set.
        if (Application.isEditor && !showMenuInEditor)
        {
            noMenu = true;
        }

        if (selfPlay)
        {
            noMenu = true;
        }

        // Returning from a match always shows the menu, except in self-play.
        if (MatchSession.ReturnedToMenu && !selfPlay)
        {
            noMenu = false;
        }

        if (!noMenu)
        {
            // The Host/Join menu drives the start from here on.
            return;
        }

        // Self-play returns before any start call, so this component starts neither server nor
        // client for it; the start must come from elsewhere.
        if (selfPlay)
        {
            return;
        }
        else if (directoryAddress != null)
        {
            StartOnlineAutoConnect(wantHost, directoryAddress);
            return;
        }
        else
        {
            StartMatch(wantHost, serverAddress);
        }
    }

    /// <summary>
    /// Hands a "-directory=" launch off to the OnlineLobbyController.
    /// </summary>
    void StartOnlineAutoConnect(bool createGame, string directoryAddress)
    {
        var onlineLobby = FindAnyObjectByType<OnlineLobbyController>();
        if (onlineLobby == null)
        {
            Debug.LogError("[NetworkRoleBootstrap] -directory= was given but no OnlineLobbyController found in the scene -- can't auto-connect.");
            return;
        }
        onlineLobby.AutoConnect(directoryAddress, createGame, "AutoTest");
    }

    void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer == null)
        {
            // With noMenu set, a missing panel is harmless because nothing needs to render, so the
            // error is only logged when the menu is expected.
            if (!noMenu) Debug.LogError("[NetworkRoleBootstrap] No PanelRenderer found in the scene -- see Assets/UI/Hud.uxml. The Host/Join menu will not render or be clickable.");
            return;
        }
        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    void OnDisable()
    {
        if (hudPanelRenderer != null) hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
    }

    int hudPanelVersion = -1;

    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // Skip a repeated reload of the same panel version.
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;

        menuRootElement = root.Q<VisualElement>("MainMenuRoot");
        // noMenu is final once Awake has run, so a hidden menu never gets its buttons wired.
        if (noMenu)
        {
            menuRootElement.style.display = DisplayStyle.None;
            return;
        }

        serverIpField = root.Q<TextField>("ServerIpField");
        hostButton = root.Q<Button>("HostButton");
        joinButton = root.Q<Button>("JoinButton");

        hostButton.clicked += OnHostClicked;
        joinButton.clicked += OnJoinClicked;
    }

    void OnHostClicked()
    {
        HideMenu();
        StartMatch(true, "127.0.0.1");
    }

    void OnJoinClicked()
    {
        // An empty or whitespace-only field falls back to loopback; any other input is trimmed but
        // not validated.
        var serverIp = string.IsNullOrWhiteSpace(serverIpField.value) ? "127.0.0.1" : serverIpField.value.Trim();
        HideMenu();
        StartMatch(false, serverIp);
    }

    void HideMenu()
    {
        if (menuRootElement != null) menuRootElement.style.display = DisplayStyle.None;
    }

    void StartMatch(bool isHost, string serverAddress)
    {
        // Clearing the online fields marks this session as a direct-IP match, not a lobby one.
        MatchSession.OnlineServerName = null;
        MatchSession.OnlineDirectoryAddress = null;
        MatchSession.HostedAddress = isHost ? LocalAddresses.Summary(2) : null;

        if (isHost)
        {
            // An override of 0 means none was given, so the server keeps its own configured team
            // size.
            if (playersPerTeamOverride > 0)
            {
                lockstepServer.Configure(playersPerTeamOverride);
            }
            lockstepServer.StartServer(7777);
            // Host always talks to itself on loopback.
            serverAddress = "127.0.0.1";
        }

        // The host also connects as a client, with its own flag and instance tag, on the same
        // fixed port the server listens on.
        lockstepClient.Connect(serverAddress, isHost, instanceTag, 7777);
    }

    string instanceTag = "default";
}
