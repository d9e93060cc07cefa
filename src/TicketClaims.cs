/// <summary>
/// What a verified account ticket says about its holder (AccountTicket.TryVerify fills it; the
/// relay and the directory read it to seat, group and queue players).
/// </summary>
public struct TicketClaims
{
    /// <summary>Account id; above zero for a real account.</summary>
    public int AccountId;
    /// <summary>Login name.</summary>
    public string Username;
    /// <summary>Name shown to others (the login name when none is set).</summary>
    public string Display;
    /// <summary>Code of the holder's party; empty when not in one.</summary>
    public string PartyCode;
    /// <summary>Members of that party.</summary>
    public int PartySize;
    /// <summary>Id of the ranked match the queue put the holder in; empty when none.</summary>
    public string QueueMatch;
    /// <summary>Team (0 or 1) the queue gave the holder.</summary>
    public int QueueTeam;
    /// <summary>Players per team of the queued match, 0 to 3.</summary>
    public int QueueSize;
    /// <summary>Badge bits packed by BadgeWire.</summary>
    public uint Badge;
    /// <summary>Unix seconds until which the holder's chat is muted.</summary>
    public long MutedUntil;
}
