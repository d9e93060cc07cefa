/*
 * Two on/off display preferences, each stored in PlayerPrefs as 1 or 0 under its own key. An unset
 * key reads as off, and every write is saved right away.
 */
using UnityEngine;

// Persisted local display preferences.
public static class PingReadout
{
    const string Key = "cs_ping_readout";
    public static bool Enabled
    {
        get => PlayerPrefs.GetInt(Key, 0) != 0;
        set { PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); }
    }
}

public static class WatchingReadout
{
    const string Key = "cs_watching_readout";
    public static bool Enabled
    {
        get => PlayerPrefs.GetInt(Key, 0) != 0;
        set { PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); }
    }
}
