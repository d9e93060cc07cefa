using System.Globalization;
using Unity.Mathematics;

/// <summary>
/// Race colours for the projectile tracer gradient. Values are packed 0xRRGGBB
/// with the HasColor flag set when a race overrides the pool default.
/// </summary>
public static class TracerPalette
{
    /// <summary>Race colour packed into the tracer buffer sets this flag; 0 means use the pool default.</summary>
    public const uint HasColor = 0xFF000000u;

    /// <summary>Share of the race colour mixed onto the team colour. Higher stays closer to the race colour.</summary>
    public const float RaceAccent = 0.35f;

    /// <summary>
    /// Not read in this file; the name suggests it is the boost for Glow, but that is not shown
    /// here.
    /// </summary>
    public const float RaceCrispBoost = 1.0f;

    /// <summary>
    /// Team colour with the race colour mixed in at RaceAccent; the team colour
    /// alone when the race has no override.
    /// </summary>
    public static uint Accented(uint teamColor, uint raceColor)
    {
        return raceColor != 0u ? Mix(teamColor, raceColor, RaceAccent) : teamColor;
    }

    /// <summary>Packed team colour: red for team A, blue otherwise.</summary>
    public static uint TeamColor(TeamID team)
    {
        // Both values carry the 0xFF000000 HasColor byte, as Parse and Mix results do.
        return team != TeamID.A ? 0xFF29D3FFu : 0xFFFF4A3Du;
    }

    /// <summary>RRGGBB string (optional leading '#') to packed; null, empty or invalid means "no override".</summary>
    public static uint Parse(string hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            return 0u;
        }

        string h = hex.TrimStart('#');
        // Only six digits are accepted, so a value with alpha or a three-digit shorthand falls
        // back to no override.
        if (h.Length != 6)
        {
            return 0u;
        }

        if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
        {
            return 0u;
        }

        return HasColor | v;
    }

    public static uint Mix(uint a, uint b, float t)
    {
        // t is clamped to [0,1], and adding 0.5 before the cast rounds each channel to nearest
        // instead of truncating.
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        uint r = (uint)((float)((a >> 16) & 0xFF) + ((float)((b >> 16) & 0xFF) - (float)((a >> 16) & 0xFF)) * t + 0.5f);
        uint g = (uint)((float)((a >> 8) & 0xFF) + ((float)((b >> 8) & 0xFF) - (float)((a >> 8) & 0xFF)) * t + 0.5f);
        uint bl = (uint)((float)(a & 0xFF) + ((float)(b & 0xFF) - (float)(a & 0xFF)) * t + 0.5f);
        // The top byte of the inputs is ignored; the result always carries HasColor.
        return HasColor | r << 16 | g << 8 | bl;
    }

    public static float4 Glow(uint packed, float boost)
    {
        // The top flag byte is ignored, so packed values with or without HasColor produce the same
        // colour.
        float r = ((packed >> 16) & 0xFF) / 255f;
        float g = ((packed >> 8) & 0xFF) / 255f;
        float b = (packed & 0xFF) / 255f;
        return new float4(r * boost, g * boost, b * boost, 1f);
    }
}
