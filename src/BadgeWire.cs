using UnityEngine;

/// <summary>
/// Packs a cosmetic player badge into a single value: 2-bit mode, 3-bit tier, 2-bit step and a
/// 16-bit value above them. Modes outside 1..3 pack to 0.
/// </summary>
public static class BadgeWire
{
    /// <summary>
    /// Example: Pack(2, 5, 1, 300) = 2 | 5&lt;&lt;2 | 1&lt;&lt;5 | 300&lt;&lt;8 = 76854.
    /// Out-of-range tier, step and value are clamped, not rejected.
    /// </summary>
    public static uint Pack(int mode, int tier, int step, int mcp)
    {
        if (mode < 1 || mode > 3)
        {
            return 0u;
        }

        return (uint)((mode & 3)
            | ((Mathf.Clamp(tier, 0, 7) & 7) << 2)
            | ((Mathf.Clamp(step, 0, 2) & 3) << 5)
            | ((Mathf.Clamp(mcp, 0, 65535) & 65535) << 8));
    }

    public static void Unpack(uint bits, out int mode, out int tier, out int step, out int mcp)
    {
        // A zero mode after unpacking means no badge.
        mode = (int)bits & 3;
        tier = (int)(bits >> 2) & 7;
        step = (int)(bits >> 5) & 3;
        mcp = (int)(bits >> 8) & 65535;
    }
}
