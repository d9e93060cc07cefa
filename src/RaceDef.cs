using System;

/// <summary>
/// One race of Resources/Races/races.json. Its position in the file is the race index the
/// simulation and the unit catalog use.
/// </summary>
[Serializable]
public class RaceDef
{
    /// <summary>The key unit files, playbooks and icons use ("earthlings").</summary>
    public string id = "";
    public string displayName = "";
    /// <summary>False for a race that has no units yet; the race screen shows it locked.</summary>
    public bool implemented;
    /// <summary>The race's main colour, "#RRGGBB".</summary>
    public string color = "";
    public string description = "";
    /// <summary>The colour of the race's shots, "RRGGBB"; empty leaves each weapon's own.</summary>
    public string projectileColor = "";
}

/// <summary>The wrapper JsonUtility needs around the race list: {"races":[...]}.</summary>
[Serializable]
public class RaceListDef
{
    public RaceDef[] races = new RaceDef[0];
}
