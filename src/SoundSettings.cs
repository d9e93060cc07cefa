using UnityEngine;

/// <summary>
/// App-wide sound settings: a master volume on the single AudioListener (so it
/// scales everything) and a music gain. Saved with PlayerPrefs.
/// </summary>
public static class SoundSettings
{
    public const int DefaultMaster = 80;
    public const int DefaultMusic = 60;
    public const int DefaultEffects = 100;

    private const string KeyMaster = "cs_vol_master";
    private const string KeyMusic = "cs_vol_music";
    private const string KeyEffects = "cs_vol_effects";
    private const string KeyMuteBackground = "cs_mute_background";

    /// <summary>Overall volume, 0..100 -- scales every sound in the app.</summary>
    public static int Master
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt(KeyMaster, DefaultMaster), 0, 100); }
        // Master applies at once. Unlike MuteInBackground, it is not saved explicitly, so it
        // relies on PlayerPrefs being flushed elsewhere or on quit.
        set { PlayerPrefs.SetInt(KeyMaster, Mathf.Clamp(value, 0, 100)); Apply(); }
    }

    /// <summary>Music level, 0..100.</summary>
    public static int Music
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt(KeyMusic, DefaultMusic), 0, 100); }
        set { PlayerPrefs.SetInt(KeyMusic, Mathf.Clamp(value, 0, 100)); }
    }

    /// <summary>Effects level, 0..100.</summary>
    public static int Effects
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt(KeyEffects, DefaultEffects), 0, 100); }
        set { PlayerPrefs.SetInt(KeyEffects, Mathf.Clamp(value, 0, 100)); }
    }

    /// <summary>Pause all game audio while the app isn't the focused window
    /// (default on; editor play mode always runs).</summary>
    public static bool MuteInBackground
    {
        get { return PlayerPrefs.GetInt(KeyMuteBackground, 1) != 0; }
        set
        {
            PlayerPrefs.SetInt(KeyMuteBackground, value ? 1 : 0);
            PlayerPrefs.Save();
            ApplyFocus(Application.isFocused);
        }
    }

    /// <summary>
    /// A gain runs 0..1, for example Music 60 gives 0.6. Music and Effects are not applied to the
    /// listener here; callers multiply by these values.
    /// </summary>
    public static float MusicGain { get { return Music / 100f; } }
    public static float EffectsGain { get { return Effects / 100f; } }

    public static void ResetToDefaults()
    {
        // Deleting the keys makes each getter fall back to its default constant.
        PlayerPrefs.DeleteKey(KeyMaster);
        PlayerPrefs.DeleteKey(KeyMusic);
        PlayerPrefs.DeleteKey(KeyEffects);
        PlayerPrefs.DeleteKey(KeyMuteBackground);
        PlayerPrefs.Save();
        Apply();
        ApplyFocus(Application.isFocused);
    }

    public static void Apply()
    {
        AudioListener.volume = Master / 100f;
    }

    // Pausing the listener silences every AudioSource.
    private static void ApplyFocus(bool focused)
    {
        // The editor never pauses, so play mode keeps sound while the editor window is unfocused.
        AudioListener.pause = !Application.isEditor && !focused && MuteInBackground;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        // Headless batch-mode runs skip all audio setup and the focus subscription.
        if (Application.isBatchMode)
        {
            return;
        }
        Apply();
        ApplyFocus(Application.isFocused);
        // This subscription is never removed. It lives for the whole app, which is fine because it
        // is installed once before the first scene loads.
        Application.focusChanged += ApplyFocus;
    }
}
