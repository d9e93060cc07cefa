using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Ranked Match box on the Play Online screen (QuickMatchBox): pick 1v1, 2v2 or 3v3, search
/// the account server's match queue, accept the match it finds, and then hand the match to the
/// lobby. The queue itself lives on the account server and reaches this box through the
/// SocialClient poll (<see cref="SocialClient.Queue"/>): "none", "searching", "found" (every
/// player must accept in time), "starting" (one player, the one with <c>create</c> set, opens
/// the game on the quick-match server) and "joining" (the game's address and port are known and
/// everybody joins it). Opening and joining go through
/// <see cref="OnlineLobbyController.TryCreateQuickMatchGame"/> and
/// <see cref="OnlineLobbyController.TryJoinQuickMatchGame"/>.
/// </summary>
public class QuickMatchController : MonoBehaviour
{
    /// <summary>PlayerPrefs key of the team size last searched for.</summary>
    const string SizePrefKey = "cs_quick_match_size";

    /// <summary>A create that went nowhere is tried again after this long while the queue still asks for it.</summary>
    const float CreateRetrySeconds = 10f;

    /// <summary>How often the box's text is redrawn; the countdowns move once a second.</summary>
    const float RedrawSeconds = 0.25f;

    AccountClient account;
    SocialClient social;
    OnlineLobbyController lobby;
    PanelRenderer hudPanelRenderer;
    int hudPanelVersion = -1;

    VisualElement box;
    Label statusLabel;
    Button sizeButton;
    Button searchButton;
    Button acceptButton;

    /// <summary>The queue state seen last frame, so sounds play once when it changes.</summary>
    string lastState = "none";
    /// <summary>The match this client asked the lobby to open, and when.</summary>
    string createdMatchId = string.Empty;
    float createdAt;
    float nextRedrawAt;
    /// <summary>True while a join, leave or accept request is on its way to the account server.</summary>
    bool requestInFlight;
    /// <summary>The last error the account server gave, shown for a few seconds or until the queue state changes.</summary>
    string errorText = string.Empty;
    float errorUntil;

    /// <summary>Players per team searched for, 1 to 3, kept between runs.</summary>
    public static int SearchTeamSize
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt(SizePrefKey, 1), 1, 3); }
        set { PlayerPrefs.SetInt(SizePrefKey, Mathf.Clamp(value, 1, 3)); PlayerPrefs.Save(); }
    }

    void Awake()
    {
        account = GetComponent<AccountClient>();
        social = GetComponent<SocialClient>();
        lobby = GetComponent<OnlineLobbyController>();
    }

    void OnEnable()
    {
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
    }

    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // Each document version is bound once; a repeat callback would attach every handler again.
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;
        box = root.Q<VisualElement>("QuickMatchBox");
        statusLabel = root.Q<Label>("QuickMatchStatusLabel");
        sizeButton = root.Q<Button>("QuickMatchSizeButton");
        searchButton = root.Q<Button>("QuickMatchButton");
        acceptButton = root.Q<Button>("QuickMatchAcceptButton");
        if (box == null || statusLabel == null || sizeButton == null || searchButton == null || acceptButton == null)
        {
            Debug.LogWarning("[QuickMatchController] The Ranked Match box is missing from the HUD document; Ranked Matches are off.");
            box = null;
            return;
        }
        sizeButton.clicked += OnSizeClicked;
        searchButton.clicked += OnSearchClicked;
        acceptButton.clicked += OnAcceptClicked;
        nextRedrawAt = 0f;
    }

    void Update()
    {
        if (social == null || lobby == null)
        {
            return;
        }
        SocialClient.QueueInfo queue = social.Queue;
        string state = account != null && account.LoggedIn ? queue.state ?? "none" : "none";
        if (state != lastState)
        {
            OnStateChanged(lastState, state);
            lastState = state;
        }
        // The queue is driven even while the box is hidden: a match that was accepted must still
        // open and be joined if the player stepped into another screen meanwhile.
        Drive(queue, state);
        if (box != null && Time.realtimeSinceStartup >= nextRedrawAt)
        {
            nextRedrawAt = Time.realtimeSinceStartup + RedrawSeconds;
            Draw(queue, state);
        }
    }

    void OnStateChanged(string from, string to)
    {
        errorText = string.Empty;
        nextRedrawAt = 0f;
        if (to == "searching" && from == "none")
        {
            Sfx.Play(SoundId.QueueJoined);
        }
        else if (to == "found")
        {
            Sfx.Play(SoundId.MatchFound);
            Debug.Log("[QuickMatchController] Match " + social.Queue.match_id + " found (" + social.Queue.per_team + "v" + social.Queue.per_team + ").");
        }
        else if (from == "found" && to == "searching")
        {
            Debug.Log("[QuickMatchController] The found match was called off; searching again.");
        }
    }

    /// <summary>Opens or joins the queue's match once the account server says so.</summary>
    void Drive(SocialClient.QueueInfo queue, string state)
    {
        if (string.IsNullOrEmpty(queue.match_id))
        {
            return;
        }
        if (state == "starting" && queue.create)
        {
            bool alreadyAsked = createdMatchId == queue.match_id
                && Time.realtimeSinceStartup - createdAt < CreateRetrySeconds;
            if (alreadyAsked)
            {
                return;
            }
            // False means the lobby is busy with another request; it is asked again next frame.
            if (lobby.TryCreateQuickMatchGame(queue.match_id))
            {
                if (createdMatchId != queue.match_id)
                {
                    Debug.Log("[QuickMatchController] Opening match " + queue.match_id + " for the queue.");
                }
                createdMatchId = queue.match_id;
                createdAt = Time.realtimeSinceStartup;
            }
            return;
        }
        if ((state == "starting" || state == "joining") && queue.game != null && queue.game.port > 0)
        {
            // The lobby joins each match id once, so asking every frame is harmless.
            lobby.TryJoinQuickMatchGame(queue.match_id, queue.game.address, queue.game.port);
        }
    }

    void Draw(SocialClient.QueueInfo queue, string state)
    {
        bool loggedIn = account != null && account.LoggedIn;
        bool follower = social.InParty && !social.IsPartyLeader;
        int partySize = social.InParty ? Mathf.Max(1, social.CurrentParty.members.Length) : 1;
        int size = SearchTeamSize;
        sizeButton.text = size + " v " + size;
        acceptButton.style.display = DisplayStyle.None;
        string text;

        switch (state)
        {
            case "searching":
            {
                // The wait keeps counting between polls from the snapshot's own age.
                int waited = queue.waited + Mathf.FloorToInt(Time.realtimeSinceStartup - social.QueueSnapshotAt);
                text = string.Format("Searching for a {0} v {0} match... {1}:{2:00}", queue.per_team, waited / 60, waited % 60)
                    + (queue.searching > 1 ? "  (" + queue.searching + " searching)" : string.Empty);
                SetSearchButton("Cancel", !requestInFlight && !follower);
                sizeButton.SetEnabled(false);
                break;
            }
            case "found":
            {
                int left = Mathf.Max(0, queue.seconds_left - Mathf.FloorToInt(Time.realtimeSinceStartup - social.QueueSnapshotAt));
                text = queue.you_accepted
                    ? string.Format("Match found -- waiting for the others ({0}/{1} accepted, {2} s)", queue.accepted, queue.total, left)
                    : string.Format("Match found! Accept within {0} s ({1}/{2} accepted)", left, queue.accepted, queue.total);
                acceptButton.style.display = queue.you_accepted ? DisplayStyle.None : DisplayStyle.Flex;
                acceptButton.SetEnabled(!requestInFlight);
                SetSearchButton("Decline", !requestInFlight);
                sizeButton.SetEnabled(false);
                break;
            }
            case "starting":
                text = queue.create ? "Everyone accepted -- opening your Ranked Match..." : "Everyone accepted -- waiting for the match to open...";
                SetSearchButton("Cancel", false);
                sizeButton.SetEnabled(false);
                break;
            case "joining":
                text = "Joining your Ranked Match...";
                SetSearchButton("Cancel", false);
                sizeButton.SetEnabled(false);
                break;
            default:
                if (!loggedIn)
                {
                    text = "Log in to play Ranked Matches.";
                }
                else if (follower)
                {
                    text = "Your party leader starts the Ranked Match search.";
                }
                else if (partySize > size)
                {
                    text = string.Format("Your party of {0} needs a {0} v {0} match or bigger -- press the size button.", partySize);
                }
                else if (social.Offline)
                {
                    text = "Can't reach the account server right now.";
                }
                else
                {
                    text = string.Format("Ranked Match: find a {0} v {0} game against players of your rank.", size);
                }
                SetSearchButton("Find Match", loggedIn && !follower && partySize <= size && !requestInFlight && !social.Offline);
                sizeButton.SetEnabled(loggedIn && !follower);
                break;
        }
        statusLabel.text = errorText.Length > 0 && Time.realtimeSinceStartup < errorUntil ? errorText : text;
    }

    void SetSearchButton(string text, bool enabled)
    {
        searchButton.text = text;
        searchButton.SetEnabled(enabled);
    }

    void OnSizeClicked()
    {
        // Cycles 1, 2, 3 and back to 1, like the create row's size button.
        SearchTeamSize = SearchTeamSize % 3 + 1;
        nextRedrawAt = 0f;
    }

    void OnSearchClicked()
    {
        if (requestInFlight || account == null || !account.LoggedIn)
        {
            return;
        }
        string state = social.Queue.state ?? "none";
        requestInFlight = true;
        nextRedrawAt = 0f;
        if (state == "none")
        {
            int size = SearchTeamSize;
            Debug.Log("[QuickMatchController] Searching for a " + size + "v" + size + " match.");
            social.QueueJoin(size, OnRequestDone);
            return;
        }
        // Cancel while searching, or decline a found match.
        Debug.Log("[QuickMatchController] Leaving the queue (" + state + ").");
        social.QueueLeave(OnRequestDone);
    }

    void OnAcceptClicked()
    {
        if (requestInFlight || social.Queue.state != "found" || social.Queue.you_accepted)
        {
            return;
        }
        requestInFlight = true;
        nextRedrawAt = 0f;
        Debug.Log("[QuickMatchController] Accepting match " + social.Queue.match_id + ".");
        social.QueueAccept(OnRequestDone);
    }

    void OnRequestDone(string error)
    {
        requestInFlight = false;
        errorText = error ?? string.Empty;
        errorUntil = Time.realtimeSinceStartup + 6f;
        nextRedrawAt = 0f;
        if (error != null)
        {
            Debug.LogWarning("[QuickMatchController] " + error);
            Sfx.Play(SoundId.UiError);
        }
    }
}
