/// <summary>The lobby's computer seats: which team a new computer player joins.</summary>
public partial class RaceSelectController
{
    /// <summary>
    /// The team (0 or 1) with the most open seats for a new computer player, counting the joined
    /// seats within the team size and the computers this machine is still seating; the enemy team
    /// on a tie. <paramref name="full"/> is set when neither team has an open seat.
    /// </summary>
    int TeamForNewComputer(out bool full)
    {
        int perTeam = PlayersPerTeam();
        var taken = new int[2];
        byte joinedMask = lockstepClient.LobbyJoinedMask;
        for (int seat = 0; seat < 6; seat++)
        {
            if (seat % 3 < perTeam && (joinedMask & (1 << seat)) != 0)
            {
                taken[seat / 3]++;
            }
        }
        foreach (var c in lockstepClient.Computers())
        {
            if (!c.Seated)
            {
                taken[c.Team]++;
            }
        }
        int team = taken[1] <= taken[0] ? 1 : 0;
        full = taken[team] >= perTeam;
        return team;
    }
}
