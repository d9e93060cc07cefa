/*
 * Drives the ladder panel inside the HUD's UI Toolkit tree. Elements are looked up and buttons
 * wired each time the HUD panel reloads, and Open, ShowMode and Close switch between this panel
 * and the lobby's browse panel. Each tab change clears the list, shows a loading line and asks the
 * AccountClient for that mode's ladder asynchronously; a request counter ensures only the newest
 * reply is drawn. The player's own line comes from already fetched stats and is redrawn when fresh
 * stats arrive while the panel is still shown.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The leaderboard: the top of the 1v1, 2v2 or 3v3 ladder, and a line telling the player,
/// in words, where they stand. The panel replaces the lobby list rather than stacking over it, so
/// the lobby controller is asked to step back first.</summary>
public class LadderPanelController : MonoBehaviour
{
    private AccountClient account;
    private OnlineLobbyController lobby;
    private PanelRenderer hudPanelRenderer;
    /// <summary>
    /// Version of the HUD tree last bound; a reload carrying the same version is ignored, so click
    /// handlers are not attached twice to the same buttons.
    /// </summary>
    private int hudPanelVersion = -1;

    private VisualElement panel;
    private ScrollView scroll;
    private Label meLabel;
    private Label statusLabel;
    private readonly Button[] tabs = new Button[3];
    private Button backButton;
    /// <summary>
    /// Ladder mode from 1 to 3, shown as 1v1 to 3v3; it survives Close, so Open reopens the last
    /// mode.
    /// </summary>
    private int mode = 1;
    /// <summary>
    /// Incremented for each ladder request; a callback whose captured id no longer matches is stale
    /// and is dropped.
    /// </summary>
    private int requestId;

    void Awake()
    {
        account = GetComponent<AccountClient>();
        lobby = GetComponent<OnlineLobbyController>();
    }

    void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer != null)
            hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    void OnDisable()
    {
        if (hudPanelRenderer != null)
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
    }

    private void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        if (version == hudPanelVersion) return;
        hudPanelVersion = version;

        panel = root.Q<VisualElement>("LadderPanel");
        scroll = root.Q<ScrollView>("LadderScroll");
        meLabel = root.Q<Label>("LadderMeLabel");
        statusLabel = root.Q<Label>("LadderStatusLabel");
        tabs[0] = root.Q<Button>("LadderTab1");
        tabs[1] = root.Q<Button>("LadderTab2");
        tabs[2] = root.Q<Button>("LadderTab3");
        backButton = root.Q<Button>("LadderBackButton");
        // Without the panel the buttons stay unwired, and Open returns early.
        if (panel == null) return;

        for (int i = 0; i < 3; i++)
        {
            // Copied into a fresh local each iteration so every lambda captures its own mode
            // instead of the shared loop variable.
            int selected = i + 1;
            tabs[i].clicked += () => ShowMode(selected);
        }
        backButton.clicked += Close;
    }

    /// <summary>Open it, on whichever mode it was last looking at.</summary>
    public void Open()
    {
        if (panel == null) return;
        lobby.HideBrowsePanel();
        panel.style.display = DisplayStyle.Flex;
        // Refresh the player's own rank once the stats arrive, if the panel is still open.
        if (account.LoggedIn)
        {
            account.GetStats(_ =>
            {
                if (panel != null && panel.style.display.value == DisplayStyle.Flex) DrawMe();
            });
        }
        ShowMode(mode);
    }

    private void Close()
    {
        panel.style.display = DisplayStyle.None;
        lobby.ShowBrowsePanel();
    }

    private void ShowMode(int selected)
    {
        mode = selected;
        for (int i = 0; i < 3; i++)
            if (tabs[i] != null)
            {
                if (i + 1 == mode) tabs[i].AddToClassList("ladder-tab-on");
                else tabs[i].RemoveFromClassList("ladder-tab-on");
            }

        // Old rows are cleared at once so the previous mode's list doesn't show while the new one
        // loads.
        scroll.Clear();
        statusLabel.text = "Loading the ladder...";
        DrawMe();

        // E.g. clicking 2v2 then 3v3 quickly sends requests 5 and 6; if 5 answers last, its
        // thisRequest 5 differs from requestId 6 and it is ignored.
        int thisRequest = ++requestId;
        account.GetLadder(mode, players =>
        {
            if (thisRequest != requestId || panel == null) return;
            DrawLadder(players);
        });
    }

    /// <summary>Your own rank for the shown mode, as far as the stats already say.</summary>
    private void DrawMe()
    {
        if (meLabel == null) return;
        if (!account.LoggedIn) { meLabel.text = "Log in to get a rank."; return; }

        // Reads this mode's rank from the last fetched stats without a new request; a null rank
        // leaves the line blank.
        AccountClient.RankInfo rank = RankStyle.For(account.LastStats, mode);
        meLabel.text = rank == null
            ? string.Empty
            : $"Your {mode}v{mode} rank:  {RankStyle.Rich(rank)}";
    }

    private void DrawLadder(AccountClient.RankInfo[] players)
    {
        scroll.Clear();
        // A null array means the request failed, unlike an empty array, which means nobody is
        // ranked yet.
        if (players == null)
        {
            statusLabel.text = "Can't reach the account server.";
            return;
        }

        statusLabel.text = players.Length == 0
            ? $"Nobody is ranked in {mode}v{mode} yet. Play your 5 placement games to be the first."
            : string.Empty;

        foreach (AccountClient.RankInfo p in players)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("ladder-row");
            // Your own name is highlighted.
            if (account.LoggedIn && p.name == account.Username) row.AddToClassList("ladder-row-me");

            Label pos = new Label(p.pos.ToString());
            pos.AddToClassList("ladder-pos");

            VisualElement badge = new VisualElement();
            badge.AddToClassList("ladder-badge");
            RankStyle.ApplyBadge(badge, p);

            Label name = new Label(p.name);
            name.AddToClassList("ladder-name");
            Label rank = new Label(RankStyle.Rich(p));
            rank.AddToClassList("ladder-rank");
            // The record reads as wins-losses, e.g. 12-7.
            Label record = new Label($"{p.wins}-{p.losses}");
            record.AddToClassList("ladder-record");

            row.Add(pos);
            row.Add(badge);
            row.Add(name);
            row.Add(rank);
            row.Add(record);
            scroll.Add(row);
        }
    }
}
