/// <summary>
/// Managed record of report details: game, race, team, seconds, result, preset fields, target and
/// other players; OtherPlayers is null by default.
/// </summary>
public struct ReportContext
{
    public string GameId;
    public string Race;
    public string Team;
    public int Seconds;
    public string Result;
    public string PresetCategory;
    public string PresetText;
    public string PresetPlayer;
    public int TargetId;
    public string TargetName;
    public string[] OtherPlayers;
}
