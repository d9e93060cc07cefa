/// <summary>
/// Byte-backed command kinds numbered 0 to 11 without gaps; None is 0, so a default command reads
/// as None.
/// </summary>
public enum CommandType : byte
{
    None = 0,
    PlaceMarker = 1,
    BuildEconomyUpgrade = 2,
    BuildTierUpgrade = 3,
    BuyUnitUpgrade = 4,
    MoveMarker = 5,
    SetMarkerAbility = 6,
    SelectRace = 7,
    SetHoldFormation = 8,
    Forfeit = 9,
    UnselectRace = 10,
    DigitalWipe = 11,
}
