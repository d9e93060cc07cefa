/// <summary>
/// Values of AuraZone.CreepColor (0xRRGGBB) with a meaning of their own.
/// </summary>
public static class CreepColor
{
    /// <summary>The aura paints no creep.</summary>
    public const int None = 0;
}
