/*
 * Builds and keeps current a UI Toolkit sidebar of friends, friend requests, party invites and
 * party members, plus a notice bar for party invites and timed messages. OnEnable subscribes
 * Rebuild to the SocialClient Changed event and registers OnHudReload with the scene's
 * PanelRenderer. Each new document version re-queries the named elements, wires their clicks to
 * SocialClient calls, and rebuilds the lists. Every frame, Update refreshes the notice bar and
 * showcase section and shows or hides the panel, using cached keys so the UI is only touched when
 * something differs. Server results come back through callbacks that write to one status label.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Account-only "Friends & Party" sidebar panel, shown on the game-browsing
/// screens. Friends with online/offline dots (with the "watch" and
/// party-invite buttons), a small friend-request inbox, and party management.
/// </summary>
public class SocialPanelController : MonoBehaviour
{
    /// <summary>
    /// Used by RebuildFriends: once the current party has 3 or more members, no friend row gets an
    /// Invite button.
    /// </summary>
    private const int PartyMax = 3;

    /// <summary>
    /// These three are fetched in Awake from the same GameObject and later dereferenced without
    /// null checks, so all three components must be present there.
    /// </summary>
    private SocialClient social;
    private AccountClient account;
    private OnlineLobbyController lobby;
    private UnityEngine.UIElements.PanelRenderer hudPanelRenderer;
    /// <summary>
    /// Starts at -1 so the first reload callback is handled unless it reports -1; a callback
    /// repeating the last handled version is ignored.
    /// </summary>
    private int hudPanelVersion = -1;
    /// <summary>
    /// Indices 0 to 2 hold the buttons for showcase modes 1 to 3, and index 3 holds the button for
    /// mode 0, meaning no badge.
    /// </summary>
    private readonly UnityEngine.UIElements.Button[] showcaseButtons = new UnityEngine.UIElements.Button[4];
    /// <summary>
    /// Holds the last "mode|stats identity" key drawn by DrawShowcase; it is reset to empty on
    /// reload so the new document gets drawn.
    /// </summary>
    private string lastShowcaseKey = string.Empty;

    /// <summary>Fired when the local player asks to watch a friend's match.</summary>
    public Action<int, string> WatchFriendRequested;

    // --- Document controls (looked up in OnHudReload) ---
    private VisualElement panel;
    private TextField addFriendField;
    private TextField partyCodeField;
    private TextField partyInviteField;
    private Button addFriendButton;
    private Button joinPartyButton;
    private Button createPartyButton;
    private Button leavePartyButton;
    private Button partyGameButton;
    private Button partyInviteButton;
    private Label statusLabel;
    private Label partyHeaderLabel;
    private ScrollView inboxScroll;
    private ScrollView friendScroll;
    private ScrollView partyScroll;
    private VisualElement showcaseBadge;
    private Label showcaseInfo;

    /// <summary>
    /// Mirrors the display state last applied by Update, so display and PollNow only run when
    /// visibility flips.
    /// </summary>
    private bool shown;

    // --- Pop-up notice bar ---
    private VisualElement noticeBar;
    private Label noticeLabel;
    private Button noticeAcceptButton;
    private Button noticeDeclineButton;
    private string infoText = string.Empty;
    /// <summary>
    /// Realtime deadline for the current toast; any time at or past it means no toast is shown.
    /// </summary>
    private float infoUntil;
    /// <summary>
    /// Identifies what the notice bar currently shows: "invite" plus a party id, "info" plus the
    /// text, or empty when hidden.
    /// </summary>
    private string lastNoticeKey = string.Empty;
    /// <summary>
    /// Set by UpdateNotice and read by the Accept and Decline handlers when clicked, so they answer
    /// whichever invite is on the bar at that moment.
    /// </summary>
    private int noticeInviteId;
    /// <summary>
    /// -1 means no count has been seen yet, so the first Rebuild records the count without playing
    /// a sound.
    /// </summary>
    private int lastRequestCount = -1;
    /// <summary>
    /// True while the status line holds the offline warning, so Rebuild can clear that warning when
    /// the server returns without erasing a result message.
    /// </summary>
    private bool statusIsOfflineNotice;

    private void Awake()
    {
        social = GetComponent<SocialClient>();
        account = GetComponent<AccountClient>();
        lobby = GetComponent<OnlineLobbyController>();
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable, so a disabled controller is not rebuilt on social
        // changes.
        social.Changed += Rebuild;
        // If no PanelRenderer exists, OnHudReload never runs, the fields stay null, and Update
        // only reaches UpdateNotice, which returns at once.
        hudPanelRenderer = UnityEngine.Object.FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
        }
    }

    private void OnDisable()
    {
        social.Changed -= Rebuild;
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
    }

    private void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // Skipping a repeated version keeps click handlers from being added twice to the same
        // elements.
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;

        noticeBar = root.Q<VisualElement>("NoticeBar");
        noticeLabel = root.Q<Label>("NoticeLabel");
        noticeAcceptButton = root.Q<Button>("NoticeAcceptButton");
        noticeDeclineButton = root.Q<Button>("NoticeDeclineButton");
        // Cleared so the next UpdateNotice applies its state to the newly queried elements.
        lastNoticeKey = string.Empty;
        if (noticeAcceptButton != null)
        {
            // The lambda reads noticeInviteId at click time rather than capturing a value now.
            noticeAcceptButton.clicked += () => social.RespondPartyInvite(noticeInviteId, true, ShowResult);
        }
        if (noticeDeclineButton != null)
        {
            noticeDeclineButton.clicked += () => social.RespondPartyInvite(noticeInviteId, false, ShowResult);
        }

        panel = root.Q<VisualElement>("SocialPanel");
        addFriendField = root.Q<TextField>("AddFriendField");
        addFriendButton = root.Q<Button>("AddFriendButton");
        partyCodeField = root.Q<TextField>("PartyCodeField");
        partyInviteField = root.Q<TextField>("PartyInviteField");
        partyInviteButton = root.Q<Button>("PartyInviteButton");
        joinPartyButton = root.Q<Button>("JoinPartyButton");
        createPartyButton = root.Q<Button>("CreatePartyButton");
        leavePartyButton = root.Q<Button>("LeavePartyButton");
        partyGameButton = root.Q<Button>("PartyGameButton");
        statusLabel = root.Q<Label>("SocialStatusLabel");
        partyHeaderLabel = root.Q<Label>("PartyHeaderLabel");
        inboxScroll = root.Q<ScrollView>("SocialInboxScroll");
        friendScroll = root.Q<ScrollView>("FriendListScroll");
        partyScroll = root.Q<ScrollView>("PartyMemberScroll");
        showcaseBadge = root.Q<VisualElement>("ShowcaseBadge");
        showcaseInfo = root.Q<Label>("ShowcaseInfo");
        showcaseButtons[0] = root.Q<Button>("Showcase1");
        showcaseButtons[1] = root.Q<Button>("Showcase2");
        showcaseButtons[2] = root.Q<Button>("Showcase3");
        showcaseButtons[3] = root.Q<Button>("ShowcaseNone");
        lastShowcaseKey = string.Empty;
        // The notice bar is wired above this check, so it still works without the panel; once the
        // panel exists, the other queried elements are used without null checks.
        if (panel == null)
        {
            return; // broken document -- stay hidden
        }

        // Clears the text field labels so only the fields themselves show.
        addFriendField.label = "";
        partyInviteField.label = "";
        partyCodeField.label = "";

        addFriendButton.clicked += OnAddFriend;
        partyInviteButton.clicked += OnInviteByName;
        joinPartyButton.clicked += OnJoinParty;
        createPartyButton.clicked += () => social.CreateParty(ShowResult);
        leavePartyButton.clicked += () => social.LeaveParty(ShowResult);
        partyGameButton.clicked += () => lobby.FollowPartyGame();
        for (int i = 0; i < 4; i++)
        {
            if (showcaseButtons[i] != null)
            {
                // Maps index to mode: 0 to 1, 1 to 2, 2 to 3, 3 to 0. Copying it into a local
                // gives each lambda its own value; capturing the shared loop variable would make
                // every button see 4.
                int mode = i < 3 ? i + 1 : 0;
                showcaseButtons[i].clicked += () => social.SetShowcase(mode, ShowResult);
            }
        }

        // Forcing shown to false makes the next Update apply the display state to the new panel;
        // Rebuild fills the lists now instead of waiting for a Changed event.
        shown = false;
        Rebuild();
    }

    /// <summary>Show a short message on the notice bar for a while.</summary>
    public void ShowInfo(string text, float seconds)
    {
        infoText = text;
        // Uses realtime, so the toast lasts the same wall-clock time even if the game's time scale
        // changes.
        infoUntil = Time.realtimeSinceStartup + seconds;
    }

    /// <summary>The notice bar: a waiting party invite beats a toast.</summary>
    private void UpdateNotice()
    {
        if (noticeBar == null)
        {
            return;
        }
        if (RaceSelectController.Active)
        {
            // Zeroing the deadline cancels any running toast while the race select panel is
            // active; invites can still appear.
            infoUntil = 0f; // a toast may not duel on the race panel
        }

        // Only the first pending invite is shown, and only while the lobby reports menus visible;
        // otherwise the bar falls back to the toast or hides.
        SocialClient.PartyInvite invite = lobby.MenusAreVisible && social.PartyInvites.Length > 0
            ? social.PartyInvites[0] : null;
        string text;
        string key;
        bool actionable;
        if (invite != null)
        {
            text = invite.from + " invited you to a party";
            // Including the party id means a different invite replaces the bar and replays the
            // sound, while the same invite left pending does neither.
            key = "invite" + invite.party_id;
            actionable = true;
            noticeInviteId = invite.party_id;
        }
        else if (Time.realtimeSinceStartup < infoUntil)
        {
            text = infoText;
            // The same text shown again before expiry yields the same key, so nothing is redrawn;
            // after expiry the key becomes empty and the bar hides.
            key = "info" + infoText;
            actionable = false;
        }
        else
        {
            text = null;
            key = string.Empty;
            actionable = false;
        }
        // The UI is only touched when the key changes, so this runs cheaply every frame.
        if (key == lastNoticeKey)
        {
            return;
        }
        lastNoticeKey = key;
        // Because of the key check above, the sound plays once per distinct invite.
        if (key.StartsWith("invite"))
        {
            Sfx.Play(SoundId.PartyInvite);
        }

        // A null text means the empty key case, which hides the whole bar.
        noticeBar.style.display = text == null ? DisplayStyle.None : DisplayStyle.Flex;
        if (text == null)
        {
            return;
        }
        noticeLabel.text = text;
        noticeAcceptButton.style.display = actionable ? DisplayStyle.Flex : DisplayStyle.None;
        noticeDeclineButton.style.display = actionable ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void DrawShowcase()
    {
        if (showcaseInfo == null)
        {
            return;
        }
        int mode = social.ShowcaseMode;
        AccountClient.Stats stats = account.LastStats;
        // The key pairs the mode with RuntimeHelpers.GetHashCode of the stats object, which
        // ignores overridden hashes, so a new stats object triggers a redraw while changes inside
        // the same object do not. With mode 2 and no stats the key is "2|0".
        string key = mode + "|" + (stats != null ? RuntimeHelpers.GetHashCode(stats) : 0);
        if (key == lastShowcaseKey)
        {
            return;
        }
        lastShowcaseKey = key;
        for (int i = 0; i < 4; i++)
        {
            if (showcaseButtons[i] != null)
            {
                // Button i under 3 is highlighted when mode equals i + 1; button 3 is highlighted
                // when mode is 0.
                if (i < 3 ? mode == i + 1 : mode == 0)
                {
                    showcaseButtons[i].AddToClassList("showcase-on");
                }
                else
                {
                    showcaseButtons[i].RemoveFromClassList("showcase-on");
                }
            }
        }

        // RankStyle.For is only called for modes 1 to 3; any other mode gives a null rank.
        AccountClient.RankInfo rank = mode >= 1 && mode <= 3
            ? RankStyle.For(stats, mode) : null;
        if (mode == 0)
        {
            showcaseInfo.text = "No badge shown";
            RankStyle.ApplyBadge(showcaseBadge, null);
        }
        else if (rank != null && rank.placed)
        {
            // For mode 2 the text starts "2v2" followed by the rich rank text from RankStyle.Rich.
            showcaseInfo.text = mode + "v" + mode + "   " + RankStyle.Rich(rank);
            RankStyle.ApplyBadge(showcaseBadge, rank);
        }
        else
        {
            // Covers an unplaced rank, showing its label, and a rank not yet available, showing
            // "loading..."; mode 0 never reaches here.
            showcaseInfo.text = mode + "v" + mode + ": " + (rank != null ? rank.label : "loading...") + "\nShown once your placement games are done";
            RankStyle.ApplyBadge(showcaseBadge, null); // before placement -- nothing to show
        }
    }

    /// <summary>The showcase slot on every row: the badge once placed,
    /// the empty placeholder otherwise.</summary>
    private static VisualElement BadgeSlot(AccountClient.RankInfo badge)
    {
        VisualElement slot = new VisualElement();
        slot.AddToClassList("social-badge");
        // Every row gets a slot element; only a placed rank fills it, and all other cases get the
        // empty-slot class instead.
        if (badge != null && badge.placed)
        {
            RankStyle.ApplyBadge(slot, badge);
        }
        else
        {
            slot.AddToClassList("social-badge-empty");
        }
        return slot;
    }

    private void Update()
    {
        UpdateNotice();

        if (panel == null)
        {
            return;
        }
        DrawShowcase();
        // Logged in and on a game-browsing screen.
        bool visible = account.LoggedIn && lobby.BrowsePanelVisible;
        // Display and polling only happen when visibility flips, not on every frame it stays the
        // same.
        if (visible == shown)
        {
            return;
        }
        shown = visible;
        panel.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (visible)
        {
            // Requests fresh social data as soon as the panel appears.
            social.PollNow();
        }
    }

    private void ShowResult(string error)
    {
        // After this, a later Rebuild that finds the server reachable will leave this result
        // message in place.
        statusIsOfflineNotice = false; // the status line is back to result mode
        // A null error means success, which clears the status line.
        SetStatus(error ?? string.Empty);
    }

    private void SetStatus(string message)
    {
        if (statusLabel != null)
        {
            statusLabel.text = message;
        }
    }

    private void OnAddFriend()
    {
        // Input is trimmed, and empty input does nothing; the field is only cleared on success, so
        // failed text stays for editing.
        string name = addFriendField.value.Trim();
        if (name.Length == 0)
        {
            return;
        }
        // Uses SetStatus directly rather than ShowResult, so statusIsOfflineNotice is left
        // unchanged by this callback.
        social.AddFriend(name, error =>
        {
            if (error == null)
            {
                addFriendField.value = string.Empty;
                SetStatus("Friend request sent to " + name + ".");
            }
            else
            {
                SetStatus(error);
            }
        });
    }

    private void OnInviteByName()
    {
        string name = partyInviteField.value.Trim();
        if (name.Length == 0)
        {
            return;
        }
        social.InviteToParty(name, error =>
        {
            if (error == null)
            {
                partyInviteField.value = string.Empty;
                SetStatus("Invited " + name + " to your party.");
            }
            else
            {
                SetStatus(error);
            }
        });
    }

    private void OnJoinParty()
    {
        string code = partyCodeField.value.Trim();
        if (code.Length == 0)
        {
            return;
        }
        // On success the code field is cleared; ShowResult then shows the error, or clears the
        // status line when there is none.
        social.JoinPartyByCode(code, error =>
        {
            if (error == null)
            {
                partyCodeField.value = string.Empty;
            }
            ShowResult(error);
        });
    }

    private static string StatusText(bool online, string status)
    {
        if (!online)
        {
            return "Offline";
        }
        // Any status not listed, including null, shows as "Online"; for example "lobby" shows as
        // "In a lobby".
        switch (status)
        {
            case "match": return "In a match";
            case "lobby": return "In a lobby";
            case "browsing": return "Browsing games";
            default: return "Online";
        }
    }

    private static Label Dot(bool online, string status)
    {
        Label dot = new Label("●");
        dot.AddToClassList("social-dot");
        // Offline gives the off style, online in a match gives busy, and any other online status
        // gives on.
        dot.AddToClassList(!online ? "social-dot-off" : status == "match" ? "social-dot-busy" : "social-dot-on");
        return dot;
    }

    private static Button MiniButton(string text, Action onClick)
    {
        // The Button constructor registers onClick as the click handler.
        Button button = new Button(onClick);
        button.text = text;
        button.AddToClassList("main-menu-button");
        button.AddToClassList("social-mini-button");
        return button;
    }

    private void Rebuild()
    {
        // Changed can fire before any document has loaded, so Rebuild waits until the panel is
        // queried.
        if (panel == null || friendScroll == null)
        {
            return; // the document hasn't loaded yet
        }

        int count = social.FriendRequestList.Length;
        // The sound plays only when the count grows after the first Rebuild; for example 1 to 2
        // plays, while 2 to 1 or a first value of 3 does not.
        if (lastRequestCount >= 0 && count > lastRequestCount)
        {
            Sfx.Play(SoundId.FriendRequest);
        }
        lastRequestCount = count;
        if (social.Offline)
        {
            // The flag marks the status line as holding this warning, so the branch below clears
            // only its own message.
            statusIsOfflineNotice = true;
            SetStatus("Can't reach the account server -- this list may be out of date.");
        }
        else if (statusIsOfflineNotice)
        {
            statusIsOfflineNotice = false;
            SetStatus(string.Empty);
        }
        // Every rebuild clears and recreates all rows, so row buttons and their captured values
        // always match the latest data.
        RebuildInbox();
        RebuildFriends();
        RebuildParty();
    }

    private void RebuildInbox()
    {
        inboxScroll.Clear();
        foreach (SocialClient.FriendRequest request in social.FriendRequestList)
        {
            // The id is copied before the lambdas capture it, so each row's buttons answer their
            // own request.
            int requesterId = request.id;
            VisualElement entry = Entry(out VisualElement top, out VisualElement bottom);
            top.Add(NameLabel(request.name + " wants to be friends"));
            bottom.Add(Spacer());
            bottom.Add(MiniButton("Accept", () => social.RespondFriendById(requesterId, true, ShowResult)));
            bottom.Add(MiniButton("No", () => social.RespondFriendById(requesterId, false, ShowResult)));
            inboxScroll.Add(entry);
        }
        foreach (SocialClient.PartyInvite invite in social.PartyInvites)
        {
            int partyId = invite.party_id;
            VisualElement entry = Entry(out VisualElement top, out VisualElement bottom);
            top.Add(NameLabel(invite.from + " invited you to a party"));
            bottom.Add(Spacer());
            bottom.Add(MiniButton("Join", () => social.RespondPartyInvite(partyId, true, ShowResult)));
            bottom.Add(MiniButton("No", () => social.RespondPartyInvite(partyId, false, ShowResult)));
            inboxScroll.Add(entry);
        }
        // The inbox is hidden entirely when it has no requests and no invites.
        inboxScroll.style.display = inboxScroll.childCount == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void RebuildFriends()
    {
        friendScroll.Clear();
        // With no friends, the loop below adds nothing and the placeholder is the only row.
        if (social.Friends.Length == 0)
        {
            Label empty = new Label("No friends yet -- type a name above and press Add.");
            empty.AddToClassList("game-list-empty-label");
            friendScroll.Add(empty);
        }
        // Inviting is allowed when not in a party or when leading one, matching the enable rule in
        // RebuildParty.
        bool iCanInvite = !social.InParty || social.IsPartyLeader;
        // For example, 3 members with PartyMax 3 makes the party full, hiding every Invite button.
        bool partyFull = social.InParty && social.CurrentParty.members.Length >= PartyMax;
        foreach (SocialClient.Friend friend in social.Friends)
        {
            string who = friend.name;
            VisualElement entry = Entry(out VisualElement top, out VisualElement bottom);
            top.Add(Dot(friend.online, friend.status));
            top.Add(BadgeSlot(friend.badge));
            top.Add(NameLabel(who));
            Label status = new Label(StatusText(friend.online, friend.status));
            status.AddToClassList("social-sub");
            status.AddToClassList("social-sub-grow");
            bottom.Add(status);
            // The chat component is looked up at click time; if none is on this GameObject, the
            // click does nothing.
            bottom.Add(MiniButton("Msg", () => GetComponent<ChatPanelController>()?.WhisperTo(who)));
            // Watch appears only for an online friend whose status is "match".
            if (friend.online && friend.status == "match")
            {
                int playingId = friend.id;
                bottom.Add(MiniButton("Watch", () => WatchFriendRequested?.Invoke(playingId, who)));
            }
            // Friends who are offline or already in the party get no Invite button.
            if (friend.online && iCanInvite && !partyFull && !InMyParty(friend.id))
            {
                // ShowResult sets the error or clears the line; on success the line is then set to
                // the confirmation.
                bottom.Add(MiniButton("Invite", () => social.InviteToParty(who, error =>
                {
                    ShowResult(error);
                    if (error == null)
                    {
                        SetStatus("Invited " + who + " to your party.");
                    }
                })));
            }
            bottom.Add(RemoveButton(who));
            friendScroll.Add(entry);
        }
    }

    private Button RemoveButton(string who)
    {
        // Two-click removal: the first click arms the button and shows "Remove?", a scheduled task
        // disarms it and restores "X" after 3000 ms, and only a second click inside that window
        // removes the friend.
        bool armed = false;
        // Declared before the lambda so the lambda can refer to the button it belongs to; it reads
        // the variable at click time, after assignment.
        Button button = null;
        button = MiniButton("X", () =>
        {
            if (!armed)
            {
                armed = true;
                button.text = "Remove?";
                button.schedule.Execute(() =>
                {
                    armed = false;
                    button.text = "X";
                }).StartingIn(3000);
                return;
            }
            armed = false;
            social.RemoveFriend(who, ShowResult);
        });
        return button;
    }

    private bool InMyParty(int accountId)
    {
        // Not being in a party means nobody counts as a member; otherwise the member list is
        // scanned by id.
        if (!social.InParty)
        {
            return false;
        }
        foreach (SocialClient.Friend member in social.CurrentParty.members)
        {
            if (member.id == accountId)
            {
                return true;
            }
        }
        return false;
    }

    private void RebuildParty()
    {
        partyScroll.Clear();
        // Invite by name needs leadership or no party; create and join need no party; leave needs
        // a party.
        partyInviteButton.SetEnabled(!social.InParty || social.IsPartyLeader);
        createPartyButton.SetEnabled(!social.InParty);
        leavePartyButton.SetEnabled(social.InParty);
        joinPartyButton.SetEnabled(!social.InParty);
        if (!social.InParty)
        {
            partyHeaderLabel.text = "Not in a party. Invite a friend, or enter a party code below.";
            partyGameButton.style.display = DisplayStyle.None;
            return;
        }

        SocialClient.Party party = social.CurrentParty;
        partyHeaderLabel.text = social.IsPartyLeader
            ? "Party " + party.code + " -- you lead. Create or join a game and your party follows."
            : "Party " + party.code + " -- " + party.leader + " leads. You will follow their game.";
        foreach (SocialClient.Friend member in party.members)
        {
            string who = member.name;
            int memberId = member.id;
            // Leadership comes from the party's leader_id, not from the member's position in the
            // list.
            bool isLeader = memberId == party.leader_id;
            VisualElement entry = Entry(out VisualElement top, out VisualElement bottom);
            top.Add(Dot(member.online, member.status));
            top.Add(BadgeSlot(member.badge));
            top.Add(NameLabel(isLeader ? who + "  (leader)" : who));
            Label status = new Label(StatusText(member.online, member.status));
            status.AddToClassList("social-sub");
            status.AddToClassList("social-sub-grow");
            bottom.Add(status);
            // Kick buttons appear only for the leader, and never on the leader's own row.
            if (social.IsPartyLeader && !isLeader)
            {
                bottom.Add(MiniButton("Kick", () => social.KickFromParty(memberId, ShowResult)));
            }
            partyScroll.Add(entry);
        }
        // The follow button is only for non-leaders, and only when the party's game has a port
        // above 0.
        bool showFollow = !social.IsPartyLeader && party.game != null && party.game.port > 0;
        partyGameButton.style.display = showFollow ? DisplayStyle.Flex : DisplayStyle.None;
        if (showFollow)
        {
            // An empty or null game name falls back to the generic label.
            partyGameButton.text = string.IsNullOrEmpty(party.game.name)
                ? "Join leader's game"
                : "Join \"" + party.game.name + "\"";
        }
    }

    /// <summary>A two-row card: the online dot + name up top, the status and
    /// buttons below.</summary>
    private static VisualElement Entry(out VisualElement top, out VisualElement bottom)
    {
        // Rows for the inbox, friends and party all share this card structure and its style
        // classes.
        VisualElement entry = new VisualElement();
        entry.AddToClassList("social-entry");
        top = new VisualElement();
        top.AddToClassList("social-entry-top");
        bottom = new VisualElement();
        bottom.AddToClassList("social-entry-bottom");
        entry.Add(top);
        entry.Add(bottom);
        return entry;
    }

    private static VisualElement Spacer()
    {
        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("social-spacer");
        return spacer;
    }

    private static Label NameLabel(string text)
    {
        Label label = new Label(text);
        label.AddToClassList("social-name");
        return label;
    }
}
