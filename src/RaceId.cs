/// <summary>
/// Race indices (positions in races.json) that code names.
/// </summary>
public enum RaceId : byte
{
    /// <summary>The first race (the humans, "Earthlings"), the fallback race.</summary>
    Human = 0,
}
