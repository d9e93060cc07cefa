using UnityEngine;

/// <summary>
/// Per-device choice of which chat channels are polled. Saved in
/// PlayerPrefs, because it is a personal preference.
/// </summary>
public static class ChatChannels
{
    public const string Lobby = "lobby";
    public const string Server = "server";

    const string PrefAutoLobby = "cs_chat_auto_lobby";
    const string PrefAutoServer = "cs_chat_auto_server";

    /// <summary>
    /// The ready flags make each channel read its "join automatically" setting once per session;
    /// after that only SetJoined changes the joined state.
    /// </summary>
    static bool lobbyReady, serverReady, lobbyJoined, serverJoined;

    public static bool AutoLobby
    {
        get { return PlayerPrefs.GetInt(PrefAutoLobby, 1) != 0; }
        set
        {
            PlayerPrefs.SetInt(PrefAutoLobby, value ? 1 : 0);
            PlayerPrefs.Save();
            // Turning the setting on also joins now, but turning it off leaves the current session
            // joined.
            if (value) SetJoined(Lobby, true);
        }
    }

    public static bool AutoServer
    {
        get { return PlayerPrefs.GetInt(PrefAutoServer, 1) != 0; }
        set
        {
            PlayerPrefs.SetInt(PrefAutoServer, value ? 1 : 0);
            PlayerPrefs.Save();
            if (value) SetJoined(Server, true);
        }
    }

    /// <summary> Both channels are joined by default. A channel whose
    /// "join automatically" setting is off starts unjoined; SetJoined
    /// changes only the current session.</summary>
    public static bool IsJoined(string channel)
    {
        if (channel == Lobby)
        {
            if (!lobbyReady) { lobbyReady = true; lobbyJoined = AutoLobby; }
            return lobbyJoined;
        }
        if (channel == Server)
        {
            if (!serverReady) { serverReady = true; serverJoined = AutoServer; }
            return serverJoined;
        }
        // Unknown channels count as joined, so PollList never drops them through this check.
        return true;   // unknown channels always count as joined
    }

    public static void SetJoined(string channel, bool joined)
    {
        if (channel == Lobby) { lobbyReady = true; lobbyJoined = joined; }
        else if (channel == Server) { serverReady = true; serverJoined = joined; }
    }

    /// <summary>
    /// Deleting the keys brings back the default of 1 on the next read, and both channels are
    /// joined again for this session.
    /// </summary>
    public static void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(PrefAutoLobby);
        PlayerPrefs.DeleteKey(PrefAutoServer);
        PlayerPrefs.Save();
        SetJoined(Lobby, true);
        SetJoined(Server, true);
    }

    /// <summary> The list of channels to poll: "lobby", "server",
    /// "lobby,server" or "none".</summary>
    public static string PollList()
    {
        // Example: lobby joined and server not gives "lobby"; neither gives "none" rather than an
        // empty string.
        bool l = IsJoined(Lobby), s = IsJoined(Server);
        if (l && s) return Lobby + "," + Server;
        if (!l && !s) return "none";
        return l ? Lobby : Server;
    }
}
