using System;
using System.IO;
using UnityEngine;

/// <summary>The updater's check address, its offer rules and its file handling.</summary>
public partial class AutoUpdater
{
    /// <summary>Where latest.json is read: beside the downloads.</summary>
    static string CheckUrl => "https://" + GameVersion.DownloadUrl + "/latest.json";

    /// <summary>True when latest.json offers a build of this game other than the installed one, with a file and its hash.</summary>
    bool SameGameVersion(LatestInfo info)
    {
        return !string.IsNullOrEmpty(info.path) && !string.IsNullOrEmpty(info.sha256)
            && (installed == null || info.build != installed.build_id);
    }

    /// <summary>True when the update changes the protocol, so it plays on other servers than this build.</summary>
    static bool MakesMultiplayerMatch(LatestInfo info)
    {
        return info.protocol != GameVersion.Protocol;
    }

    static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception e) { Debug.LogWarning("[AutoUpdater] could not delete " + file + ": " + e.Message); }
    }

    static void TryDeleteTree(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception e) { Debug.LogWarning("[AutoUpdater] could not delete " + dir + ": " + e.Message); }
    }

    /// <summary>The folder inside the unpacked update that holds the player (the zip may wrap it in a top folder).</summary>
    static string FindStagedRoot(string dir)
    {
        string exe = GameVersion.InstallFolder + ".exe";
        if (File.Exists(Path.Combine(dir, exe))) return dir;
        foreach (string sub in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
            if (File.Exists(Path.Combine(sub, exe))) return sub;
        string[] top = Directory.GetDirectories(dir);
        return top.Length == 1 && Directory.GetFiles(dir).Length == 0 ? top[0] : dir;
    }
}
