using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// <summary>The capture-zone "wave": a glowing wavefront that crosses the zone from the node that
// tipped it, along the zone's own axis, dragging a ribbon of team-colour light and a wake behind it.
//
// <para>Up to <see cref="MaxWaves"/> run at once, in a small pool so they add no garbage. Purely
// cosmetic: the landing callback fires once per wave, and nothing reads the painted texture.</para></summary>
public class ZoneWaveFx
{
    /// <summary>
    /// Total run in unscaled seconds; Tick turns elapsed time into a fraction t of this, so the
    /// wave ignores Time.timeScale and still plays while paused.
    /// </summary>
    public const float Duration = 1.8f;
    /// <summary>
    /// Fraction of Duration at which the landing callback fires, about 0.99 s in; it is also the
    /// weight on the first seam sine and the end of the stitch ramp.
    /// </summary>
    private const float LandAt = 0.55f;

    private const float TexelsPerUnit = 14f;
    /// <summary>
    /// Caps on texture size; SizeTexture lowers texel density so a long or wide zone never
    /// allocates past 384 x 224.
    /// </summary>
    private const int MaxTexW = 384;
    private const int MaxTexH = 224;
    /// <summary>
    /// When this many waves are live, Start lands the new one at once with no visuals.
    /// </summary>
    private const int MaxWaves = 4;
    private const float WaveY = 0.02f; // a hair above the lane plane, so it never z-fights it

    private readonly ZoneGridRenderer overlays;
    private readonly Transform parent;
    private Color32[] pixels;

    private sealed class Wave
    {
        public GameObject Go;
        public Texture2D Tex;
        public Material Mat;
        public float T0;             // unscaled time the wave started
        public float Length;         // world length along the zone axis (node e0 -> e1)
        public float Width;          // cross extent
        public float E0, Sign;       // start coord along the axis; +1 when e1 > e0
        public float ZMin;           // cross coord of the low edge
        public Color Color;
        public byte Team;
        public bool Landed;          // node already flipped (cancel or land)
        public Action OnLand;
        public float Salt;           // noise offset, fixed per wave
        public int TW, TH;
        public float Ppu;            // texels per world unit
        /// <summary>
        /// Reset to -999 on each Start so the cuff of a reused wave starts from scratch.
        /// </summary>
        public float MaxU = -999f;   // furthest the front has got, for the cuff
    }

    private readonly List<Wave> waves = new List<Wave>();
    private readonly List<Wave> spare = new List<Wave>();

    public ZoneWaveFx(ZoneGridRenderer overlays, Transform parent)
    {
        this.overlays = overlays;
        this.parent = parent;
    }

    public int Active { get { return waves.Count; } }
    public bool Full { get { return waves.Count >= MaxWaves; } }

    // <param name="e0">the node the flip reached (the axis coord the wave starts from)</param>
    // <param name="e1">where it is headed (the other node)</param>
    public void Start(float e0, float e1, float zMin, float zMax, bool teamA, Color color, Action onLand)
    {
        // Over the cap the callback still fires synchronously, so the node always flips whether or
        // not a wave is shown.
        if (waves.Count >= MaxWaves)
        {
            // Cap saturated: land at once, with no wave.
            if (onLand != null) onLand();
            return;
        }

        // Pool reuse: the last spare is taken, and its GameObject, texture, material and mesh are
        // kept rather than rebuilt.
        Wave w = spare.Count > 0 ? spare[spare.Count - 1] : NewWave();
        if (spare.Count > 0) spare.RemoveAt(spare.Count - 1);

        w.T0 = Time.unscaledTime;
        w.Length = Mathf.Abs(e1 - e0);
        w.Width = zMax - zMin;
        w.E0 = e0;
        w.Sign = e1 >= e0 ? 1f : -1f;
        w.ZMin = zMin;
        w.Color = color;
        w.Team = (byte)(teamA ? 0 : 1);
        w.Landed = false;
        w.OnLand = onLand;
        w.MaxU = -999f;
        w.Salt = UnityEngine.Random.value * 10f;

        // Sizing has to come after Length and Width are set, and before the first Paint, which
        // sizes its pixel buffer from TW x TH.
        SizeTexture(w);
        BuildQuad(w);
        w.Go.SetActive(true);
        waves.Add(w);
    }

    // Advance and repaint.
    public void Tick()
    {
        float now = Time.unscaledTime;
        // Walks backwards because finished waves are removed from the list inside the loop.
        for (int i = waves.Count - 1; i >= 0; i--)
        {
            Wave w = waves[i];
            float t = (now - w.T0) / Duration;
            // Landing fires exactly once: Landed is set and OnLand cleared before the wave can
            // reach t 1 or be cancelled.
            if (!w.Landed && t >= LandAt) { w.Landed = true; if (w.OnLand != null) w.OnLand(); w.OnLand = null; }
            if (t >= 1f)
            {
                // Covers a frame gap that jumps straight past LandAt to the end, so the callback
                // still fires before the wave is recycled.
                if (!w.Landed) { w.Landed = true; if (w.OnLand != null) w.OnLand(); w.OnLand = null; }
                w.Go.SetActive(false);
                waves.RemoveAt(i);
                spare.Add(w);
                continue;
            }
            Paint(w, t);
        }
    }

    /// <summary>
    /// Frees both live and pooled waves; the landing callbacks of live waves are dropped without
    /// being called.
    /// </summary>
    public void Dispose()
    {
        foreach (Wave w in waves) Destroy(w);
        foreach (Wave w in spare) Destroy(w);
        waves.Clear();
        spare.Clear();
    }

    /// <summary>
    /// Stops pending callbacks from firing while the waves keep playing out their visuals.
    /// </summary>
    public void CancelLandings()
    {
        foreach (Wave w in waves) { w.Landed = true; w.OnLand = null; }
    }

    // ---------------------------------------------------------------------

    private static void Destroy(Wave w)
    {
        if (w.Go != null) UnityEngine.Object.Destroy(w.Go);
        if (w.Tex != null) UnityEngine.Object.Destroy(w.Tex);
        if (w.Mat != null) UnityEngine.Object.Destroy(w.Mat);
    }

    // Texel density capped so the texture stays within MaxTexW x MaxTexH.
    private static void SizeTexture(Wave w)
    {
        // Length and width are floored at 0.5 so a zero-size zone cannot divide by zero. Example:
        // length 40, width 10 gives min(14, 9.6, 22.4) = 9.6 texels per unit, a 384 x 96 texture.
        float ppu = Mathf.Min(TexelsPerUnit, MaxTexW / Mathf.Max(0.5f, w.Length),
                              MaxTexH / Mathf.Max(0.5f, w.Width));
        int tw = Mathf.Clamp(Mathf.CeilToInt(w.Length * ppu), 16, MaxTexW);
        int th = Mathf.Clamp(Mathf.CeilToInt(w.Width * ppu), 8, MaxTexH);
        w.Ppu = ppu;
        // The texture is only reinitialized when the size changes, so reusing a wave on the same
        // zone avoids reallocation.
        if (w.TW != tw || w.TH != th)
        {
            w.TW = tw;
            w.TH = th;
            w.Tex.Reinitialize(tw, th);
        }
    }

    private Wave NewWave()
    {
        Wave w = new Wave();
        w.Go = new GameObject("ZoneWave");
        w.Go.transform.SetParent(parent, false);
        w.Tex = new Texture2D(16, 8, TextureFormat.RGBA32, false);
        w.Tex.wrapMode = TextureWrapMode.Clamp;
        w.Tex.filterMode = FilterMode.Bilinear;
        w.Tex.anisoLevel = 0;
        w.Tex.name = "ZoneWaveTex";
        w.TW = 16; w.TH = 8;

        // With no overlay renderer the material is null and the quad draws nothing; the callbacks
        // still fire.
        w.Mat = overlays != null ? overlays.MakeGhostMaterial(Color.white) : null;
        if (w.Mat != null)
        {
            w.Mat.SetTexture("_BaseMap", w.Tex);
            w.Mat.mainTexture = w.Tex;
        }

        w.Go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "ZoneWaveQuad" };
        MeshRenderer mr = w.Go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = w.Mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.allowOcclusionWhenDynamic = false;
        w.Go.SetActive(false);
        return w;
    }

    // Quad spanning the zone along its own axis, in XZ.
    private static void BuildQuad(Wave w)
    {
        Mesh m = w.Go.GetComponent<MeshFilter>().sharedMesh;
        // With Sign -1 the quad runs backwards along X, so UV u = 0 always sits at the start node
        // e0.
        float ax0 = w.E0, ax1 = w.E0 + w.Sign * w.Length;
        float bc0 = w.ZMin, bc1 = w.ZMin + w.Width;
        m.Clear();
        m.SetVertices(new[]
        {
            new Vector3(ax0, WaveY, bc0), new Vector3(ax1, WaveY, bc0),
            new Vector3(ax1, WaveY, bc1), new Vector3(ax0, WaveY, bc1),
        });
        m.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
        // Winding order makes the quad face +Y, so it is visible from above.
        m.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        m.RecalculateBounds();
    }

    // <summary>Where the front is at fraction t, in world units along the axis. It races out from
    // behind the start, overshoots to 1.12 lengths by t 0.7, then eases back.</summary>
    private static float FrontU(float t, float length)
    {
        if (t < 0.7f)
        {
            float x = t / 0.7f;
            // At t 0 the front is at -0.3 lengths, behind the start; at t 0.7 it is at -0.3 + 1.42
            // = 1.12 lengths.
            return -0.3f * length + 1.42f * length * (1f - Mathf.Pow(1f - x, 1.8f));
        }
        float y = Mathf.Clamp01((t - 0.7f) / 0.3f);
        // Smoothstep back from 1.12 to 0.82 lengths over the last 30%.
        return 1.12f * length - 0.3f * length * (y * y * (3f - 2f * y));
    }

    /// <summary>
    /// A linear ramp clamped to 0..1; it expects b &gt; a.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    {
        return Mathf.Clamp01((x - a) / (b - a));
    }

    // Over-composite src over dst, in place on straight-alpha components.
    private static void Over(ref float r, ref float g, ref float b, ref float a, float sr, float sg, float sb, float sa)
    {
        float outA = sa + a * (1f - sa);
        // A fully transparent result keeps the old colour and so avoids dividing by zero.
        if (outA <= 1e-4f) return;
        r = (sr * sa + r * a * (1f - sa)) / outA;
        g = (sg * sa + g * a * (1f - sa)) / outA;
        b = (sb * sa + b * a * (1f - sa)) / outA;
        a = outA;
    }

    private void Paint(Wave w, float t)
    {
        int tw = w.TW, th = w.TH;
        // One buffer is shared by every wave and reallocated only when the texel count changes.
        if (pixels == null || pixels.Length != tw * th) pixels = new Color32[tw * th];

        // World units that one texel covers, for the edge antialiasing.
        float ppu = 1f / w.Ppu;
        float length = w.Length;
        float front = FrontU(t, length);
        // MaxU holds the furthest point of the overshoot, so the cuff stays put while the front
        // eases back.
        if (front > w.MaxU) w.MaxU = front;

        // The whole-wave alpha: a linear fade out over the last 30%.
        float waveA = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;

        // How rough the wave is right now: it peaks at t 0.28 and is gone from t 0.56 on.
        float ripple = Mathf.Clamp01(1f - Mathf.Abs(t - 0.28f) / 0.28f);

        // The seam's own ripples, analytic and continuous, so every pixel agrees where the lit
        // body stops.
        float tt = t * 9f;
        float roughU = Mathf.Clamp(length * 0.07f, 0.3f, 1.2f);
        // The trail length scales with ripple, so it vanishes from t 0.56 on.
        float trailU = Mathf.Max(length * 0.09f, 0.5f) * ripple;                         // washed-out after
        // The seam is at least 1.1 texels wide, so it stays antialiased on coarse textures.
        float seamHalf = Mathf.Max(0.06f + 0.08f * ripple, 1.1f * ppu);
        float seamReach = seamHalf * 2.4f;

        // Three body hues: teamColor / teamColor*0.5 / mix(teamColor,white,0.6).
        float tr = w.Color.r, tgc = w.Color.g, tb = w.Color.b;
        float mr1 = tr * 0.5f, mg1 = tgc * 0.5f, mb1 = tb * 0.5f;
        float hr = Mathf.Lerp(tr, 1f, 0.6f), hgc = Mathf.Lerp(tgc, 1f, 0.6f), hb = Mathf.Lerp(tb, 1f, 0.6f);

        // ---- The cuff: a bright line at the furthest point the front has reached, lit from
        // t 0.5 and faded out by the end.
        float cuff = t > 0.5f ? Smooth(0.5f, 0.6f, t) * (1f - Smooth(0.75f, 1f, t)) : 0f;
        // The cuff is kept 0.1 units inside the far end, so it never lands on the last, clamped
        // texel.
        float maxEdge = Mathf.Min(w.MaxU, length - 0.1f);

        // ---- Progress stitch: a pseudo-random speckle in the part the front has reached,
        // growing over its first 55%.
        float stitch = Smooth(0.2f, LandAt, t) * waveA;
        float stitchU = 0.35f * length;

        // Whether the cuff is lit at all.
        bool pastBand = cuff > 0.01f;

        for (int v = 0; v < th; v++)
        {
            // Texel centres are sampled, so v and vn never reach the edges exactly.
            float vn = (v + 0.5f) / th;
            float z = vn * w.Width;
            // Seam for this row: three sines summed.
            float seamU = front + roughU * (Mathf.Sin(vn * 16.5f + tt) * LandAt
                + Mathf.Sin(vn * 43f - tt * 1.6f) * 0.3f + Mathf.Sin(vn * 6.9f + tt * 0.6f) * 0.4f);
            // Rows where the cuff shows.
            bool foamBand = Mathf.Sin(z * 2.9f + 2f) + Mathf.Sin(z * 1.3f) > -0.35f;

            for (int j = 0; j < tw; j++)
            {
                float u = (j + 0.5f) / tw * length;
                float d = seamU - u;

                // Behind the seam the lit body fills in; just past it the trail's light hue.
                float r = 0f, g = 0f, b = 0f, a = 0f;

                // Past the trail and away from the seam, with no cuff lit, a texel is blank.
                if (d < 0f && -d > trailU && -d > seamReach && !pastBand)
                {
                    pixels[v * tw + j] = new Color32(0, 0, 0, 0);
                    continue;
                }

                if (d >= 0f)
                {
                    // Wake goes from 1 at the seam to 0 at 0.6 lengths plus roughU behind it; the
                    // four bands below must tile 0..1 in order.
                    float wake = Mathf.Clamp01(1f - d / (0.6f * length + roughU));
                    // The lit body's rgb and its share of alpha, changing on the band lines.
                    float ir, ig, ib, share;
                    if (wake < 0.5f)
                    {
                        share = 0.2f * (wake / 0.5f);
                        ir = tr; ig = tgc; ib = tb;
                    }
                    else if (wake < 0.76f)
                    {
                        float k = (wake - 0.5f) / 0.26f;
                        share = Mathf.Lerp(0.2f, 0.28f + 0.3f * ripple, k);
                        ir = Mathf.Lerp(tr, mr1, k); ig = Mathf.Lerp(tgc, mg1, k); ib = Mathf.Lerp(tb, mb1, k);
                    }
                    else if (wake < 0.9f)
                    {
                        float k = (wake - 0.76f) / 0.14f;
                        share = Mathf.Lerp(0.28f + 0.3f * ripple, 0.6f, k);
                        ir = Mathf.Lerp(mr1, tr, k); ig = Mathf.Lerp(mg1, tgc, k); ib = Mathf.Lerp(mb1, tb, k);
                    }
                    else
                    {
                        float k = (wake - 0.9f) / 0.1f;
                        share = Mathf.Lerp(0.6f, 0.72f, k);
                        ir = tr; ig = tgc; ib = tb;
                    }
                    Over(ref r, ref g, ref b, ref a, ir, ig, ib, share * waveA);
                }
                else if (trailU > 0.01f && (-d < trailU))
                {
                    Over(ref r, ref g, ref b, ref a, hr, hgc, hb, 0.55f * ripple * waveA);
                }
                // The seam's glow. Always painted near the seam, so it does not blink in when
                // the front arrives.
                float ad = Mathf.Abs(d);
                // Same reach as seamReach; the glow fades from full at 0.6 half-widths to nothing
                // at 2.4.
                if (ad < seamReach)
                {
                    float fade = 0.9f * waveA * (1f - Smooth(seamHalf * 0.6f, seamReach, ad));
                    Over(ref r, ref g, ref b, ref a, 1f, 1f, 1f, fade);
                }

                // Stitch speckle, in the part the front has reached.
                if (stitch > 0.01f && d > 0f && d < stitchU)
                {
                    // An integer hash of texel and salt, so the speckle is stable frame to frame
                    // within a wave but differs between waves. Overflow wraps, since C# defaults
                    // to unchecked.
                    int h = (j * 73856093) ^ (v * 19349663) ^ (int)(w.Salt * 83492791f);
                    int q = (h ^ (int)((uint)h >> 13)) * 1274126177;
                    float hashAt = (float)(uint)((q ^ (int)((uint)q >> 16)) & 65535) / 65535f;
                    float amt = (1f - d / stitchU) * stitch;
                    // Only texels whose hash falls below the threshold are lit; a lower hash gives
                    // a brighter speckle.
                    if (hashAt < amt * 0.55f)
                    {
                        Over(ref r, ref g, ref b, ref a, 1f, 1f, 1f, 0.35f + 0.45f * (1f - hashAt / Mathf.Max(0.01f, amt * 0.55f)));
                    }
                }

                // The cuff, a bright line a few texels wide at the furthest edge reached.
                if (pastBand && foamBand && Mathf.Abs(u - maxEdge) < Mathf.Max(0.09f, 1.2f * ppu))
                {
                    Over(ref r, ref g, ref b, ref a, 1f, 1f, 1f, cuff * 0.6f);
                }

                pixels[v * tw + j] = new Color32(
                    (byte)Mathf.Clamp(r * 255f, 0f, 255f),
                    (byte)Mathf.Clamp(g * 255f, 0f, 255f),
                    (byte)Mathf.Clamp(b * 255f, 0f, 255f),
                    (byte)Mathf.Clamp(a * 255f, 0f, 255f));
            }
        }

        w.Tex.SetPixels32(pixels);
        // Uploads the pixels without mipmaps; the texture was created with none.
        w.Tex.Apply(false);
    }
}
