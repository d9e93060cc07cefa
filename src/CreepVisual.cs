/*
 * Draws team-tinted creep as one textured quad lying just above the ground over the lane area.
 * Tick runs each frame. It recreates entity queries when the default world changes and builds the
 * texture, quad and per-texel noise tables once zone and spawn-strip data exist. After that, at
 * most 15 times a second, it gathers aura entities into patches and repaints the texture. Grow and
 * recede timing is kept per entity in two dictionaries that persist between gathers and are pruned
 * against the entities seen in the latest gather. The quad is drawn every frame while the latest
 * gather found any patch.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

public class CreepVisual
{
    /// <summary>
    /// Texture resolution is capped at four texels per world unit and at 1024 texels per side;
    /// Build takes whichever limit is smaller.
    /// </summary>
    const float MaxPixelsPerUnit = 4f;
    const int MaxTextureSide = 1024;
    /// <summary>
    /// World units of margin added on every side of the lane bounds, so patches at the lane edge
    /// still have room inside the texture.
    /// </summary>
    const float LanePadding = 5f;
    const float Height = 0.03f;
    /// <summary>
    /// Repaint period in unscaled seconds, giving at most 15 repaints a second; drawing still
    /// happens every frame.
    /// </summary>
    const float UpdateInterval = 1f / 15f;
    const float GrowSeconds = 1f;
    const float RecedeSeconds = 1.5f;
    /// <summary>
    /// Scales the final alpha so full coverage reaches only 30% opacity; it is also used as the rim
    /// weight in shade and as the vein noise frequency.
    /// </summary>
    const float BaseAlpha = 0.3f;
    /// <summary>
    /// Patch half-extents are enlarged by 12% before painting, e.g. an aura of radius 10 paints out
    /// to 11.2 units at full scale.
    /// </summary>
    const float Feather = 1.12f;

    /// <summary>
    /// One aura's footprint in world units: its centre, its half-extents after scaling, whether it
    /// uses the squarish falloff, and its team tint.
    /// </summary>
    struct Patch { public float X, Z, HalfX, HalfZ; public bool Box; public float R, G, B; }

    readonly List<Patch> patches = new List<Patch>();
    /// <summary>
    /// Remaining lifetime recorded the first time an entity with Lifetime is seen, used as its
    /// total span for the grow and recede curve.
    /// </summary>
    readonly Dictionary<Entity, float> totalLife = new Dictionary<Entity, float>();
    /// <summary>
    /// Unscaled time at which an entity without Lifetime was first seen, used to grow it in over
    /// GrowSeconds.
    /// </summary>
    readonly Dictionary<Entity, float> firstSeen = new Dictionary<Entity, float>();
    /// <summary>
    /// Entities with a creep colour found by the latest gather; Prune keeps only these.
    /// </summary>
    readonly HashSet<Entity> seen = new HashSet<Entity>();

    ZoneGridRenderer overlays;
    World cachedWorld;
    EntityQuery zoneQuery, auraQuery, stripQuery;
    Material material;
    Mesh quad;
    Texture2D texture;
    Color32[] pixels;
    /// <summary>
    /// field holds the strongest patch falloff per texel and owner holds the index of that patch;
    /// mottle, bump and vein are fixed noise computed once in Build.
    /// </summary>
    float[] field;
    int[] owner;
    float[] mottle, bump, vein;
    int width, height;
    /// <summary>
    /// x0 and z0 are the world position of the texture's lower corner; pixelsPerUnit converts world
    /// distance to texels.
    /// </summary>
    float x0, z0, pixelsPerUnit, nextUpdate;
    bool anyCreep;

    public void Tick()
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;
        // A new world invalidates the queries, so they are recreated and the texture is dropped to
        // make Build run again against that world's zone data.
        if (!ReferenceEquals(world, cachedWorld))
        {
            cachedWorld = world;
            zoneQuery = world.EntityManager.CreateEntityQuery(typeof(ZoneControl));
            auraQuery = world.EntityManager.CreateEntityQuery(typeof(AuraZone), typeof(LocalTransform), typeof(UnitTeam));
            stripQuery = world.EntityManager.CreateEntityQuery(typeof(SpawnStrip));
            texture = null;
            totalLife.Clear();
            firstSeen.Clear();
        }
        // With no aura entities nothing is drawn and Build is not attempted.
        if (auraQuery.IsEmptyIgnoreFilter) { anyCreep = false; return; }
        // Build is retried every frame until the zone, the strips and the overlay renderer are all
        // available.
        if (texture == null && !Build(world)) return;

        if (Time.unscaledTime >= nextUpdate)
        {
            // The next deadline is scheduled from the current time, so a long frame delays the
            // next repaint instead of causing catch-up repaints.
            nextUpdate = Time.unscaledTime + UpdateInterval;
            GatherPatches(world.EntityManager);
            anyCreep = patches.Count > 0;
            if (anyCreep) Paint();
        }
        // Graphics.DrawMesh renders only for the current frame, so this call is needed every
        // frame; the quad's vertices are already in world coordinates, so only the small lift is
        // applied.
        if (anyCreep)
            Graphics.DrawMesh(quad, Matrix4x4.TRS(new Vector3(0f, Height, 0f), Quaternion.identity, Vector3.one), material, 0);
    }

    /// <summary>
    /// Returns false and leaves texture null if any input is missing, so Tick calls it again on a
    /// later frame.
    /// </summary>
    bool Build(World world)
    {
        if (zoneQuery.IsEmptyIgnoreFilter || stripQuery.IsEmptyIgnoreFilter) return false;
        ZoneControl zone = zoneQuery.GetSingleton<ZoneControl>();
        if (!zone.Initialized) return false;
        if (overlays == null) overlays = UnityEngine.Object.FindAnyObjectByType<ZoneGridRenderer>();
        if (overlays == null) return false;
        material = overlays.MakeGhostMaterial(Color.white);
        if (material == null) return false;

        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        // The X extent comes from the 11 zone edges at indices 0 to 10.
        for (int i = 0; i <= 10; i++)
        {
            float e = zone.Edges[i].ToFloat();
            minX = Mathf.Min(minX, e);
            maxX = Mathf.Max(maxX, e);
        }
        using var strips = stripQuery.ToComponentDataArray<SpawnStrip>(Unity.Collections.Allocator.Temp);
        // The Z extent runs from each strip's origin to its origin plus its size.
        foreach (var strip in strips)
        {
            minZ = Mathf.Min(minZ, strip.Origin.y.ToFloat());
            maxZ = Mathf.Max(maxZ, (strip.Origin.y + strip.Size.y).ToFloat());
        }
        if (maxX <= minX || maxZ <= minZ) return false;

        x0 = minX - LanePadding;
        z0 = minZ - LanePadding;
        float w = maxX + LanePadding - x0, h = maxZ + LanePadding - z0;
        // Example: a padded area of 200 by 100 units gives min(4, 5.12, 10.24) = 4, so 800 by 400
        // texels; a width of 400 gives 2.56 and exactly 1024 texels across.
        pixelsPerUnit = Mathf.Min(MaxPixelsPerUnit, MaxTextureSide / w, MaxTextureSide / h);
        // Ceiling rounding can make the texture slightly larger than the area; the quad uses width
        // / pixelsPerUnit so texels stay square and aligned.
        width = Mathf.Max(8, Mathf.CeilToInt(w * pixelsPerUnit));
        height = Mathf.Max(8, Mathf.CeilToInt(h * pixelsPerUnit));

        int count = width * height;
        pixels = new Color32[count];
        field = new float[count];
        owner = new int[count];
        mottle = new float[count];
        bump = new float[count];
        vein = new float[count];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            // World position of the texel's centre, using the same mapping as Paint.
            float wx = x0 + (x + 0.5f) / pixelsPerUnit, wz = z0 + (y + 0.5f) / pixelsPerUnit;
            int index = y * width + x;
            // Two noise octaves weighted 0.65 and 0.35 sum to one, so mottle stays around the
            // noise's 0 to 1 range and centres near the 0.5 that Paint subtracts.
            mottle[index] = Mathf.PerlinNoise(11f + wx * 0.16f, 7f + wz * 0.16f) * 0.65f
                + Mathf.PerlinNoise(31f + wx * 0.55f, 3f + wz * 0.55f) * 0.35f;
            float b = Mathf.PerlinNoise(97f + wx * 0.95f, 41f + wz * 0.95f);
            // Squaring pushes most values toward zero, so bright bumps are sparse.
            bump[index] = b * b;
            // Folding the noise around its midpoint gives values near 1 along thin ridges, which
            // Paint turns into veins above 0.9.
            vein[index] = 1f - Mathf.Abs(Mathf.PerlinNoise(60f + wx * BaseAlpha, 33f + wz * BaseAlpha) * 2f - 1f);
        }

        texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        // Clamp stops bilinear filtering at a border from blending in texels from the opposite
        // edge.
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.name = "CreepSheet";
        material.SetTexture("_BaseMap", texture);
        material.mainTexture = texture;

        quad = new Mesh { name = "CreepSheetQuad" };
        // The far corner uses the rounded texel counts, so texel centres line up with the world
        // positions computed above.
        float quadMaxX = x0 + width / pixelsPerUnit, quadMaxZ = z0 + height / pixelsPerUnit;
        quad.SetVertices(new[] {
            new Vector3(x0, 0f, z0), new Vector3(quadMaxX, 0f, z0), new Vector3(quadMaxX, 0f, quadMaxZ), new Vector3(x0, 0f, quadMaxZ),
        });
        // UV (0,0) sits at (x0, z0); SetPixels32 fills rows from the bottom, so array row y maps
        // to world z exactly as in the arrays.
        quad.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
        quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        quad.RecalculateBounds();
        return true;
    }

    /// <summary>
    /// Rebuilds patches from all aura entities; the four arrays come from the same query, so they
    /// share indices.
    /// </summary>
    void GatherPatches(EntityManager em)
    {
        patches.Clear();
        seen.Clear();
        using var zones = auraQuery.ToComponentDataArray<AuraZone>(Unity.Collections.Allocator.Temp);
        using var xforms = auraQuery.ToComponentDataArray<LocalTransform>(Unity.Collections.Allocator.Temp);
        using var teams = auraQuery.ToComponentDataArray<UnitTeam>(Unity.Collections.Allocator.Temp);
        using var entities = auraQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
        for (int i = 0; i < zones.Length; i++)
        {
            AuraZone zone = zones[i];
            // Auras without a creep colour paint nothing and are not added to seen, so their
            // timing entries can be pruned.
            if (zone.CreepColor == CreepColor.None) continue;
            Entity entity = entities[i];
            seen.Add(entity);

            float scale = 1f;
            if (em.HasComponent<Lifetime>(entity))
            {
                float remaining = em.GetComponentData<Lifetime>(entity).Remaining.ToFloat();
                // The first remaining value observed becomes the total. Example: total 10 and
                // remaining 9.5 gives Smooth01(0.5) = 0.5 times Smooth01(6.33, clamped to 1) = 1,
                // so scale is 0.5; in the last 1.5 seconds the patch shrinks back to zero.
                if (!totalLife.TryGetValue(entity, out float total)) totalLife[entity] = total = remaining;
                scale = Smooth01((total - remaining) / GrowSeconds) * Smooth01(remaining / RecedeSeconds);
            }
            else
            {
                // Auras with no lifetime grow from zero to full size over the second after they
                // are first seen.
                if (!firstSeen.TryGetValue(entity, out float born)) firstSeen[entity] = born = Time.unscaledTime;
                scale = Smooth01((Time.unscaledTime - born) / GrowSeconds);
            }
            // Patches below 1% scale are skipped but stay in seen, so their timing entries are
            // kept.
            if (scale <= 0.01f) continue;

            // A positive raw box half-extent selects the box shape; otherwise Radius sets both
            // half-extents.
            bool box = zone.BoxHalfX.Raw > 0;
            float halfX = (box ? zone.BoxHalfX.ToFloat() : zone.Radius.ToFloat()) * Feather * scale;
            float halfZ = (box ? zone.BoxHalfZ.ToFloat() : zone.Radius.ToFloat()) * Feather * scale;
            Vector3 p = xforms[i].Position;
            // Team A gets a red tint and every other team a blue one.
            bool a = teams[i].Id == TeamID.A;
            patches.Add(new Patch
            {
                X = p.x, Z = p.z, HalfX = halfX, HalfZ = halfZ, Box = box,
                R = a ? 1f : 0.25f, G = a ? 0.28f : 0.62f, B = a ? 0.22f : 1f,
            });
        }
        // Pruning starts only once a table holds more than 32 entries beyond the live set, so the
        // table is not scanned on every gather.
        if (totalLife.Count > seen.Count + 32) Prune(totalLife);
        if (firstSeen.Count > seen.Count + 32) Prune(firstSeen);
    }

    void Prune(Dictionary<Entity, float> table)
    {
        var dead = new List<Entity>();
        foreach (var pair in table) if (!seen.Contains(pair.Key)) dead.Add(pair.Key);
        foreach (Entity entity in dead) table.Remove(entity);
    }

    /// <summary>
    /// Builds the field as the strongest falloff per texel over all patches, then shades each texel
    /// with its owning patch's tint and uploads the texture.
    /// </summary>
    void Paint()
    {
        // Cleared on each repaint because the field is a per-texel maximum, not an accumulation.
        Array.Clear(field, 0, field.Length);
        for (int p = 0; p < patches.Count; p++)
        {
            Patch patch = patches[p];
            // The patch's texel bounds are clamped to the texture; a patch wholly off one side
            // gives an empty range, so the loops skip it.
            int x0i = Mathf.Max(0, Mathf.FloorToInt((patch.X - patch.HalfX - x0) * pixelsPerUnit));
            int x1i = Mathf.Min(width - 1, Mathf.CeilToInt((patch.X + patch.HalfX - x0) * pixelsPerUnit));
            int z0i = Mathf.Max(0, Mathf.FloorToInt((patch.Z - patch.HalfZ - z0) * pixelsPerUnit));
            int z1i = Mathf.Min(height - 1, Mathf.CeilToInt((patch.Z + patch.HalfZ - z0) * pixelsPerUnit));
            for (int gy = z0i; gy <= z1i; gy++)
            {
                float dz = (z0 + (gy + 0.5f) / pixelsPerUnit - patch.Z) / patch.HalfZ;
                for (int gx = x0i; gx <= x1i; gx++)
                {
                    float dx = (x0 + (gx + 0.5f) / pixelsPerUnit - patch.X) / patch.HalfX;
                    // Box patches use a power-4 distance, which gives rounded squares: at dx = dz
                    // = 0.5 it is about 0.59, where the circle gives 0.71.
                    float d = patch.Box
                        ? Mathf.Sqrt(Mathf.Sqrt(dx * dx * dx * dx + dz * dz * dz * dz))
                        : Mathf.Sqrt(dx * dx + dz * dz);
                    float t = 1f - d;
                    if (t <= 0f) continue;
                    // Smoothstep falloff: 1 at the centre, 0 at the edge and 0.5 at half distance.
                    t = t * t * (3f - 2f * t);
                    int i = gy * width + gx;
                    // Where patches overlap, the larger falloff wins and its patch colours the
                    // texel; on a tie the earlier patch keeps it.
                    if (t > field[i]) { field[i] = t; owner[i] = p; }
                }
            }
        }
        for (int i = 0; i < pixels.Length; i++)
        {
            float f = field[i];
            if (f <= 0f) { pixels[i] = default; continue; }
            // Mottle shifts the field by up to ±0.17, so the creep edge is ragged instead of
            // tracing the exact patch outline.
            float warped = f + (mottle[i] - 0.5f) * 0.34f;
            // Example: field 0.3 with mottle 0.5 gives warped 0.3, then (0.3 - 0.1) / 0.36 = 0.56,
            // smoothed to about 0.58, so alpha is 0.58 * 0.3 * 255, about 44.
            float coverage = SmoothStep(0.1f, 0.46f, warped);
            if (coverage <= 0f) { pixels[i] = default; continue; }
            // Rim brightening peaks at warped 0.28 and is zero more than 0.13 away from it,
            // lighting a band near the outer edge.
            float rim = Mathf.Clamp01(1f - Mathf.Abs(warped - 0.28f) / 0.13f);
            // Veins appear where vein noise exceeds 0.9 and fade out where the field drops below
            // 0.625.
            float veining = Mathf.Clamp01((vein[i] - 0.9f) / 0.1f) * Mathf.Clamp01(f * 1.6f);
            // Shade is clamped to 1 and tints are at most 1, so each colour byte stays within 0 to
            // 255.
            float shade = Mathf.Clamp01(0.58f + 0.2f * bump[i] + 0.12f * mottle[i] + 0.25f * veining + BaseAlpha * rim);
            Patch patch = patches[owner[i]];
            pixels[i] = new Color32(
                (byte)(patch.R * shade * 255f), (byte)(patch.G * shade * 255f), (byte)(patch.B * shade * 255f),
                (byte)(Mathf.Clamp01(coverage * BaseAlpha) * 255f));
        }
        texture.SetPixels32(pixels);
        // Uploads without mipmaps and keeps the texture readable, so the pixel array can be
        // written into it again on the next repaint.
        texture.Apply(false, false);
    }

    /// <summary>
    /// Clamped cubic smoothstep; e.g. 0.5 maps to 0.25 * 2 = 0.5.
    /// </summary>
    static float Smooth01(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Remaps x from the range a to b onto 0 to 1 before smoothing; values outside that range clamp
    /// to 0 or 1.
    /// </summary>
    static float SmoothStep(float a, float b, float x) => Smooth01((x - a) / (b - a));
}
