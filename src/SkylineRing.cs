// The city on the horizon: a ring of neon-lit towers around the
// battlefield, under a dusk sky, seen only when the camera looks past
// the playable area.
//
// Generated once, when the map is laid out. Some towers near the
// battlefield carry a brand sign card.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

public class SkylineRing : MonoBehaviour
{
    const int SkylineLayer = 12; // "Skyline" in our layer table
    const float MaxRadius = 1100f;
    const float DistanceScale = 3f, SizeScale = 2f;
    const float Dim = 0.5f;

    static readonly Color[] Neon =
    {
        new Color(0.10f, 1.0f, 1.0f),   // cyan
        new Color(1.0f,  0.15f, 0.80f), // magenta
        new Color(1.0f,  0.60f, 0.10f), // amber
        new Color(0.6f,  0.35f, 1.0f),  // violet
        new Color(1.0f,  0.20f, 0.25f), // red
    };

    static readonly string[] Brands =
    {
        "NEOTEC", "OMNIDYNE", "VOLTRIX", "KAIJU", "SYNTHEX", "PULSAR",
        "HYPERLUX", "ZENKAI", "NIMBUS", "ORBITAL", "QUANTA", "AXIOM",
        "NOVAX", "CYBERIA", "MEGAFLUX", "TETSUO",
    };

    // 5x7 bitmap font, rows top to bottom on the low 5 bits.
    internal static readonly Dictionary<char, byte[]> Font = new Dictionary<char, byte[]>
    {
        {'A', new byte[]{14,17,17,31,17,17,17}}, {'B', new byte[]{30,17,17,30,17,17,30}},
        {'C', new byte[]{14,17,16,16,16,17,14}}, {'D', new byte[]{30,17,17,17,17,17,30}},
        {'E', new byte[]{31,16,16,30,16,16,31}}, {'F', new byte[]{31,16,16,30,16,16,16}},
        {'G', new byte[]{14,17,16,23,17,17,15}}, {'H', new byte[]{17,17,17,31,17,17,17}},
        {'I', new byte[]{14,4,4,4,4,4,14}},      {'J', new byte[]{7,2,2,2,2,18,12}},
        {'K', new byte[]{17,18,20,24,20,18,17}}, {'L', new byte[]{16,16,16,16,16,16,31}},
        {'M', new byte[]{17,27,21,21,17,17,17}}, {'N', new byte[]{17,25,21,19,17,17,17}},
        {'O', new byte[]{14,17,17,17,17,17,14}}, {'P', new byte[]{30,17,17,30,16,16,16}},
        {'Q', new byte[]{14,17,17,17,21,18,13}}, {'R', new byte[]{30,17,17,30,20,18,17}},
        {'S', new byte[]{15,16,16,14,1,1,30}},   {'T', new byte[]{31,4,4,4,4,4,4}},
        {'U', new byte[]{17,17,17,17,17,17,14}}, {'V', new byte[]{17,17,17,17,17,10,4}},
        {'W', new byte[]{17,17,17,21,21,21,10}}, {'X', new byte[]{17,17,10,4,10,17,17}},
        {'Y', new byte[]{17,17,10,4,4,4,4}},     {'Z', new byte[]{31,1,2,4,8,16,31}},
    };

    bool built;
    bool visible = true;
    Shader unlit;
    Transform city;
    Camera mainCam;
    CameraClearFlags origFlags;
    Color origBackground;
    float origFar;

    // Shows the city in the overview and hides it in close views.
    public void SetVisible(bool on)
    {
        // This does nothing before the city is built or when the state is unchanged. Repeated
        // calls therefore never reapply the sky colour or re-save anything.
        if (city == null || on == visible) return;
        visible = on;
        city.gameObject.SetActive(on);
        if (mainCam == null) return;
        if (on)
        {
            // Clear to a dark sky colour behind the city.
            mainCam.clearFlags = CameraClearFlags.SolidColor;
            mainCam.backgroundColor = new Color(0.02f, 0.025f, 0.09f);
            // The far plane is never lowered. 1180 reaches past the sky cylinder at MaxRadius - 6
            // from the centre.
            mainCam.farClipPlane = Mathf.Max(origFar, 1180f); // see the ring
        }
        else
        {
            // Restore exactly what the camera was built with.
            mainCam.clearFlags = origFlags;
            mainCam.backgroundColor = origBackground;
            // These restore the values captured in Build, so they are only meaningful after Build
            // has recorded them.
            mainCam.farClipPlane = origFar;
        }
    }

    void Update()
    {
        if (built) return;
        // A value of 0 disables the city; marking it built stops this check from running again
        // every frame.
        if (PlayerPrefs.GetInt("cs_skyline", 1) == 0) { built = true; return; } // off
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;
        var em = world.EntityManager;
        var q = em.CreateEntityQuery(typeof(MatchConfig));
        // The city waits for exactly one MatchConfig whose layout is ready. Until then it returns
        // and tries again next frame, since built is still false.
        bool ready = q.CalculateEntityCount() == 1 &&
                     em.GetComponentData<MatchConfig>(q.GetSingletonEntity()).LayoutReady;
        q.Dispose();
        if (!ready) return;

        var zq = em.CreateEntityQuery(typeof(PlacementZone));
        using var zones = zq.ToComponentDataArray<PlacementZone>(Allocator.Temp);
        zq.Dispose();
        // With no placement zones there is no footprint yet, so it retries next frame rather than
        // building around an empty box.
        if (zones.Length == 0) return;

        // The city hugs the battlefield: its footprint is the union of the
        // player zones and every objective.
        float minX = float.MaxValue, maxX = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var z in zones)
        {
            // Both ends of each zone go into the min and max, so a negative Size still counts. For
            // example, Origin.x 10 with Size.x -4 covers 6 to 10.
            minX = Mathf.Min(new[]{minX, z.Origin.x, z.Origin.x + z.Size.x});
            maxX = Mathf.Max(new[]{maxX, z.Origin.x, z.Origin.x + z.Size.x});
            minZ = Mathf.Min(new[]{minZ, z.Origin.y, z.Origin.y + z.Size.y});
            maxZ = Mathf.Max(new[]{maxZ, z.Origin.y, z.Origin.y + z.Size.y});
        }
        var oq = em.CreateEntityQuery(ComponentType.ReadOnly<Objective>(),
                                      ComponentType.ReadOnly<Unity.Transforms.LocalTransform>());
        using var objs = oq.ToComponentDataArray<Unity.Transforms.LocalTransform>(Allocator.Temp);
        foreach (var o in objs)
        {
            minX = Mathf.Min(minX, o.Position.x); maxX = Mathf.Max(maxX, o.Position.x);
            minZ = Mathf.Min(minZ, o.Position.z); maxZ = Mathf.Max(maxZ, o.Position.z);
        }
        oq.Dispose();
        // Built is set before the material load, so a missing material logs its warning once
        // instead of every frame.
        built = true;

        // Only the shader of this material is used. Every city material is a new Material built on
        // it.
        var mat = Resources.Load<Material>("_ForceIncludeTransparent"); // kept in the build
        if (mat == null) { Debug.LogWarning("[Skyline] Resources/_ForceIncludeTransparent.mat is missing: no city."); return; }
        unlit = mat.shader;
        Build(new Vector2((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f),
              new Vector2((maxX - minX) * 0.5f, (maxZ - minZ) * 0.5f));
    }

    void Build(Vector2 centre, Vector2 half)
    {
        gameObject.layer = SkylineLayer;
        city = new GameObject("City") { layer = SkylineLayer }.transform;
        city.SetParent(transform, false);
        // The fixed seed gives the same city every run. The order of the rng draws is the layout:
        // adding, removing or reordering a draw anywhere below moves every tower and window after
        // it.
        var rng = new System.Random(20261121);

        // The city hugs the battlefield, so a wide map gets a tighter ring:
        // the band offsets shrink with the room left inside MaxRadius.
        float span = Mathf.Max(half.x, half.y);
        // For example, a span of 400 gives maxOff 700 and denseScale of about 0.90. A span of 1100
        // hits the 60 floor, so denseScale is about 0.077 and the bands almost touch the
        // battlefield.
        float maxOff = Mathf.Max(60f, MaxRadius - span);
        float denseScale = Mathf.Min(1f, maxOff / 780f);

        // --- Sky ------------------------------------------------------------
        MakeSky(centre, MaxRadius - 6);
        // The city floor: deep navy with a faint grid, so the skyline
        // silhouettes against it.
        MakeFloor(centre, MaxRadius - 10);

        // --- Buildings (four window palettes, one batch each) --------------
        var bMat = new Material[4];
        for (int p = 0; p < bMat.Length; p++)
            bMat[p] = MakeMat(Color.white * 0.62f, WindowTexture(p, rng), true);
        var bBuild = new MeshBuilder[4];
        for (int i = 0; i < 4; i++) bBuild[i] = new MeshBuilder();

        // Neon strips: one material and batch per colour, bare colour.
        var nMat = new Material[Neon.Length];
        var nBuild = new MeshBuilder[Neon.Length];
        for (int i = 0; i < Neon.Length; i++)
        {
            nMat[i] = MakeMat(Neon[i] * 1.2f, null, false);
            nBuild[i] = new MeshBuilder();
        }

        // --- Signs: the brand city -------------------------------------------
        // Each brand gets its own card texture, material and batch.
        var sMat = new Material[Brands.Length];
        var sBuild = new MeshBuilder[Brands.Length];
        for (int i = 0; i < Brands.Length; i++)
        {
            sMat[i] = MakeMat(Color.white * 0.75f, SignTexture(Brands[i], Neon[i % Neon.Length]), true);
            sBuild[i] = new MeshBuilder();
        }

        // Three bands: smaller towers close to the battlefield, taller ones
        // further out; only the inner two bands carry signs.
        // density, rimScale, rimExtra, baseMin, baseMax, signChance
        float[,] ring =
        {
            { 64, 38, 70,  24,  62, 0.20f }, // inner rim
            { 56, 100, 160, 55, 130, 0.14f }, // mid
            { 44, 215, 260, 105, 205, 0.00f }, // outer
        };

        for (int band = 0; band < 3; band++)
        {
            int count = (int)ring[band, 0];
            for (int i = 0; i < count; i++)
            {
                // Each tower gets its own angular slot, jittered by up to 0.8 of a slot so
                // neighbours never swap order. With 64 towers a slot is 5.625 degrees.
                float ang = (i + (float)rng.NextDouble() * 0.8f) / count * Mathf.PI * 2f;
                // This is the distance beyond the footprint edge. For the inner band at full
                // denseScale it is 38..70 times 3, so 114..210 units.
                float off = Mathf.Lerp(ring[band, 1], ring[band, 2], (float)rng.NextDouble()) *
                            DistanceScale * denseScale;
                // The offset is added to each half-extent, so the band follows an ellipse around a
                // non-square battlefield rather than a circle.
                var foot = centre + new Vector2(Mathf.Cos(ang) * (half.x + off),
                                                Mathf.Sin(ang) * (half.y + off));
                float h = Mathf.Lerp(ring[band, 3], ring[band, 4],
                                     Mathf.Pow((float)rng.NextDouble(), 1.4f)) * SizeScale;
                float bw = Mathf.Lerp(7f, 18f, (float)rng.NextDouble()) * SizeScale;
                float bd = Mathf.Lerp(7f, 18f, (float)rng.NextDouble()) * SizeScale;
                // Each tower faces the centre.
                var dir = (centre - foot).normalized;
                // Atan2(x, y) gives the yaw that turns local +Z toward the centre. AddSign relies
                // on this to put cards on the face that looks inward.
                float baseYaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg; // +Z faces the centre
                var b = bBuild[rng.Next(bBuild.Length)];
                var at = new Vector3(foot.x, 0, foot.y);
                var rot = Quaternion.Euler(0, baseYaw, 0);
                b.AddBox(at, rot, new Vector3(bw, h, bd), true);

                // Two-block tower: a setback mass on top.
                if (rng.NextDouble() < 0.55)
                {
                    float h2 = h * Mathf.Lerp(0.15f, 0.35f, (float)rng.NextDouble());
                    // The setback sits straight up from the foot. A yaw-only rotation leaves the
                    // vertical offset unchanged, so it needs no rot.
                    b.AddBox(at + new Vector3(0, h, 0), rot, new Vector3(bw * 0.6f, h2, bd * 0.6f), true);
                    h += h2;
                }
                // Next(Neon.Length - 1) picks from 0..Length-2. The corner post's modulo also
                // stays in that range, so the last colour only ever appears on beacons.
                int nc = rng.Next(Neon.Length - 1); // the last colour is kept for rooftop beacons
                // Neon coverage: every tower in the inner bands, half of the
                // outer ones.
                if (band < 2 || rng.NextDouble() < 0.5)
                {
                    // A lit band at the roofline.
                    nBuild[nc].AddBox(at + rot * new Vector3(0, h, 0), rot,
                                      new Vector3(bw + 1.6f, 1f, bd + 1.6f), false);
                    // Sometimes a corner post of neon rising the side.
                    if (rng.NextDouble() < 0.6)
                        nBuild[(nc + 1) % (Neon.Length - 1)].AddBox(at + rot * new Vector3(bw * 0.5f, 0, bd * 0.5f), rot,
                                      new Vector3(1.1f, h * 0.92f, 1.1f), false);
                }
                if (rng.NextDouble() < 0.4)
                {
                    // Rooftop mast: a narrow shaft with a neon beacon.
                    float th = Mathf.Lerp(8, 22, (float)rng.NextDouble()) * SizeScale;
                    b.AddBox(at + new Vector3(0, h, 0), rot, new Vector3(1f, th, 1f), false);
                    nBuild[Neon.Length - 1].AddBox(
                        at + new Vector3(0, h + th, 0), rot,
                        new Vector3(2.2f, 2.2f, 2.2f), false);
                }

                if (rng.NextDouble() < ring[band, 5])
                {
                    float sw = Mathf.Lerp(14f, 26f, (float)rng.NextDouble()) * SizeScale;
                    float sh = sw * 0.42f; // banner proportions
                    int brand = rng.Next(Brands.Length);
                    // The clamp keeps the card's centre at least 0.6 of its height off the ground,
                    // so its bottom edge clears ground level by 0.1 of its height. It also keeps
                    // the centre at or below the roof.
                    float sAt = Mathf.Clamp(h * Mathf.Lerp(0.45f, 0.80f, (float)rng.NextDouble()),
                                            sh * 0.6f, h);
                    // Half the depth plus 0.15 puts the card just in front of the +Z face, which
                    // faces the centre, so it does not z-fight the wall.
                    sBuild[brand].AddSign(at + rot * new Vector3(0, sAt, bd * 0.5f + 0.15f),
                                          rot, sw, sh);
                }
            }
        }

        // An empty builder emits nothing, so an unused palette, colour or brand leaves no object.
        for (int p = 0; p < 4; p++) bBuild[p].Emit(city, "Towers" + p, bMat[p]);
        for (int c = 0; c < Neon.Length; c++) nBuild[c].Emit(city, "Neon" + c, nMat[c]);
        for (int b = 0; b < Brands.Length; b++) sBuild[b].Emit(city, "Sign" + b, sMat[b]);

        // Start hidden. The camera's own settings are remembered so hiding
        // the city restores them.
        var controller = Object.FindAnyObjectByType<RtsCameraController>();
        var cam = controller != null ? controller.GetComponent<Camera>() : null;
        mainCam = cam;
        if (cam != null) // without a camera SetVisible only toggles the city
        {
            origFlags = cam.clearFlags;
            origBackground = cam.backgroundColor;
            origFar = cam.farClipPlane;
        }
        // SetVisible returns early when the state does not change. Forcing true here makes the
        // hide below actually run, and the camera is left on its own settings.
        visible = true; // SetVisible is a no-op unless the state FLIPS
        SetVisible(false);

        // And stay out of the minimap.
        foreach (var other in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            if (other != cam && other.name.ToLowerInvariant().Contains("minimap"))
                other.cullingMask &= ~(1 << SkylineLayer);
    }

    void MakeSky(Vector2 centre, float radius)
    {
        var tex = new Texture2D(4, 256, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < 256; y++)
        {
            // The ramp bands are 0 to 0.18 (horizon to sun), 0.18 to 0.34 (sun to haze), then haze
            // to top. The last band reaches top at t = 0.84 and is clamped after that.
            float t = y / 255f; // 0 = horizon, 1 = zenith
            // Sunset ramp: midnight blue up top, a hot band at the horizon,
            // purple haze between.
            var horizon = new Color(0.02f, 0.02f, 0.08f);
            var sun = new Color(0.62f, 0.14f, 0.36f);
            var mid = new Color(0.18f, 0.06f, 0.30f);
            var top = new Color(0.015f, 0.02f, 0.08f);
            var c = t < 0.18f ? Color.Lerp(horizon, sun, t / 0.18f)
                  : t < 0.34f ? Color.Lerp(sun, mid, (t - 0.18f) / 0.16f)
                  : Color.Lerp(mid, top, Mathf.Clamp01((t - 0.34f) / 0.5f));
            // The texture is only 4 pixels wide because colour varies with height only. Clamp wrap
            // keeps u at 0 on the texture's edge.
            for (int x = 0; x < 4; x++) tex.SetPixel(x, y, c);
        }
        tex.Apply();

        var b = new MeshBuilder();
        // A cylinder (open top and bottom), 64-gon: rim v = 0 (horizon),
        // top v = 1.
        float floor = -60f, topY = radius * 0.85f;
        for (int i = 0; i < 64; i++)
        {
            float a0 = i / 64f * Mathf.PI * 2f, a1 = (i + 1) / 64f * Mathf.PI * 2f;
            Vector3 p(float a, float y) => new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
            b.AddRaw(p(a0, floor), new Vector2(0, 0), p(a1, floor), new Vector2(0, 0),
                     p(a1, topY), new Vector2(0, 1), p(a0, topY), new Vector2(0, 1));
        }
        var mat = MakeMat(Color.white, tex, true);
        b.Emit(city, "Sky", mat, new Vector3(centre.x, 0, centre.y));
    }

    // Deep navy tiles with a teal grid line along one edge of each tile.
    void MakeFloor(Vector2 centre, float radius)
    {
        const int res = 128;
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var navy = new Color(0.015f, 0.02f, 0.05f);
        for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                // Only column 0 and row 0 are lit, so with Repeat wrap each tile adds one line on
                // two edges and the tiles form a continuous grid.
                bool line = x < 1 || y < 1;
                tex.SetPixel(x, y, line ? new Color(0.02f, 0.13f, 0.19f) : navy);
            }
        tex.Apply(true);

        var b = new MeshBuilder();
        int segs = 48;
        for (int i = 0; i < segs; i++)
        {
            float a0 = i / (float)segs * Mathf.PI * 2f, a1 = (i + 1) / (float)segs * Mathf.PI * 2f;
            var p0 = new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius);
            var p1 = new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius);
            // UVs are position / 10, so one 128-pixel tile covers 10 by 10 world units.
            b.AddRaw(Vector3.zero, Vector2.zero, p0, new Vector2(p0.x / 10f, p0.z / 10f),
                     p1, new Vector2(p1.x / 10f, p1.z / 10f), p1, new Vector2(p1.x / 10f, p1.z / 10f));
        }
        var mat = MakeMat(Color.white * 0.8f, tex, true);
        b.Emit(city, "Ground", mat, new Vector3(centre.x, -0.6f, centre.y));
    }

    Material MakeMat(Color color, Texture2D tex, bool doubleSided)
    {
        var mat = new Material(unlit);
        mat.SetColor("_BaseColor", color);
        if (tex != null) mat.SetTexture("_BaseMap", tex);
        // 0 in _Cull turns face culling off for shaders that read this property. The sky, floor,
        // towers and signs need that to be seen from inside or from behind.
        if (doubleSided) mat.SetFloat("_Cull", 0f);
        // No instancing: each material keeps its own tint, and batches are
        // per palette anyway.
        mat.enableInstancing = false;
        return mat;
    }

    // Lit windows: most cells dark, a few in the palette's colours.
    static Texture2D WindowTexture(int palette, System.Random rng)
    {
        var tex = new Texture2D(128, 256, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var palettes = new Color[][]
        {
            new[]{new Color(0.3f,0.95f,1f), new Color(0.6f,0.85f,1f), new Color(0.9f,0.95f,1f)},
            new[]{new Color(1f,0.3f,0.75f), new Color(1f,0.55f,0.85f), new Color(0.8f,0.4f,1f)},
            new[]{new Color(1f,0.7f,0.25f), new Color(1f,0.85f,0.5f), new Color(1f,0.55f,0.2f)},
            new[]{new Color(0.3f,0.95f,1f), new Color(1f,0.3f,0.75f), new Color(1f,0.8f,0.3f), new Color(0.6f,0.4f,1f)},
        };
        var cols = palettes[palette % palettes.Length];

        var void_ = new Color(0.012f, 0.016f, 0.035f);
        var pix = new Color[128 * 256];
        for (int i = 0; i < pix.Length; i++) pix[i] = void_;
        // This gives 16 rows by 8 columns of 16-pixel cells. Each cell has about a 34% chance of a
        // lit window 10 pixels wide and 9 high, and the rest stay dark.
        for (int u = 0; u < 16; u++)
            for (int v = 0; v < 8; v++)
            {
                if (rng.NextDouble() > 0.34) continue;
                // The brightness factor goes up to 1.6, so some windows exceed 1 in a channel and
                // read as brighter than the tint.
                var c = cols[rng.Next(cols.Length)] * Mathf.Lerp(0.7f, 1.6f, (float)rng.NextDouble());
                c.a = 1; // opaque
                for (int y = u * 16 + 4; y < u * 16 + 13; y++)
                    for (int x = v * 16 + 3; x < v * 16 + 13; x++)
                        pix[y * 128 + x] = c;
            }
        tex.SetPixels(pix);
        tex.Apply(true);
        return tex;
    }

    // 256x108 brand card: a dim field in the neon colour, a neon frame,
    // the brand name in the 5x7 font, a bar and a corner triangle.
    static Texture2D SignTexture(string text, Color neon)
    {
        const int w = 256, h = 108;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color[w * h];
        var magenta = neon * 0.10f; magenta.a = 1f; // dim neon backlight
        var glow = Color.Lerp(neon, Color.white, 0.55f); glow.a = 1f; // brighter text
        for (int i = 0; i < px.Length; i++) px[i] = magenta;

        // Frame: 5px neon border.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (x < 5 || y < 5 || x >= w - 5 || y >= h - 5) px[y * w + x] = neon;

        // Name: 5x7 glyphs, 1px source, nearest-scaled. Longer names get
        // smaller pixels (never other letterforms) so they fit the banner.
        int scale = Mathf.Clamp(192 / (text.Length * 6), 2, 6);
        // Each glyph is 5 columns plus a 1-column gap. The last gap is removed, so 6 letters at
        // scale 5 give 175 pixels.
        int textW = text.Length * 6 * scale - scale;
        int x0 = (w - textW) / 2 + 12;
        int y0 = h / 2 - 3 * scale + 8;
        for (int gi = 0; gi < text.Length; gi++)
        {
            // Characters outside the font are skipped, but they still take up their slot in the
            // spacing.
            if (!Font.TryGetValue(text[gi], out var rows)) continue;
            for (int r = 0; r < 7; r++)
                for (int c = 0; c < 5; c++)
                {
                    if ((rows[r] & (1 << (4 - c))) == 0) continue;
                    for (int sy = 0; sy < scale; sy++)
                        for (int sx = 0; sx < scale; sx++)
                        {
                            int x = x0 + gi * 6 * scale + c * scale + sx;
                            // Texture rows count up from the bottom, so font row 0 (the top) maps
                            // to the highest y.
                            int y = y0 + (6 - r) * scale + sy; // row 0 is the top
                            if (x >= 0 && x < w && y >= 0 && y < h) px[y * w + x] = glow;
                        }
                }
        }

        // A neon bar near the bottom edge and a triangle on the left.
        for (int y = 14; y < 20; y++)
            for (int x = 40; x < w - 24; x++) px[y * w + x] = neon;
        for (int yy = 0; yy < 22; yy++)
            for (int xx = 0; xx < 22 - yy; xx++)
            {
                int x = 16 + xx, y = 43 + yy;
                if (x < w && y < h) px[y * w + x] = neon;
            }

        tex.SetPixels(px);
        tex.Apply(true);
        return tex;
    }

    // Accumulates verts/tris, then emits one mesh + one material.
    class MeshBuilder
    {
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> tris = new List<int>();

        public void AddRaw(Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc, Vector3 d, Vector2 ud)
        {
            int n = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            uvs.Add(ua); uvs.Add(ub); uvs.Add(uc); uvs.Add(ud);
            // Both triangles use the same winding, so a quad's facing follows the order a, b, c,
            // d.
            tris.Add(n); tris.Add(n + 2); tris.Add(n + 1);
            tris.Add(n); tris.Add(n + 3); tris.Add(n + 2);
        }

        // Box at (foot) rotated by rot: 4 sides + top. Window UVs by size.
        public void AddBox(Vector3 foot, Quaternion rot, Vector3 size, bool windows)
        {
            float hx = size.x * .5f, hz = size.z * .5f, H = size.y;
            var p = new[]
            {
                new Vector3(-hx,0,-hz), new Vector3(hx,0,-hz), new Vector3(hx,0,hz), new Vector3(-hx,0,hz),
                new Vector3(-hx,H,-hz), new Vector3(hx,H,-hz), new Vector3(hx,H,hz), new Vector3(-hx,H,hz),
            };
            for (int i = 0; i < 8; i++) p[i] = foot + rot * p[i];
            float u = windows ? size.x / 10f : 0;
            float v = windows ? size.z / 10f : 0;
            // Sides tile once per 10 units across and once per 20 units up. Without windows every
            // UV is 0, so neon and masts sample a single texel.
            float a = windows ? H / 20f : 0; // one texture tile per 20 units up
            var o = new Vector2(0, 0);
            AddRaw(p[0], o, p[1], new Vector2(u, 0), p[5], new Vector2(u, a), p[4], new Vector2(0, a));
            AddRaw(p[1], o, p[2], new Vector2(v, 0), p[6], new Vector2(v, a), p[5], new Vector2(0, a));
            AddRaw(p[2], o, p[3], new Vector2(u, 0), p[7], new Vector2(u, a), p[6], new Vector2(0, a));
            AddRaw(p[3], o, p[0], new Vector2(v, 0), p[4], new Vector2(v, a), p[7], new Vector2(0, a));
            // The roof samples one texel near the texture corner, so it shows a single flat colour
            // rather than windows.
            var t = new Vector2(0.01f, 0.01f);
            AddRaw(p[4], t, p[5], t, p[6], t, p[7], t);
        }

        // A vertical quad centred at (at), in the plane rotated by rot.
        public void AddSign(Vector3 at, Quaternion rot, float bw, float bh)
        {
            float hx = bw * .5f, hz = bh * .5f;
            // u runs 0->1 from +hx to -hx; v 0->1 bottom to top.
            AddRaw(at + rot * new Vector3(hx, -hz, 0), new Vector2(0, 0),
                   at + rot * new Vector3(-hx, -hz, 0), new Vector2(1, 0),
                   at + rot * new Vector3(-hx, hz, 0), new Vector2(1, 1),
                   at + rot * new Vector3(hx, hz, 0), new Vector2(0, 1));
        }

        public void Emit(Transform parent, string name, Material material, Vector3? position = null)
        {
            if (verts.Count == 0) return;
            // 32-bit indices are needed because a whole palette's towers go into one mesh, which
            // can pass 65535 vertices.
            var mesh = new Mesh { name = name, indexFormat = Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var go = new GameObject(name) { layer = SkylineLayer };
            go.transform.SetParent(parent, false);
            // The position is set in world space after parenting. Only the sky and floor pass one,
            // to centre them on the battlefield.
            if (position.HasValue) go.transform.position = position.Value;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }
}
