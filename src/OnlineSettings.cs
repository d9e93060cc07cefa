using UnityEngine;

/// <summary>
/// Persisted Play Online preferences: the server picker's choices and the team size of a new game.
/// Saved on every set, like the other local preferences.
/// </summary>
public static class OnlineSettings
{
    const string LastServerKey = "cs_online_start_last";
    const string CompatibleKey = "cs_online_compatible_only";
    const string HostKey = "cs_online_last_host";
    const string TeamSizeKey = "cs_online_team_size";

    /// <summary>Start the server picker on the last server played (off unless chosen).</summary>
    public static bool StartWithLastServer
    {
        get => PlayerPrefs.GetInt(LastServerKey, 0) != 0;
        set { PlayerPrefs.SetInt(LastServerKey, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    /// <summary>Show only servers of this game version (on unless turned off).</summary>
    public static bool CompatibleOnly
    {
        get => PlayerPrefs.GetInt(CompatibleKey, 1) != 0;
        set { PlayerPrefs.SetInt(CompatibleKey, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    /// <summary>Host of the server last chosen; empty when none.</summary>
    public static string LastServerHost
    {
        get => PlayerPrefs.GetString(HostKey, string.Empty);
        set { PlayerPrefs.SetString(HostKey, value ?? string.Empty); PlayerPrefs.Save(); }
    }

    /// <summary>Players per team of a game created from the browse screen, 1 to 3.</summary>
    public static int CreateTeamSize
    {
        get => Mathf.Clamp(PlayerPrefs.GetInt(TeamSizeKey, 1), 1, 3);
        set { PlayerPrefs.SetInt(TeamSizeKey, Mathf.Clamp(value, 1, 3)); PlayerPrefs.Save(); }
    }
}
