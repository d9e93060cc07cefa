using System;
using System.Collections.Generic;
using UnityEngine;

// Client side of the account server's social surface: presence, friends, parties, chat and the match queue.
// Sits next to AccountClient; it borrows its session and the authenticated Call helper,
// so there is exactly one login in the game.
// One poll per interval carries both ways: this client says what it is doing and gets the
// friend list, the party, the queue and new chat back in the same reply.
public class SocialClient : MonoBehaviour
{
    [Serializable] public class Friend { public int id; public string name; public bool online; public string status; public AccountClient.RankInfo badge; }

    // A party's announced game destination. stamp changes whenever the destination is
    // announced again, so followers can tell the leader has moved.
    [Serializable] public class PartyGame { public string address; public int port; public string name; public long stamp; }
    [Serializable] public class Party { public string code; public string leader; public int leader_id; public Friend[] members; public PartyGame game; }
    [Serializable] public class PartyInvite { public int party_id; public string code; public string from; }
    [Serializable] public class ChatLine { public int id; public long ts; public string channel; public string from; public int from_id; public string to; public string text; public AccountClient.RankInfo from_badge; }
    [Serializable] public class MutedPlayer { public int id; public string name; }
    // An incoming friend request: `name` is displayed but `id` is the real key.
    [Serializable] public class FriendRequest { public int id; public string name; }
    [Serializable] public class QueueGame { public string address; public int port; }
    [Serializable] public class QueueInfo { public string state = "none"; public int per_team; public int waited; public int searching; public int party_size; public bool leader; public string match_id; public int team; public int seconds_left; public int accepted; public int total; public bool you_accepted; public bool create; public QueueGame game; }

    const float LobbyPollSeconds = 3f;
    // Match and queue handoff both live or die on these round trips, and nothing user visible
    // happens between polls except waiting -- so these intervals are what "instant" costs.
    const float QueuePollSeconds = 1f;
    const float MatchPollSeconds = 10f;

    [Serializable] class PollReply
    {
        public bool ok;
        public string error;
        public long now;
        public string me;
        public int me_id;
        public bool hide_name;
        public int showcase_mode;
        public Friend[] friends;
        public string[] friend_requests;
        public FriendRequest[] friend_request_list;
        public string[] friend_requests_sent;
        public Party party;
        public PartyInvite[] party_invites;
        public ChatLine[] chat;
        public int last_chat_id;
        public MutedPlayer[] muted;
        public QueueInfo queue;
        public int server_here;
        public string notice;
        public int terms_needed;
        public string warning;
        public int warning_id;
    }

    [Serializable] class ErrorReply { public string error; }

    AccountClient account;
    bool wasLoggedIn;
    bool inFlight;
    float nextPollAt;
    int lastChatId;
    // Last broadcast snapshot, so a poll that changed nothing does not make the overlay redraw itself.
    string lastSignature = string.Empty;

    public Func<string> StatusProvider;
    public int ServerId;
    public string ServerName = string.Empty;

    public Friend[] Friends { get; private set; } = new Friend[0];
    public MutedPlayer[] Muted { get; private set; } = new MutedPlayer[0];
    public FriendRequest[] FriendRequestList { get; private set; } = new FriendRequest[0];
    public string[] FriendRequestsSent { get; private set; } = new string[0];
    public PartyInvite[] PartyInvites { get; private set; } = new PartyInvite[0];
    public Party CurrentParty { get; private set; }
    public QueueInfo Queue { get; private set; } = new QueueInfo();
    public readonly List<ChatLine> ChatLog = new List<ChatLine>();
    // When the queue snapshot above last arrived from a poll, so anything counting down from
    // seconds_left can subtract the snapshot's own age first.
    public float QueueSnapshotAt { get; private set; }
    // The account server's own clock at the moment our most recent poll was built. Zero until
    // the first poll ever lands.
    public long ServerNow { get; private set; }
    // The game server the account server reports for this account (0 = none).
    public int ServerHere { get; private set; }
    // Set when the last poll failed; cleared by the next good one.
    public bool Offline { get; private set; }
    public bool InParty { get { return CurrentParty != null; } }
    public bool IsMuted(int accountId) { foreach (MutedPlayer m in Muted) if (m.id == accountId) return true; return false; }
    public bool IsFriend(int accountId) { foreach (Friend f in Friends) if (f.id == accountId) return true; return false; }
    /// <summary>
    /// Reads the last poll's snapshot, so a join or kick only shows up once the following poll
    /// lands.
    /// </summary>
    public bool IsInMyParty(int accountId)
    {
        // Membership in the current party, as of the last poll.
        if (CurrentParty == null) return false;
        foreach (Friend m in CurrentParty.members) if (m.id == accountId) return true;
        return false;
    }
    public int MyId { get; private set; }

    public int ShowcaseMode { get; private set; }
    // True when this account is the leader of its current party.
    public bool IsPartyLeader { get { return CurrentParty != null && MyId != 0 && CurrentParty.leader_id == MyId; } }
    public event Action Changed;
    public event Action<ChatLine> ChatReceived;
    public event Action<string> NoticeReceived;

    void Awake()
    {
        account = GetComponent<AccountClient>();
        if (account == null) account = gameObject.AddComponent<AccountClient>();
    }

    void Update()
    {
        // A login or logout in either direction wipes everything seen for the previous account and
        // polls at once, so no friends, chat or party leak across accounts.
        if (account.LoggedIn != wasLoggedIn)
        {
            wasLoggedIn = account.LoggedIn;
            ResetSnapshot();
            nextPollAt = 0f;
        }
        // inFlight keeps at most one poll outstanding; it is cleared only inside the reply
        // callback, so a callback that never runs would stop polling.
        if (!wasLoggedIn || inFlight || Time.realtimeSinceStartup < nextPollAt) return;
        Poll();
    }

    // === Polling ===

    // Force the next poll now.
    public void PollNow() { nextPollAt = 0f; }

    void OnApplicationQuit()
    {
        // Leaves the party on quit so other members are not left following a player who is gone;
        // CallOnQuit is used because a normal callback may never run during shutdown.
        if (account != null && account.LoggedIn && InParty) account.CallOnQuit("POST", "/api/party/leave", "{}");
    }

    void Poll()
    {
        inFlight = true;
        string status = StatusProvider != null ? StatusProvider() : "browsing";
        // status goes into the query string unencoded, so StatusProvider must return URL-safe
        // text.
        account.Call("GET", "/api/poll?since=" + lastChatId + "&status=" + status + "&server=" + ServerId + "&chans=" + ChatChannels.PollList(), null, (http, text) =>
        {
            inFlight = false;
            // The reply's now-slower next poll is set before any outcome check, so failures and
            // 401s retry at the lobby or match cadence; a good reply while queued overrides it
            // below.
            nextPollAt = Time.realtimeSinceStartup + ((status == "match") ? MatchPollSeconds : LobbyPollSeconds);
            PollReply reply = null;
            try { reply = string.IsNullOrEmpty(text) ? null : JsonUtility.FromJson<PollReply>(text); }
            catch (Exception) { }
            // A 401 does not mark the client offline or touch the snapshot; it asks AccountClient
            // to revive the session and waits for the next scheduled poll.
            if (http == 401) { account.RestoreSession(delegate (bool ok) { return; }); return; }      // session lapsed (blip) — try once to revive it
            if (http != 200 || reply == null || !reply.ok)
            {
                // Changed fires only on the online -> offline edge, so repeated failures do not
                // redraw the overlay every interval.
                if (!Offline) { Offline = true; Changed?.Invoke(); }
                return;
            }
            // The previous state is captured before clearing so Apply can force one Changed on the
            // return from offline.
            bool wasOffline = Offline;
            Offline = false;
            Apply(reply, wasOffline);
            // While queued, poll at the faster cadence.
            if (Queue.state != "none") nextPollAt = Time.realtimeSinceStartup + QueuePollSeconds;
        });
    }

    void Apply(PollReply reply, bool forceChanged)
    {
        ServerNow = reply.now;
        ServerHere = reply.server_here;
        MyId = reply.me_id;
        ShowcaseMode = reply.showcase_mode;
        account.SetUsernameFromServer(reply.me, reply.hide_name);
        account.SetTermsNeeded(reply.terms_needed);
        account.SetWarning(reply.warning, reply.warning_id);
        // The notice is raised on every poll that carries one; it is not part of the signature and
        // does not by itself trigger Changed.
        if (!string.IsNullOrEmpty(reply.notice)) NoticeReceived?.Invoke(reply.notice);
        Friends = reply.friends ?? new Friend[0];
        Muted = reply.muted ?? new MutedPlayer[0];
        FriendRequestList = reply.friend_request_list ?? new FriendRequest[0];
        FriendRequestsSent = reply.friend_requests_sent ?? new string[0];
        PartyInvites = reply.party_invites ?? new PartyInvite[0];
        // A party without a code counts as no party, so InParty and IsPartyLeader stay false for
        // an empty object the JSON parser fills in.
        CurrentParty = (reply.party != null && !string.IsNullOrEmpty(reply.party.code)) ? reply.party : null;
        // members is normalised to an empty array so IsInMyParty and Signature can iterate it
        // without a null check.
        if (CurrentParty != null && CurrentParty.members == null) CurrentParty.members = new Friend[0];
        // A queue with no state becomes a fresh QueueInfo whose state is "none", which is the
        // value the poll cadence check compares against.
        Queue = (reply.queue != null && !string.IsNullOrEmpty(reply.queue.state)) ? reply.queue : new QueueInfo();
        // Stamped on every good poll, even when the queue did not change, so seconds_left is
        // always read against the reply it came with.
        QueueSnapshotAt = Time.realtimeSinceStartup;

        // lastChatId only moves forward, so a reply carrying an older id cannot make the next poll
        // ask for chat that was already delivered.
        if (reply.last_chat_id > lastChatId) lastChatId = reply.last_chat_id;
        if (reply.chat != null)
        {
            foreach (ChatLine line in reply.chat) { ChatLog.Add(line); ChatReceived?.Invoke(line); }
            // The log keeps the newest 200 lines; e.g. 195 held plus 10 new is 205, so the oldest
            // 5 are dropped. ChatReceived has already fired for every line, dropped or not.
            if (ChatLog.Count > 200) ChatLog.RemoveRange(0, ChatLog.Count - 200);
        }

        // forceChanged is the offline -> online transition: it always notifies, even when
        // the snapshot itself is unchanged.
        string signature = Signature();
        if (!forceChanged && signature == lastSignature) return;
        lastSignature = signature;
        Changed?.Invoke();
    }

    /// <summary>
    /// Builds a string from everything the overlay shows; Apply compares it with the last one to
    /// decide whether Changed fires. A field left out here will not cause a redraw when only it
    /// changes.
    /// </summary>
    string Signature()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append('w').Append(ShowcaseMode).Append('s').Append(ServerHere);
        foreach (Friend f in Friends) sb.Append(f.id).Append(f.name).Append(f.online ? '+' : '-').Append(f.status).Append(f.badge != null && f.badge.placed ? f.badge.label : "").Append('|');
        // The '#' separators keep neighbouring lists from running together, so moving an entry
        // from one list to another still changes the string.
        sb.Append('#');
        foreach (FriendRequest fr in FriendRequestList) sb.Append(fr.id).Append(fr.name).Append('|');
        sb.Append('#');
        foreach (string name in FriendRequestsSent) sb.Append(name).Append('|');
        sb.Append('#');
        foreach (PartyInvite invite in PartyInvites) sb.Append(invite.party_id).Append(invite.from).Append('|');
        sb.Append('#').Append(MyId);
        // Only these queue fields count; waited, seconds_left, team and total can change without a
        // redraw, which avoids redrawing on every one-second tick.
        sb.Append('q').Append(Queue.state).Append(Queue.per_team).Append(Queue.match_id).Append(Queue.accepted).Append(Queue.you_accepted).Append(Queue.create).Append(Queue.game != null ? Queue.game.port : 0).Append(Queue.searching);
        foreach (MutedPlayer mp in Muted) sb.Append('m').Append(mp.id);
        if (CurrentParty != null)
        {
            sb.Append(CurrentParty.code).Append(CurrentParty.leader_id);
            foreach (Friend m in CurrentParty.members) sb.Append(m.id).Append(m.name).Append(m.online ? '+' : '-').Append(m.status).Append(m.badge != null && m.badge.placed ? m.badge.label : "").Append('|');
            // `stamp` changes on every announce, so a re-announce of the same port still redraws.
            if (CurrentParty.game != null) sb.Append(CurrentParty.game.port).Append('/').Append(CurrentParty.game.stamp);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Muted, ServerHere, MyId and ShowcaseMode are left as they are; the next poll overwrites
    /// them.
    /// </summary>
    void ResetSnapshot()
    {
        Friends = new Friend[0];
        FriendRequestList = new FriendRequest[0];
        FriendRequestsSent = new string[0];
        PartyInvites = new PartyInvite[0];
        CurrentParty = null;
        Queue = new QueueInfo();
        lastChatId = 0;
        ChatLog.Clear();
        // Clearing the signature makes the first poll after a reset always notify.
        lastSignature = string.Empty;
        Offline = false;
        Changed?.Invoke();
    }

    // === Actions ===
    // Each returns null on success or a message for the HUD, and triggers a refresh poll so
    // the lists here update without waiting.

    void Act(string path, string body, Action<string> done)
    {
        // A null body is sent as an empty JSON object, so actions with no arguments still post
        // valid JSON.
        account.Call("POST", path, body ?? "{}", (http, text) =>
        {
            string error = null;
            if (http != 200)
            {
                // The server's own error text is preferred; a body that is not JSON or has no
                // error falls back to a generic message.
                try { error = JsonUtility.FromJson<ErrorReply>(text)?.error; } catch (Exception) { }
                // Status 0 is treated as no response at all, as distinct from a server that
                // answered with an error code.
                if (string.IsNullOrEmpty(error)) error = (http == 0) ? "Can't reach the account server." : "Server error (" + http + ").";
            }
            done?.Invoke(error);
            // The refresh runs on failure as well as success, so the lists reflect the server's
            // view either way.
            PollNow();
        });
    }

    /// <summary>
    /// Builds a one-field JSON object; the value is escaped but the key is inserted as given, so
    /// keys must be plain literals.
    /// </summary>
    static string Name(string key, string value) { return "{\"" + key + "\":\"" + AccountClient.Escape(value) + "\"}"; }

    public void AddFriend(string username, Action<string> done) { Act("/api/friends/add", Name("username", username), done); }
    public void RespondFriend(string username, bool accept, Action<string> done) { Act("/api/friends/respond", "{\"username\":\"" + AccountClient.Escape(username) + "\",\"accept\":" + (accept ? "true" : "false") + "}", done); }
    // Answer a request by its account id rather than by name.
    public void RespondFriendById(int accountId, bool accept, Action<string> done) { Act("/api/friends/respond", "{\"id\":" + accountId + ",\"accept\":" + (accept ? "true" : "false") + "}", done); }
    public void RemoveFriend(string username, Action<string> done) { Act("/api/friends/remove", Name("username", username), done); }

    // These key on the account id the lists already carry, not on a name.
    static string Id(int accountId) { return "{\"id\":" + accountId + "}"; }
    public void AddFriendById(int accountId, Action<string> done) { Act("/api/friends/add", Id(accountId), done); }
    public void RemoveFriendById(int accountId, Action<string> done) { Act("/api/friends/remove", Id(accountId), done); }
    public void InviteToPartyById(int accountId, Action<string> done) { Act("/api/party/invite", Id(accountId), done); }
    public void MuteById(int accountId, Action<string> done) { Act("/api/mute", Id(accountId), done); }
    public void UnmuteById(int accountId, Action<string> done) { Act("/api/unmute", Id(accountId), done); }
    public void MuteByName(string username, Action<string> done) { Act("/api/mute", Name("username", username), done); }
    public void UnmuteByName(string username, Action<string> done) { Act("/api/unmute", Name("username", username), done); }

    // One entry point for every channel: `channel` is a plain string tag from
    // ChatChannels, and `to` is only set for a whisper.
    public void SendChat(string channel, string text, string to, Action<string> done)
    {
        // channel is inserted without escaping, so it must be one of the plain tags from
        // ChatChannels; text and to are escaped.
        string body = "{\"channel\":\"" + channel + "\",\"text\":\"" + AccountClient.Escape(text) + "\"" + (string.IsNullOrEmpty(to) ? "" : ",\"to\":\"" + AccountClient.Escape(to) + "\"") + "}";
        Act("/api/chat/send", body, done);
    }

    public void SetShowcase(int mode, Action<string> done)
    {
        Act("/api/account/settings", "{\"showcase_mode\":" + mode + "}", done);
    }

    public void CreateParty(Action<string> done) { Act("/api/party/create", null, done); }
    public void InviteToParty(string username, Action<string> done) { Act("/api/party/invite", Name("username", username), done); }
    public void RespondPartyInvite(int partyId, bool accept, Action<string> done) { Act("/api/party/respond", "{\"party_id\":" + partyId + ",\"accept\":" + (accept ? "true" : "false") + "}", done); }
    public void JoinPartyByCode(string code, Action<string> done) { Act("/api/party/join", Name("code", code), done); }
    public void LeaveParty(Action<string> done) { Act("/api/party/leave", null, done); }
    public void KickFromParty(int accountId, Action<string> done) { Act("/api/party/kick", "{\"id\":" + accountId + "}", done); }

    // Match queue: `per_team` is the team size searched for. The Changed event from the
    // following poll is what tells subscribers to redraw the result.
    public void QueueJoin(int perTeam, Action<string> done) { Act("/api/queue/join", "{\"per_team\":" + perTeam + "}", done); }
    public void QueueLeave(Action<string> done = null) { Act("/api/queue/leave", null, done); }
    public void QueueAccept(Action<string> done = null) { Act("/api/queue/accept", null, done); }
    public void QueueAnnounceGame(string address, int port, Action<string> done = null) { Act("/api/queue/game", "{\"address\":\"" + AccountClient.Escape(address) + "\",\"port\":" + port + "}", done); }

    // Announce a game for the whole party to follow.
    public void AnnounceGame(string address, int port, string name, Action<string> done = null) { Act("/api/party/game", "{\"game\":{\"address\":\"" + AccountClient.Escape(address) + "\",\"port\":" + port + ",\"name\":\"" + AccountClient.Escape(name) + "\"}}", done); }
    // Withdraw the party's announced game.
    public void ClearAnnouncedGame(Action<string> done = null) { Act("/api/party/game", "{\"game\":null}", done); }
}
