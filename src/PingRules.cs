/// <summary>
/// Byte-backed ping kinds numbered 0 to 7.
/// </summary>
public enum PingKind : byte
{
    Attack = 0,
    Defend = 1,
    Flying = 2,
    Bits = 3,
    TierUp = 4,
    Cloak = 5,
    Wipe = 6,
    Danger = 7,
}

public static class PingRules
{
    public const int MaxPings = 3;
    public const float WindowSeconds = 10f;
    public const int KindCount = 8;
    /// <summary>
    /// 128 is a byte's top bit and lies above every PingKind value, so the flag and a kind never
    /// share a bit; KindCount matches the eight kinds.
    /// </summary>
    public const byte OrderFlag = 128;
}
