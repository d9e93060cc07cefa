using System;
using System.Collections.Generic;

/// <summary>
/// What a replay file says about its match before the ticks: which game it was, who played, who
/// won and how long it ran. Read on its own (ReplayFile.TryReadHeader) to list replays without
/// loading their ticks.
/// </summary>
[Serializable]
public class ReplayHeader
{
    /// <summary>The match's visible game id (such as K7QM2XPD); also names the file.</summary>
    public string GameId;
    /// <summary>The server's match id, empty for a replay saved by the client.</summary>
    public string MatchId;
    /// <summary>Why the match ended, in words.</summary>
    public string Reason;
    /// <summary>The lockstep protocol (game version) that recorded it; only the same one plays it.</summary>
    public int Protocol;
    /// <summary>1, 2 or 3.</summary>
    public int PlayersPerTeam;
    /// <summary>0 for team A, 1 for team B, -1 for no result.</summary>
    public int WinnerTeam = -1;
    /// <summary>The winner is known because somebody forfeited or left.</summary>
    public bool ForfeitWin;
    /// <summary>
    /// How many ticks the file holds. ReplayFile.Write sets it from the ticks it writes, so a
    /// writer never needs to.
    /// </summary>
    public int TickCount;
    /// <summary>UTC seconds; 0 or less means not recorded.</summary>
    public long StartedUnix;
    /// <summary>UTC seconds.</summary>
    public long EndedUnix;
    /// <summary>Never null: writers add to it straight away.</summary>
    public List<PlayerRecord> Players = new List<PlayerRecord>();
}
