/// <summary>
/// The side a seat, unit or zone belongs to. Seats 0-2 play on side A, seats 3-5 on side B;
/// printed as "A" or "B".
/// </summary>
public enum TeamID : byte
{
    /// <summary>Side A (seats 0-2).</summary>
    A = 0,
    /// <summary>Side B (seats 3-5).</summary>
    B = 1,
}
