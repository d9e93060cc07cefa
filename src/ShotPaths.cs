using Unity.Mathematics;

// Flight path shapes and launch rhythms for shots, and the offset each path draws from the straight line.
public static class ShotPaths
{
    // Path shapes.
    public const byte Straight = 0;
    public const byte Wobble = 1;     // lateral sine wave
    public const byte Corkscrew = 2;  // circling offset, lateral and vertical
    public const byte Zigzag = 3;     // lateral triangle wave

    // Launch rhythms.
    public const byte Single = 0;
    public const byte Double = 1;
    public const byte Burst = 2;
    public const byte Stream = 3;
    public const byte Twin = 4;
    public const byte Heavy = 5;

    /// <summary>
    /// Drawn shots last at least this long, so very short flights are still visible.
    /// </summary>
    public const float MinDrawnFlightSeconds = 0.35f;

    public static byte PathOf(string name)
    {
        // Null and unknown names fall back to Straight, and case is ignored.
        switch ((name ?? "").ToLowerInvariant())
        {
            case "wobble": return Wobble;
            case "corkscrew": return Corkscrew;
            case "zigzag": return Zigzag;
            default: return Straight;
        }
    }

    public static byte RhythmOf(string name)
    {
        // Null and unknown names fall back to Single.
        switch ((name ?? "").ToLowerInvariant())
        {
            case "double": return Double;
            case "burst": return Burst;
            case "stream": return Stream;
            case "twin": return Twin;
            case "heavy": return Heavy;
            default: return Single;
        }
    }

    // Easing of progress along the path; linear.
    public static float Ease(byte path, float p)
    {
        return p;
    }

    // The shot's offset from the straight line at fraction p of a flight lasting total. Width scales the offset and
    // cycle stretches the wave; both default to 1, and flights shorter than 0.6 stay straight.
    public static float3 Offset(byte path, float p, float total, float3 right, float3 up, float side,
        float width = 1f, float cycle = 1f)
    {
        // Offsets are skipped on flights under 0.6, which would look jittery; this threshold
        // differs from MinDrawnFlightSeconds.
        if (path == Straight || total < 0.6f) return float3.zero;
        // Zero or negative tuning values fall back to 1 rather than collapsing or flipping the
        // wave.
        if (width <= 0f) width = 1f;
        if (cycle <= 0.05f) cycle = 1f;
        float u = p * total;
        // Ramps the offset over the first and last sixth so the shot leaves and arrives on the
        // straight line. Example: p = 0.1 gives 0.6.
        float fadeIn = math.min(1f, math.min(p * 6f, (1f - p) * 6f));
        switch (path)
        {
            case Wobble:
                // Period is 7 * cycle flight units; side flips the wave for mirrored shots.
                return right * (math.sin(u * (math.PI2 / (7f * cycle))) * 0.75f * width * fadeIn * side);
            case Corkscrew:
            {
                // Side flips the direction the corkscrew turns; the vertical part is not mirrored.
                float phase1 = u * (math.PI2 / (4.5f * cycle)) * side;
                return (right * (math.sin(phase1) * 0.65f) + up * (math.cos(phase1) * 0.4f)) * (fadeIn * width);
            }
            case Zigzag:
            {
                // Triangle wave from -1 to 1 with a period of 6 * cycle; the 0.25 phase starts it
                // at zero.
                float sq = math.abs(math.frac(u / (6f * cycle) + 0.25f) * 2f - 1f) * 2f - 1f;
                return right * (sq * 0.9f * width * fadeIn * side);
            }
            default:
                return float3.zero;
        }
    }
}
