using UnityEngine;

/// <summary>
/// Client-side bad-word filtering for incoming chat lines.
///
/// Only what this device shows is touched. On by default; the word
/// list is loaded from Resources/ChatFilter/badwords on first use.
///
/// The turn-off tickbox is remembered per device and never shared.
/// </summary>
public static class ChatFilter
{
    const string Pref = "cs_chat_filter";

    static ChatFilterCore core;
    static bool loaded;

    public static bool Enabled
    {
        get { return PlayerPrefs.GetInt(Pref, 1) != 0; }
        set { PlayerPrefs.SetInt(Pref, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    public static void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(Pref);
        PlayerPrefs.Save();
    }

    /// <summary> Masks listed words in text while the filter is on;
    /// without a word list the text is returned unchanged.</summary>
    public static string Apply(string text)
    {
        // Null or empty text, or the filter switched off, returns before the word list is loaded.
        if (string.IsNullOrEmpty(text) || !Enabled) return text;
        if (!loaded)
        {
            // Set before loading so a missing asset is warned about once and not looked up on
            // every line.
            loaded = true;
            var asset = Resources.Load<TextAsset>("ChatFilter/badwords");
            if (asset == null)
                Debug.LogWarning("[ChatFilter] Resources/ChatFilter/badwords is missing: chat is shown unfiltered.");
            else
                core = new ChatFilterCore(asset.text.Split('\n'));
        }
        // With no asset, core stays null and every line is shown as received.
        return core != null ? core.Mask(text) : text;
    }
}
