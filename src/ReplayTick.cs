/// <summary>
/// Pairs a disconnect mask byte with a jagged array of input commands; Bundle is null by default.
/// </summary>
public struct ReplayTick
{
    public byte DisconnectMask;
    public InputCommand[][] Bundle;
}
