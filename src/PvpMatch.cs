using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The thoughts file: what the computer's captains were reading during a match,
// saved next to its replay.
[Serializable]
public class AiThoughtFile
{
    public int startTick;
    public int version = 2;
    public string raceA = "";
    public string raceB = "";
    public string[] poolA = new string[0];
    public string[] poolB = new string[0];
    public string[] featureNames = new string[0];
    public List<AiLook> looks = new List<AiLook>();
}

public static class AiFeatures
{
    /// <summary>
    /// Feature names are listed by position, and the file stores a copy of them in featureNames.
    /// Reordering or inserting an entry changes which name each position refers to.
    /// </summary>
    public static readonly string[] Names = new[]
    {
        "confidence",
        "enemyFlying", "enemyAntiAir", "enemySwarm", "enemyArmored", "enemyMelee",
        "enemyRanged", "enemyShielded", "enemyCloaked", "enemyDetectors",
        "myDotted", "myTank", "myDamage", "mySupport", "myControl",
        "bank",
        "wave",
        "ahead", "momentum",
        "myMinibase", "enemyMinibase", "myMainBase", "enemyMainBase",
        "myArmyValue", "enemyArmyValue",
        "enemyHit", "enemyRate", "enemyArmor", "enemyRange", "enemySpeed", "enemyHealth", "enemyOneShot",
        "enemyTankShare", "enemyDamageShare", "enemySupportShare", "enemyControlShare",
        "enemyHealthUp", "enemyAttackUp", "enemyArmorUp", "enemyFlavored",
        "enemyRace0", "enemyRace1", "enemyRace2", "enemyRace3", "enemyRace4", "enemyRace5",
        "myAntiAir", "myFlying", "myArmored", "myRange", "myArmor", "myOneShotSpend",
        "killTimeMine", "killTimeEnemy",
        "timeInMatch",
        "myUnit0", "myUnit1", "myUnit2", "myUnit3", "myUnit4", "myUnit5", "myUnit6", "myUnit7",
        "territory", "myTier"
    };
}

// Write and read the thoughts file beside a replay.
public static class AiThoughtsIO
{
    public const string Suffix = ".thoughts.json";

    public static string PathFor(string replayPath)
    {
        return replayPath + Suffix;
    }

    public static void Save(string replayPath, AiThoughtFile file)
    {
        // The looks are sorted by tick before writing, so the saved file lists them in time order.
        file.looks.Sort((a, b) => a.tick.CompareTo(b.tick));
        File.WriteAllText(PathFor(replayPath), JsonUtility.ToJson(file));
    }

    // Null when the replay has no thoughts file, or the file is unreadable.
    public static AiThoughtFile TryLoad(string replayPath)
    {
        if (string.IsNullOrEmpty(replayPath)) return null;
        try
        {
            var p = PathFor(replayPath);
            return File.Exists(p) ? JsonUtility.FromJson<AiThoughtFile>(File.ReadAllText(p)) : null;
        }
        catch (Exception) { return null; }
    }

    // The latest look the named seat had taken by a replay tick, or null before its first.
    public static AiLook Latest(AiThoughtFile file, int seat, int replayTick)
    {
        AiLook best = null;
        foreach (var look in file.looks)
        {
            if (look.seat != seat) continue;
            // The look's tick counts from startTick, so the offset is added back before comparing
            // against replay ticks.
            if (file.startTick + look.tick > replayTick) continue;
            // On equal ticks the first look in the list is kept.
            if (best == null || look.tick > best.tick) best = look;
        }
        return best;
    }

    // The newest decisions the seat had logged by a replay tick, most recent
    // first, as display strings the page can show as is.
    public static List<string> RecentDecisions(AiThoughtFile file, int seat, int replayTick, int count)
    {
        var newest = new List<KeyValuePair<int, string>>();
        foreach (var look in file.looks)
        {
            if (look.seat != seat) continue;
            // Every decision in a look shares that look's tick.
            int fired = file.startTick + look.tick;
            if (fired > replayTick) continue;
            foreach (var decision in look.decisions) newest.Add(new KeyValuePair<int, string>(fired, decision));
        }
        // Decisions are ordered newest first by the replay tick their look fired on.
        newest.Sort((a, b) => b.Key.CompareTo(a.Key));

        var lines = new List<string>();
        for (int i = 0; i < newest.Count && i < count; i++)
        {
            // Assumes 60 ticks per second. Tick 7500 gives 125 seconds and is shown as "2:05".
            int seconds = newest[i].Key / 60;
            lines.Add(seconds / 60 + ":" + (seconds % 60).ToString("00") + "  " + newest[i].Value);
        }
        return lines;
    }
}
