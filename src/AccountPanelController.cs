/*
 * Binds the profile panel's elements from the HUD document whenever the renderer reloads it, then
 * shows that panel in place of the lobby's browse list when Open is called. Open draws the last
 * cached stats at once and asks AccountClient for fresh ones, and a request counter discards
 * replies that arrive after the panel was closed or reopened. Logout and account deletion go
 * through AccountClient, whose own code clears the saved session, and both end by closing the
 * panel so the lobby list returns. Deletion is a two-step flow: a hidden box must be opened and
 * filled before the request is sent.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The player's profile (ProfilePanel): the record, the rank and badge in each match
/// length, which badge others see, and the account's own buttons -- log out, and delete the
/// account after typing its name and password. Like the ladder, the panel replaces the lobby list
/// rather than stacking over it, and Back returns to it.</summary>
public class AccountPanelController : MonoBehaviour
{
    private AccountClient account;
    private SocialClient social;
    private OnlineLobbyController lobby;
    private PanelRenderer hudPanelRenderer;
    /// <summary>-1 until a document is bound; each reload version is bound exactly once.</summary>
    private int hudPanelVersion = -1;

    private VisualElement panel;
    private Label nameLabel;
    private Label statsLabel;
    private VisualElement ranksElement;
    private Label statusLabel;
    private Button logoutButton;
    private Button deleteButton;
    private VisualElement deleteBox;
    private TextField deleteNameField;
    private TextField deletePasswordField;
    private Button deleteConfirmButton;
    private Button deleteCancelButton;
    private Button backButton;
    /// <summary>Bumped on every open, so stats that arrive for an earlier opening are dropped.</summary>
    private int requestId;
    private bool deleting;

    void Awake()
    {
        // The client, social and lobby components are taken from this same GameObject; Open and
        // Close use account and lobby without a null check, so both must be present.
        account = GetComponent<AccountClient>();
        social = GetComponent<SocialClient>();
        lobby = GetComponent<OnlineLobbyController>();
    }

    void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer != null)
        {
            // Registration here is paired with unregistration in OnDisable, so a disabled
            // controller gets no reload callbacks.
            hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
        }
    }

    void OnDisable()
    {
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
    }

    private void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // A repeated call for the version already bound is skipped, so the lookups and click
        // handlers below run once per document version.
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;

        panel = root.Q<VisualElement>("ProfilePanel");
        nameLabel = root.Q<Label>("ProfileNameLabel");
        statsLabel = root.Q<Label>("ProfileStatsLabel");
        ranksElement = root.Q<VisualElement>("ProfileRanks");
        statusLabel = root.Q<Label>("ProfileStatusLabel");
        logoutButton = root.Q<Button>("ProfileLogoutButton");
        deleteButton = root.Q<Button>("ProfileDeleteButton");
        deleteBox = root.Q<VisualElement>("ProfileDeleteBox");
        deleteNameField = root.Q<TextField>("ProfileDeleteNameField");
        deletePasswordField = root.Q<TextField>("ProfileDeletePasswordField");
        deleteConfirmButton = root.Q<Button>("ProfileDeleteConfirmButton");
        deleteCancelButton = root.Q<Button>("ProfileDeleteCancelButton");
        backButton = root.Q<Button>("ProfileBackButton");
        // Without the panel, or with a panel missing its parts, Open stays a no-op.
        if (panel == null || nameLabel == null || statsLabel == null || ranksElement == null || statusLabel == null
            || logoutButton == null || deleteButton == null || deleteBox == null || deleteNameField == null
            || deletePasswordField == null || deleteConfirmButton == null || deleteCancelButton == null || backButton == null)
        {
            Debug.LogWarning("[AccountPanelController] The profile panel is missing from the HUD document; Profile is off.");
            // Clearing panel makes Open, Close and IsOpen treat the profile as absent.
            panel = null;
            return;
        }

        deleteNameField.label = "Username";
        deletePasswordField.label = "Password";
        deletePasswordField.isPasswordField = true;
        deletePasswordField.maskChar = '*';
        logoutButton.clicked += OnLogout;
        deleteButton.clicked += () => ShowDeleteBox(true);
        deleteCancelButton.clicked += () => ShowDeleteBox(false);
        deleteConfirmButton.clicked += OnDeleteConfirmed;
        backButton.clicked += Close;
    }

    /// <summary>True while the profile is on screen.</summary>
    public bool IsOpen => panel != null && panel.style.display.value == DisplayStyle.Flex;

    /// <summary>Shows the profile in place of the lobby list and fetches fresh stats.</summary>
    public void Open()
    {
        if (panel == null)
        {
            return;
        }
        // Checked before hiding the browse list, so a click with no session never leaves the
        // player without a list.
        if (!account.LoggedIn)
        {
            // The Profile button only shows while signed in; a stale click goes back to the list.
            lobby.ShowBrowsePanel();
            return;
        }
        lobby.HideBrowsePanel();
        panel.style.display = DisplayStyle.Flex;
        ShowDeleteBox(false);
        SetStatus(string.Empty);
        nameLabel.text = account.Username ?? string.Empty;
        // What was fetched last shows at once; the fresh copy replaces it when it arrives.
        Draw(account.LastStats);
        if (account.LastStats == null)
        {
            statsLabel.text = "Loading your record...";
        }
        // The counter is captured per call. For example, open (1), close (2), then open (3): a
        // stats reply for request 1 sees 1 != 3 and is dropped.
        int thisRequest = ++requestId;
        account.GetStats(stats =>
        {
            if (thisRequest != requestId || !IsOpen)
            {
                return;
            }
            if (stats == null)
            {
                SetStatus("Can't reach the account server -- this may be out of date.");
                // A failure keeps whatever cached record is already drawn and only warns; the
                // label is emptied only when there was nothing to show.
                if (account.LastStats == null)
                {
                    statsLabel.text = string.Empty;
                }
                return;
            }
            Draw(stats);
        });
    }

    private void Close()
    {
        if (panel == null)
        {
            return;
        }
        // Bumping the counter here makes a stats reply still in flight from this opening get
        // dropped.
        requestId++;
        ShowDeleteBox(false);
        panel.style.display = DisplayStyle.None;
        lobby.ShowBrowsePanel();
    }

    /// <summary>The record, one row per match length, and the badge others see.</summary>
    private void Draw(AccountClient.Stats stats)
    {
        ranksElement.Clear();
        if (stats == null)
        {
            return;
        }
        // Games left early are not counted in played. For example, 7 won and 3 lost gives 70%, and
        // 2 won with 1 lost gives 66.67, rounded to 67%. With no games played, the suffix is empty
        // and no division by zero happens.
        int played = stats.won + stats.lost;
        statsLabel.text = string.Format("{0} won, {1} lost, left early {2}{3}", stats.won, stats.lost, stats.left_early,
            played > 0 ? string.Format("  ({0}% won)", Mathf.RoundToInt(100f * stats.won / played)) : string.Empty);

        // Rows are always built for 1v1, 2v2 and 3v3, even when the stats carry no rank for a
        // length.
        for (int perTeam = 1; perTeam <= 3; perTeam++)
        {
            AccountClient.RankInfo rank = RankStyle.For(stats, perTeam);
            VisualElement row = new VisualElement();
            row.AddToClassList("profile-rank-row");

            Label mode = new Label(perTeam + "v" + perTeam);
            mode.AddToClassList("profile-rank-mode");
            row.Add(mode);

            VisualElement badge = new VisualElement();
            badge.AddToClassList("profile-rank-badge");
            // Only a placed rank is handed to the badge; an unplaced rank or a missing rank passes
            // null.
            RankStyle.ApplyBadge(badge, rank != null && rank.placed ? rank : null);
            row.Add(badge);

            Label text = new Label(RankText(rank));
            text.AddToClassList("profile-rank-text");
            row.Add(text);
            ranksElement.Add(row);
        }

        // A showcase mode of 0 means no badge is shown; modes 1 to 3 select a match length.
        // Without a SocialClient, the mode counts as 0.
        int showcase = social != null ? social.ShowcaseMode : 0;
        AccountClient.RankInfo shown = showcase >= 1 && showcase <= 3 ? RankStyle.For(stats, showcase) : null;
        Label showcaseLabel = new Label(showcase == 0
            ? "Badge shown to others: none"
            : shown != null && shown.placed
                ? "Badge shown to others: " + showcase + "v" + showcase + "  " + RankStyle.Rich(shown)
                : "Badge shown to others: " + showcase + "v" + showcase + " (once your placement games are done)");
        showcaseLabel.AddToClassList("profile-showcase");
        ranksElement.Add(showcaseLabel);
    }

    /// <summary>The rank in words: tier and pips, the record in that length, and the ladder place.</summary>
    private static string RankText(AccountClient.RankInfo rank)
    {
        if (rank == null)
        {
            return "Not played yet";
        }
        string record = string.Format("   {0}-{1}", rank.wins, rank.losses);
        // The ladder place is added only for placed ranks, and only when pos is above 0.
        if (!rank.placed)
        {
            return RankStyle.Rich(rank) + record;
        }
        return RankStyle.Rich(rank) + record + (rank.pos > 0 ? "   #" + rank.pos + " on the ladder" : string.Empty);
    }

    private void OnLogout()
    {
        Debug.Log("[AccountPanelController] Logging out " + account.Username + ".");
        // AccountClient.Logout clears the session locally before the server replies, so Close
        // shows the signed-out list at once.
        account.Logout();
        Close();
    }

    private void ShowDeleteBox(bool show)
    {
        if (deleteBox == null)
        {
            return;
        }
        deleteBox.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        // The delete button and the confirmation box are never visible together.
        deleteButton.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
        // The typed password never outlives the box.
        deleteNameField.value = string.Empty;
        deletePasswordField.value = string.Empty;
        if (show)
        {
            // Hiding the box does not clear this warning; Open and the delete flow set their own
            // status.
            SetStatus("Deleting the account removes its record and ranks for good. Type your username and password to confirm.");
        }
    }

    private void OnDeleteConfirmed()
    {
        // The flag blocks a second submit while a delete request is in flight, together with the
        // disabled button.
        if (deleting)
        {
            return;
        }
        string typedName = deleteNameField.value.Trim();
        // The check ignores case and surrounding spaces, but the trimmed text as typed is what
        // gets sent to the server.
        if (!string.Equals(typedName, account.Username, System.StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("Type your username exactly as it is to confirm.");
            return;
        }
        if (deletePasswordField.value.Length == 0)
        {
            SetStatus("Type your password to confirm.");
            return;
        }
        deleting = true;
        deleteConfirmButton.SetEnabled(false);
        SetStatus("Deleting the account...");
        account.DeleteAccount(typedName, deletePasswordField.value, error =>
        {
            // The flag and the button are reset on both paths, so a failed attempt can be retried.
            deleting = false;
            deleteConfirmButton.SetEnabled(true);
            if (error != null)
            {
                // After a failure only the password is wiped; the typed name stays for the next
                // try.
                deletePasswordField.value = string.Empty;
                SetStatus(error);
                return;
            }
            // On success, DeleteAccount has already cleared the session, so Close returns to the
            // signed-out list. The notice is shown only if a SocialPanelController is attached.
            Close();
            GetComponent<SocialPanelController>()?.ShowInfo("Your account was deleted.", 6f);
        });
    }

    private void SetStatus(string message)
    {
        if (statusLabel != null)
        {
            statusLabel.text = message;
        }
    }
}
