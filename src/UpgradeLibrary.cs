using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Shared upgrades that several unit files use. A library file is {"upgrades":[UpgradeDef...]},
/// each entry with its "id"; a unit file names one in its upgrades list as {"use":"id"}, and
/// Expand puts the library's upgrade in that place before the unit file is parsed.
/// </summary>
public static class UpgradeLibrary
{
    [Serializable]
    class LibraryFile
    {
        public UpgradeDef[] upgrades = new UpgradeDef[0];
    }

    static readonly Regex Reference = new Regex("\\{\\s*\"use\"\\s*:\\s*\"([^\"]*)\"\\s*\\}");

    /// <summary>The upgrades of the files in use, as JSON, by id; null when none are in use.</summary>
    static Dictionary<string, string> byId;

    /// <summary>Puts these library files in use for the next parses; null or empty clears them.</summary>
    public static void UseFiles(TextAsset[] files)
    {
        byId = null;
        if (files == null || files.Length == 0) return;
        byId = new Dictionary<string, string>();
        foreach (var file in files)
        {
            if (file == null) continue;
            var parsed = JsonUtility.FromJson<LibraryFile>(file.text);
            if (parsed == null || parsed.upgrades == null) continue;
            foreach (var upgrade in parsed.upgrades)
            {
                if (upgrade == null || string.IsNullOrEmpty(upgrade.id)) continue;
                // A later file's upgrade with the same id replaces the earlier one.
                byId[upgrade.id] = JsonUtility.ToJson(upgrade);
            }
        }
    }

    /// <summary>
    /// The unit file's text with every {"use":"id"} replaced by that library upgrade. With no
    /// library in use the text comes back as it is; an unknown id throws, naming the file.
    /// </summary>
    public static string Expand(string json, string fileName)
    {
        if (byId == null || string.IsNullOrEmpty(json)) return json;
        return Reference.Replace(json, match =>
        {
            string id = match.Groups[1].Value;
            if (byId.TryGetValue(id, out string upgrade)) return upgrade;
            throw new FormatException($"{fileName} uses upgrade \"{id}\", which no library file defines");
        });
    }
}
