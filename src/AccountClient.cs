using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The game's side of the account server: sign-in, the saved session, stats, ranks, the ladder,
/// the legal texts, staff warnings, the server list and signed tickets for the game servers.
/// Every request goes to <see cref="BaseUrl"/> through UnityWebRequest with JSON bodies; a
/// signed-in request carries the session token as "Authorization: Bearer TOKEN". The session
/// token and the username are kept in PlayerPrefs, so the next run starts signed in and checks
/// the session with <see cref="RestoreSession"/>. Callbacks run on the main thread.
/// </summary>
public class AccountClient : MonoBehaviour
{
    /// <summary>The command-line flag that points the game at an account server.</summary>
    const string ServerFlag = "-accountserver=";

    /// <summary>PlayerPrefs key holding the account server's address (used when the flag is absent).</summary>
    const string ServerPrefKey = "cs_account_server";

    /// <summary>The address used when neither the flag nor the PlayerPrefs key gives one.</summary>
    const string DefaultBaseUrl = "http://127.0.0.1:8080";

    const string SessionPrefKey = "cs_account_session";
    const string UserPrefKey = "cs_account_user";
    const string UnreachableMessage = "Can't reach the account server.";

    static string baseUrl;

    /// <summary>
    /// The account server's address without a trailing slash: <c>-accountserver=URL</c> on the
    /// command line, else the PlayerPrefs key <c>cs_account_server</c>, else
    /// <c>http://127.0.0.1:8080</c>. Read once; setting it (tests) overrides all three.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            if (baseUrl == null) baseUrl = ResolveBaseUrl();
            return baseUrl;
        }
        set
        {
            baseUrl = string.IsNullOrEmpty(value) ? null : value.TrimEnd('/');
        }
    }

    /// <summary>A player's rank in one match length (1v1, 2v2, 3v3), and a ladder row.</summary>
    [Serializable]
    public class RankInfo
    {
        public string name;
        public int pos;
        public int wins;
        public int losses;
        public int per_team;
        /// <summary>False until the placement games are played; label then says how many are left.</summary>
        public bool placed;
        public string tier;
        public int tier_index;
        /// <summary>The step within the tier as pips: "01", "10" or "11" (empty for MCP).</summary>
        public string binary;
        public string label;
        /// <summary>Position among the MCP tier, 0 below it.</summary>
        public int mcp_pos;
    }

    /// <summary>The signed-in player's record and ranks.</summary>
    [Serializable]
    public class Stats
    {
        public int won;
        public int lost;
        public int left_early;
        public RankInfo[] ranks;
    }

    /// <summary>The published Terms of Service and Privacy Policy, and their version.</summary>
    [Serializable]
    public class Legal
    {
        public int Version;
        public string Terms;
        public string Privacy;
    }

    /// <summary>One game server (a directory) the account server lists.</summary>
    [Serializable]
    public class ServerEntry
    {
        public int id;
        public string name = string.Empty;
        public string region = string.Empty;
        public string host = string.Empty;
        public int port;
        public bool official;
        public bool accepting;
        public int capacity;
        public int games;
        public int players;
        /// <summary>The game version the server runs (0 = unknown).</summary>
        public int protocol;
        /// <summary>Path under BaseUrl where the client for that version is offered, or empty.</summary>
        public string client = string.Empty;
        /// <summary>Set when staff hold the server back.</summary>
        public HeldInfo held;
    }

    /// <summary>Why a server is held back, and until when (Unix seconds, 0 = open-ended).</summary>
    [Serializable]
    public class HeldInfo
    {
        public string reason;
        public long until;
    }

    // ---- Wire shapes (what the account server sends and takes) ----

    [Serializable]
    class ErrorReply
    {
        public bool ok;
        public string error;
    }

    [Serializable]
    class SessionReply
    {
        public bool ok;
        public string error;
        public string token;
        public string username;
        public int terms_needed;
        public string warning;
        public int warning_id;
    }

    [Serializable]
    class StatsReply
    {
        public bool ok;
        public int won;
        public int lost;
        public int left_early;
        public RankInfo[] ranks;
    }

    [Serializable]
    class LadderReply
    {
        public bool ok;
        public RankInfo[] players;
    }

    [Serializable]
    class LegalReply
    {
        public int version;
        public string terms;
        public string privacy;
    }

    [Serializable]
    class ServersReply
    {
        public bool ok;
        public ServerEntry[] servers;
    }

    [Serializable]
    class TicketReply
    {
        public bool ok;
        public string error;
        public string ticket;
    }

    [Serializable]
    class Credentials
    {
        public string username;
        public string password;
        public string invite;
        public string email;
        public int legal_version;
    }

    [Serializable]
    class VersionBody
    {
        public int version;
    }

    [Serializable]
    class IdBody
    {
        public int id;
    }

    [Serializable]
    class HostBody
    {
        public string host;
    }

    string sessionToken = string.Empty;
    bool loaded;
    readonly List<Action<bool>> restoreWaiters = new List<Action<bool>>();

    /// <summary>True while a session token is held (also right after start when one was saved).</summary>
    public bool LoggedIn
    {
        get
        {
            LoadSaved();
            return sessionToken.Length > 0;
        }
    }

    /// <summary>The signed-in account's name, or null for a guest.</summary>
    public string Username { get; private set; }

    /// <summary>The terms version the player still has to accept (0 = none).</summary>
    public int TermsNeeded { get; private set; }

    /// <summary>The staff warning waiting for acknowledgement (0 = none).</summary>
    public int WarningId { get; private set; }

    /// <summary>The text of the waiting warning.</summary>
    public string WarningText { get; private set; }

    /// <summary>The stats from the last successful GetStats (a new object each time), or null.</summary>
    public Stats LastStats { get; private set; }

    void Awake()
    {
        LoadSaved();
    }

    /// <summary>Reads the saved session once.</summary>
    void LoadSaved()
    {
        if (loaded) return;
        loaded = true;
        sessionToken = PlayerPrefs.GetString(SessionPrefKey, string.Empty);
        if (sessionToken.Length > 0)
        {
            Username = PlayerPrefs.GetString(UserPrefKey, string.Empty);
        }
    }

    static string ResolveBaseUrl()
    {
        foreach (string argument in Environment.GetCommandLineArgs())
        {
            if (argument.StartsWith(ServerFlag) && argument.Length > ServerFlag.Length)
            {
                return argument.Substring(ServerFlag.Length).Trim().TrimEnd('/');
            }
        }
        string saved = PlayerPrefs.GetString(ServerPrefKey, string.Empty).Trim();
        return saved.Length > 0 ? saved.TrimEnd('/') : DefaultBaseUrl;
    }

    /// <summary>Text escaped for the inside of a JSON string (quotes not added).</summary>
    public static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length + 8);
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    // ---- Session ----

    /// <summary>Signs in. The callback gets null on success, else the server's message.</summary>
    public void Login(string username, string password, Action<string> done)
    {
        var body = new Credentials { username = (username ?? string.Empty).Trim(), password = password ?? string.Empty };
        Call("POST", "/api/login", JsonUtility.ToJson(body), (code, text) => FinishAuth("Login", code, text, done));
    }

    /// <summary>Creates an account and signs in; <paramref name="legalVersion"/> is the terms version accepted.</summary>
    public void Register(string username, string password, string invite, string email, int legalVersion, Action<string> done)
    {
        var body = new Credentials
        {
            username = (username ?? string.Empty).Trim(),
            password = password ?? string.Empty,
            invite = (invite ?? string.Empty).Trim(),
            email = (email ?? string.Empty).Trim(),
            legal_version = legalVersion,
        };
        Call("POST", "/api/register", JsonUtility.ToJson(body), (code, text) => FinishAuth("Register", code, text, done));
    }

    void FinishAuth(string what, int code, string text, Action<string> done)
    {
        SessionReply reply = Parse<SessionReply>(text);
        if (code != 200 || reply == null || !reply.ok || string.IsNullOrEmpty(reply.token))
        {
            string error = ErrorOf(code, text);
            Debug.LogWarning("[AccountClient] " + what + " failed: " + error);
            done?.Invoke(error);
            return;
        }
        sessionToken = reply.token;
        Username = reply.username;
        PlayerPrefs.SetString(SessionPrefKey, sessionToken);
        PlayerPrefs.SetString(UserPrefKey, Username ?? string.Empty);
        PlayerPrefs.Save();
        ApplySession(reply);
        LastStats = null;
        Debug.Log("[AccountClient] " + what + " ok: signed in as " + Username);
        done?.Invoke(null);
    }

    void ApplySession(SessionReply reply)
    {
        if (!string.IsNullOrEmpty(reply.username)) Username = reply.username;
        TermsNeeded = reply.terms_needed;
        SetWarning(reply.warning, reply.warning_id);
    }

    /// <summary>Signs out here at once and tells the server to end the session.</summary>
    public void Logout()
    {
        if (!LoggedIn) return;
        Call("POST", "/api/logout", "{}", null);
        ClearSession();
        Debug.Log("[AccountClient] Logged out.");
    }

    void ClearSession()
    {
        sessionToken = string.Empty;
        Username = null;
        TermsNeeded = 0;
        WarningId = 0;
        WarningText = null;
        LastStats = null;
        PlayerPrefs.DeleteKey(SessionPrefKey);
        PlayerPrefs.DeleteKey(UserPrefKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Checks the saved session with the server. True when it is still good; a refused session
    /// (401) signs out; no answer keeps the session for a later try. Calls made while one check
    /// is running share its answer.
    /// </summary>
    public void RestoreSession(Action<bool> done)
    {
        if (!LoggedIn)
        {
            done?.Invoke(false);
            return;
        }
        restoreWaiters.Add(done);
        if (restoreWaiters.Count > 1) return;
        string token = sessionToken;
        Call("GET", "/api/session", null, (code, text) =>
        {
            bool ok = false;
            SessionReply reply = Parse<SessionReply>(text);
            if (token != sessionToken)
            {
                // Signed in or out meanwhile: the answer is about a session that is gone.
                ok = LoggedIn;
            }
            else if (code == 200 && reply != null && reply.ok)
            {
                ApplySession(reply);
                PlayerPrefs.SetString(UserPrefKey, Username ?? string.Empty);
                PlayerPrefs.Save();
                ok = true;
                Debug.Log("[AccountClient] Session restored for " + Username);
            }
            else if (code == 401)
            {
                Debug.Log("[AccountClient] The saved session has ended; signed out.");
                ClearSession();
            }
            else
            {
                Debug.LogWarning("[AccountClient] Could not check the session: " + ErrorOf(code, text));
            }
            Action<bool>[] waiting = restoreWaiters.ToArray();
            restoreWaiters.Clear();
            foreach (Action<bool> waiter in waiting) waiter?.Invoke(ok);
        });
    }

    /// <summary>The name the server knows this account by (from the social poll).</summary>
    public void SetUsernameFromServer(string name, bool hideName)
    {
        // hideName only hides the name from other players; this client keeps showing its own.
        if (!LoggedIn || string.IsNullOrEmpty(name) || name == Username) return;
        Username = name;
        PlayerPrefs.SetString(UserPrefKey, name);
    }

    /// <summary>The terms version still to accept (0 = none), from the social poll.</summary>
    public void SetTermsNeeded(int version)
    {
        TermsNeeded = Math.Max(0, version);
    }

    /// <summary>The staff warning waiting for acknowledgement (id 0 = none), from the social poll.</summary>
    public void SetWarning(string text, int id)
    {
        WarningId = id > 0 ? id : 0;
        WarningText = WarningId > 0 ? text ?? string.Empty : null;
    }

    // ---- Account data ----

    /// <summary>Fetches this account's stats into LastStats; the callback gets them, or null on failure.</summary>
    public void GetStats(Action<Stats> done)
    {
        if (!LoggedIn)
        {
            done?.Invoke(null);
            return;
        }
        Call("GET", "/api/stats", null, (code, text) =>
        {
            StatsReply reply = code == 200 ? Parse<StatsReply>(text) : null;
            if (reply == null || !reply.ok)
            {
                Debug.LogWarning("[AccountClient] Stats failed: " + ErrorOf(code, text));
                done?.Invoke(null);
                return;
            }
            LastStats = new Stats { won = reply.won, lost = reply.lost, left_early = reply.left_early, ranks = reply.ranks ?? new RankInfo[0] };
            done?.Invoke(LastStats);
        });
    }

    /// <summary>The top of the ladder for a match length (1..3); null on failure, empty when nobody is ranked.</summary>
    public void GetLadder(int perTeam, Action<RankInfo[]> done)
    {
        Call("GET", "/api/ladder?mode=" + perTeam, null, (code, text) =>
        {
            LadderReply reply = code == 200 ? Parse<LadderReply>(text) : null;
            if (reply == null || !reply.ok)
            {
                Debug.LogWarning("[AccountClient] Ladder failed: " + ErrorOf(code, text));
                done?.Invoke(null);
                return;
            }
            done?.Invoke(reply.players ?? new RankInfo[0]);
        });
    }

    /// <summary>The legal texts and their version; null when they could not be read.</summary>
    public void GetLegal(Action<Legal> done)
    {
        Call("GET", "/api/legal", null, (code, text) =>
        {
            LegalReply reply = code == 200 ? Parse<LegalReply>(text) : null;
            if (reply == null)
            {
                Debug.LogWarning("[AccountClient] Legal texts failed: " + ErrorOf(code, text));
                done?.Invoke(null);
                return;
            }
            done?.Invoke(new Legal { Version = reply.version, Terms = reply.terms ?? string.Empty, Privacy = reply.privacy ?? string.Empty });
        });
    }

    /// <summary>Records that this account accepts terms version <paramref name="version"/>; null on success, else a message.</summary>
    public void AcceptTerms(int version, Action<string> done)
    {
        string body = JsonUtility.ToJson(new VersionBody { version = version });
        Call("POST", "/api/terms/accept", body, (code, text) =>
        {
            if (code != 200)
            {
                done?.Invoke(ErrorOf(code, text));
                return;
            }
            if (TermsNeeded <= version) TermsNeeded = 0;
            Debug.Log("[AccountClient] Accepted terms version " + version);
            done?.Invoke(null);
        });
    }

    /// <summary>Deletes the account (the typed name and the password confirm it) and signs out; null on success.</summary>
    public void DeleteAccount(string username, string password, Action<string> done)
    {
        var body = new Credentials { username = username ?? string.Empty, password = password ?? string.Empty };
        Call("POST", "/api/account/delete", JsonUtility.ToJson(body), (code, text) =>
        {
            if (code != 200)
            {
                done?.Invoke(ErrorOf(code, text));
                return;
            }
            Debug.Log("[AccountClient] Account " + Username + " deleted.");
            ClearSession();
            done?.Invoke(null);
        });
    }

    /// <summary>Acknowledges staff warning <paramref name="id"/>; null on success, else a message.</summary>
    public void AcknowledgeWarning(int id, Action<string> done)
    {
        string body = JsonUtility.ToJson(new IdBody { id = id });
        Call("POST", "/api/warnings/ack", body, (code, text) =>
        {
            if (code != 200)
            {
                done?.Invoke(ErrorOf(code, text));
                return;
            }
            if (WarningId == id) SetWarning(null, 0);
            done?.Invoke(null);
        });
    }

    /// <summary>
    /// A signed ticket proving this account to the game server at <paramref name="host"/>. The
    /// callback gets (ticket, null) or (null, message).
    /// </summary>
    public void GetTicket(string host, Action<string, string> done)
    {
        if (!LoggedIn)
        {
            done?.Invoke(null, "Log in first.");
            return;
        }
        string body = JsonUtility.ToJson(new HostBody { host = host ?? string.Empty });
        Call("POST", "/api/ticket", body, (code, text) =>
        {
            TicketReply reply = code == 200 ? Parse<TicketReply>(text) : null;
            if (reply == null || !reply.ok || string.IsNullOrEmpty(reply.ticket))
            {
                string error = ErrorOf(code, text);
                Debug.LogWarning("[AccountClient] Ticket for " + host + " failed: " + error);
                done?.Invoke(null, error);
                return;
            }
            done?.Invoke(reply.ticket, null);
        });
    }

    /// <summary>The listed game servers; null when the list could not be read.</summary>
    public void GetServers(Action<ServerEntry[]> done)
    {
        Call("GET", "/api/servers", null, (code, text) =>
        {
            ServersReply reply = code == 200 ? Parse<ServersReply>(text) : null;
            if (reply == null || !reply.ok)
            {
                Debug.LogWarning("[AccountClient] Server list failed: " + ErrorOf(code, text));
                done?.Invoke(null);
                return;
            }
            done?.Invoke(reply.servers ?? new ServerEntry[0]);
        });
    }

    // ---- Requests ----

    /// <summary>
    /// Sends <paramref name="method"/> <paramref name="path"/> (relative to BaseUrl) with an
    /// optional JSON body and the session token when signed in. The callback gets the HTTP status
    /// (0 when the server did not answer) and the reply's text.
    /// </summary>
    public void Call(string method, string path, string body, Action<int, string> done)
    {
        UnityWebRequest request = MakeRequest(method, path, body);
        request.timeout = 20;
        request.SendWebRequest().completed += _ =>
        {
            int code = (int)request.responseCode;
            string text = request.downloadHandler != null ? request.downloadHandler.text : null;
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                code = 0;
                Debug.LogWarning("[AccountClient] " + method + " " + path + ": " + request.error);
            }
            request.Dispose();
            done?.Invoke(code, text ?? string.Empty);
        };
    }

    /// <summary>
    /// Sends a request while the game is quitting: it waits (up to about a second) until the
    /// server has answered, since no callback would run after the last frame.
    /// </summary>
    public void CallOnQuit(string method, string path, string body)
    {
        UnityWebRequest request = MakeRequest(method, path, body);
        request.timeout = 2;
        request.SendWebRequest();
        DateTime giveUp = DateTime.UtcNow.AddSeconds(1.0);
        while (request.responseCode == 0 && !request.isDone && DateTime.UtcNow < giveUp)
        {
            System.Threading.Thread.Sleep(10);
        }
        Debug.Log("[AccountClient] On quit " + method + " " + path + ": " + (request.responseCode != 0 ? "HTTP " + request.responseCode : "no answer"));
    }

    UnityWebRequest MakeRequest(string method, string path, string body)
    {
        var request = new UnityWebRequest(BaseUrl + path, method ?? "GET");
        request.downloadHandler = new DownloadHandlerBuffer();
        if (body != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = "application/json" };
        }
        request.SetRequestHeader("Accept", "application/json");
        if (LoggedIn) request.SetRequestHeader("Authorization", "Bearer " + sessionToken);
        return request;
    }

    static T Parse<T>(string text) where T : class
    {
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            return JsonUtility.FromJson<T>(text);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The server's own error text when it sent one, else a plain message for the status.</summary>
    static string ErrorOf(int code, string text)
    {
        ErrorReply reply = Parse<ErrorReply>(text);
        if (reply != null && !string.IsNullOrEmpty(reply.error)) return reply.error;
        if (code == 0) return UnreachableMessage;
        if (code == 401) return "Your session has ended. Log in again.";
        return "The account server answered with an error (" + code + ").";
    }
}
