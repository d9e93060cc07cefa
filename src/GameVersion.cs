using System;
using UnityEngine;

/// <summary>
/// The game's version, as a protocol number and as a name.
///
/// The names live in Assets/Resources/Versions/leaders.txt, one line per protocol number, in
/// order: the name of protocol N is line N. A protocol without a name there shows as its
/// number.
/// </summary>
public static class GameVersion
{
    /// <summary>This build's protocol number.</summary>
    public const int Protocol = 114;

    /// <summary>Where the latest build can be downloaded.</summary>
    public const string DownloadUrl = "downloads.example/CyberStrike";

    /// <summary>The install folder's name: the player is InstallFolder.exe beside InstallFolder_Data.</summary>
    public static string InstallFolder => Application.productName;

    static string[] names;

    /// <summary>This build's version, as the players name it.</summary>
    public static string Name => NameOf(Protocol);

    /// <summary>The name of any protocol; "version N" for ones this build does not
    /// know.</summary>
    public static string NameOf(int protocol)
    {
        // Loaded once on first use and kept for the life of the program.
        if (names == null)
        {
            var list = Resources.Load<TextAsset>("Versions/leaders");
            // A missing resource gives an empty list, so every protocol then shows as "version N".
            names = list != null ? list.text.Split(new[] { '\n' }, StringSplitOptions.None) : new string[0];
            for (int i = 0; i < names.Length; i++)
                names[i] = names[i].Trim();
        }
        // Lines are 1-based, so protocol N reads names[N - 1]. Zero, negative and out-of-range
        // numbers fall back to "version N".
        return protocol >= 1 && protocol <= names.Length && names[protocol - 1].Length > 0
            ? names[protocol - 1] : "version " + protocol;
    }

    /// <summary>The message shown when this build is out of date.</summary>
    public static string UpdateMessage =>
        "Your game (" + Name + ") is out of date. Download the latest build at downloads.example/CyberStrike and try again.";
}
