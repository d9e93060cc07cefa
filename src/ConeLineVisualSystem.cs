using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

// Renders the visual representations of AOE shapes and lanes. For each ConeLineEffectEvent
// recorded this tick, it builds a flat geometry mesh (a triangle fan covering the cone's angle,
// or a rectangle spanning the line's width) in the local XZ plane. It then spawns an unlit,
// team-colored copy of that mesh lying flat on the map and destroys it after a short lifetime.
[UpdateInGroup(typeof(PresentationSystemGroup))]
[RequireMatchingQueriesForUpdate]
public partial struct ConeLineVisualSystem : ISystem
{
    /// <summary>
    /// Cones, lines and rims live 0.25 s. Flames instead live for their swing time plus
    /// FlameOverlapSeconds.
    /// </summary>
    private const float LifetimeSeconds = 0.25f; // Each effect shows for 0.25 seconds.
    // Base Y offset applied to the spawn position. Placed just above the tilemap so the
    // cone/line renders on top instead of behind it.
    private const float HeightOffset = 0.05f;
    // Cone wedge tessellation: the arc is split into 16 segments so it doesn't read as blocky.
    private const int ConeSegments = 16;
    private Entity _renderDataEntity;
    private bool _built;
    /// <summary>
    /// The array index is the flame layer: 0 is the longest column and 2 the shortest, drawn last.
    /// </summary>
    private static readonly Color[] FlameColors =
    {
        new Color(1f, 0.30f, 0.05f, 1f),  // Darker red
        new Color(1f, 0.58f, 0.1f, 1f),  // More vibrant orange
        new Color(1f, 0.92f, 0.55f, 1f),  // Brightest yellow
    };

    // Extra lifetime beyond the swing, so each flame layer stays stacked on the next one for a moment.
    private const float FlameOverlapSeconds = 0.06f;
    // Finite-width strip the outlines are drawn with, thick enough to read against the map
    // from the in-game camera.
    private const float RimThickness = 0.16f;
    // Glow intensity of the race-colored outline rim.
    private const float RimBoost = 1f;
    // Glow intensity of the team-colored fill drawn beneath a rim.
    private const float FillBoostWithRim = 2.5f;

    public void OnUpdate(ref SystemState state)
    {
        // Without the config singleton nothing is set up, aged or spawned, so existing effects
        // stop shrinking and are not removed.
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>()) return;

        var em = state.EntityManager;
        // Render data is built once, on the first update where the config singleton exists and its
        // shader is set.
        if (!_built)
        {
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            // With no shader this returns before ticking or spawning, so events stay queued and
            // the setup is tried again on the next update.
            if (config.UnlitShader.Value == null)
            {
                Debug.LogError("[ConeLineVisualSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- cone/line effects will not render until that's fixed.");
                return;
            }

            var data = em.CreateEntity();
            em.AddComponentData(data, new ConeLineRenderData
            {
                UnlitShader = config.UnlitShader.Value,
                MeshCache = new Dictionary<(bool, float, float), Mesh>(),
                MaterialCache = new Dictionary<TeamID, Material>(),
                FlameMeshCache = new Dictionary<(float, float, float, int), Mesh>(),
                FlameMaterials = new Material[FlameColors.Length],
                TintMaterials = new Material[3],
                RimMeshCache = new Dictionary<(bool, float, float), Mesh>(),
            });
            _renderDataEntity = data;
            _built = true;
        }

        // Lifetimes are ticked before this frame's spawns, so a new effect is first aged on the
        // next frame and keeps its full lifetime.
        TickLifetimes(ref state, em);
        SpawnFromEvents(ref state, em);
    }

    private void TickLifetimes(ref SystemState state, EntityManager em)
    {
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        NativeList<Entity> expired = new NativeList<Entity>(Allocator.Temp);
        foreach (var (life, xform, entity) in SystemAPI.Query<RefRW<ConeLineLifetime>, RefRW<LocalTransform>>().WithEntityAccess())
        {
            // A layer whose lifetime runs out this frame is destroyed here without a final
            // transform update.
            life.ValueRW.Remaining -= dt;
            if (life.ValueRO.Remaining <= 0f)
            {
                // Entities are destroyed after the query loop ends, because structural changes are
                // not allowed while the query is being iterated.
                expired.Add(entity);
                continue;
            }
            // Flame layers: swing from the launch heading toward the next one over the swing
            // time, and grow in quickly, then shrink away over the final overlap.
            if (life.ValueRO.Flame)
            {
                float age = life.ValueRO.Total - life.ValueRO.Remaining;
                // The 0.01 floor prevents a divide by zero when SwingTime is 0. Saturate then
                // holds the rotation at To once the swing finishes and only the overlap time is
                // left.
                float swing = math.saturate(age / math.max(life.ValueRO.SwingTime, 0.01f));
                xform.ValueRW.Rotation = math.slerp(life.ValueRO.From, life.ValueRO.To, swing);
                // A small flicker keyed to the layer's own fading life (no extra state needed):
                // the column breathes a little as it burns away instead of holding perfectly still.
                float flicker = 1f + 0.05f * math.sin(life.ValueRO.Remaining * 47f);
                // Scale reaches full size within 0.05 s of age and shrinks to 0 over the final
                // FlameOverlapSeconds. With a 0.31 s life, age 0.02 gives 0.4 and Remaining 0.03
                // gives 0.5, each then multiplied by the ±5% flicker.
                xform.ValueRW.Scale = math.min(math.saturate(age / 0.05f),
                    math.saturate(life.ValueRO.Remaining / FlameOverlapSeconds)) * flicker;
            }
            else
            {
                // Cone and line effects grow from 0 to full size over their lifetime. With Total
                // 0.25 and Remaining 0.125 the scale is 0.5.
                xform.ValueRW.Scale = 1f - life.ValueRO.Remaining / life.ValueRO.Total;
            }
        }

        // Expired entities are destroyed along with their rendering components. Cached meshes and
        // materials stay in use for later effects.
        foreach (var e in expired)
        {
            em.DestroyEntity(e);
        }
        expired.Dispose();
    }

    private void SpawnFromEvents(ref SystemState state, EntityManager em)
    {
        if (!SystemAPI.HasSingleton<ConeLineEffectEvent>()) return;
        var buffer = SystemAPI.GetSingletonBuffer<ConeLineEffectEvent>();
        if (buffer.Length == 0) return;

        NativeArray<ConeLineEffectEvent> events = buffer.ToNativeArray(Allocator.Temp);
        // Copy the events and then clear the buffer, so each event spawns only once. Anything
        // appended after this point waits for the next update.
        buffer.Clear();

        var renderData = em.GetComponentData<ConeLineRenderData>(_renderDataEntity);
        RenderMeshDescription renderDesc = new RenderMeshDescription(
            UnityEngine.Rendering.ShadowCastingMode.Off,
            false,
            MotionVectorGenerationMode.Camera,
            0,
            uint.MaxValue,
            UnityEngine.Rendering.LightProbeUsage.Off,
            false,
            -1,
            0f);

        bool reduce = FlairSettings.ReduceEffects;
        foreach (var evt in events)
        {
            // Only lines with Style 3 become flames. A cone with Style 3 takes the normal fill
            // path below.
            if (evt.Style == 3 && !evt.IsCone)
            {
                SpawnFlame(em, evt, renderData, renderDesc);
                // Reduced effects: only the base flame; everything below is the race-colored
                // extras.
                if (evt.Color != 0 && !reduce)
                {
                    SpawnFlameExtras(em, evt, renderData, renderDesc);
                    RaceShotFx.QueueArea(in evt);
                }
                continue;
            }

            // The cache key compares floats exactly, so every distinct range and width pair builds
            // and keeps its own mesh.
            var key = (evt.IsCone, evt.Range, evt.AngleOrWidth);
            if (!renderData.MeshCache.TryGetValue(key, out Mesh mesh))
            {
                mesh = evt.IsCone
                    ? BuildConeMesh(evt.Range, evt.AngleOrWidth)
                    : BuildLineMesh(evt.Range, evt.AngleOrWidth);
                renderData.MeshCache[key] = mesh;
            }

            Material mat;
            // Only Tint 1 and 2 select a fixed color. Tint 0, or any value outside the array,
            // falls through to the team material, and slot 0 of TintMaterials is never filled.
            if (evt.Tint > 0 && evt.Tint < renderData.TintMaterials.Length)
            {
                // Tinted AOE: a fixed color rather than the team glow.
                if (renderData.TintMaterials[evt.Tint] == null)
                {
                    renderData.TintMaterials[evt.Tint] = MakeMaterial(
                        renderData.UnlitShader,
                        evt.Tint == 1 ? new float4(1.5f, 0.35f, 2.2f, 1f) : new float4(0.6f, 1.5f, 0.15f, 1f));
                }
                mat = renderData.TintMaterials[evt.Tint];
            }
            else if (!renderData.MaterialCache.TryGetValue(evt.Team, out mat))
            {
                mat = MakeMaterial(renderData.UnlitShader, TeamGlowColors.Get(evt.Team));
                renderData.MaterialCache[evt.Team] = mat;
            }

            // Race-colored effects (cone wedges and line strips alike): a team-colored fill,
            // with SpawnRim laying the race-colored outline on top of it. Tinted AOEs and
            // reduced effects keep the plain fill.
            if (evt.Color != 0 && !reduce && evt.Tint == 0)
            {
                mat = FxMeshes.GetMaterial(renderData.UnlitShader, TracerPalette.TeamColor(evt.Team),
                    FillBoostWithRim, true, 0);
            }

            RenderMeshArray array = new RenderMeshArray(new[] { mat }, new[] { mesh });
            Entity e = em.CreateEntity();
            RenderMeshUtility.AddComponents(e, em, renderDesc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));

            float3 spawnPos = evt.Origin + new float3(0f, HeightOffset, 0f);
            quaternion aim = quaternion.LookRotationSafe(evt.Direction, math.up());

            em.AddComponentData(e, LocalTransform.FromPositionRotationScale(spawnPos, aim, 0f));
            em.AddComponentData(e, new LocalToWorld());
            em.AddComponentData(e, new ConeLineLifetime
            {
                Remaining = LifetimeSeconds,
                Total = LifetimeSeconds,
            });

            if (evt.Color != 0 && !reduce)
            {
                SpawnRim(em, evt, renderData, renderDesc);
            }
        }
        events.Dispose();
    }

    private void SpawnFlame(EntityManager em, ConeLineEffectEvent evt,
        ConeLineRenderData renderData, RenderMeshDescription renderDesc)
    {
        // One entity per flame layer, all sharing the same origin and swinging from the current
        // heading toward the next one (NextDirection) over the interval.
        for (int layer = 0; layer < 3; layer++)
        {
            // Flame meshes are cached per layer because each layer's geometry differs for the same
            // range, width and drop.
            var key = (evt.Range, evt.AngleOrWidth, evt.Drop, layer);
            if (!renderData.FlameMeshCache.TryGetValue(key, out Mesh mesh))
            {
                mesh = BuildFlameMesh(evt.Range, evt.AngleOrWidth, evt.Drop, layer);
                renderData.FlameMeshCache[key] = mesh;
            }

            if (renderData.FlameMaterials[layer] == null)
            {
                // Each layer renders just after the one before it, so the three stack in order.
                var flameMat = MakeMaterial(renderData.UnlitShader,
                    new float4(FlameColors[layer].r, FlameColors[layer].g, FlameColors[layer].b, 1f));
                // MakeMaterial sets the queue to 3000. Using 3004, 3005 and 3006 draws flame layer
                // 0, then 1, then 2 after the plain fills.
                flameMat.renderQueue = 3004 + layer;
                renderData.FlameMaterials[layer] = flameMat;
            }

            var array = new RenderMeshArray(new[] { renderData.FlameMaterials[layer] }, new[] { mesh });
            var e = em.CreateEntity();
            RenderMeshUtility.AddComponents(e, em, renderDesc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));

            quaternion fromRot = quaternion.LookRotationSafe(evt.Direction, math.up());
            quaternion toRot = quaternion.LookRotationSafe(evt.NextDirection, math.up());
            // TickLifetimes drives the per-frame swing and scale.
            float swingTime = math.max(evt.Interval, HeightOffset);
            float life = swingTime + FlameOverlapSeconds; // the overlap keeps every new layer stacked on the previous for a moment
            em.AddComponentData(e, LocalTransform.FromPositionRotationScale(evt.Origin, fromRot, 0.01f)); // start small; TickLifetimes grows it
            em.AddComponentData(e, new LocalToWorld());
            em.AddComponentData(e, new ConeLineLifetime
            {
                Remaining = life,
                Total = life,
                Flame = true,
                From = fromRot,
                To = toRot,
                SwingTime = swingTime,
            });
        }
    }

    /* The race-colored outline of a cone or line effect, drawn on top of its fill. */
    private static void SpawnRim(EntityManager em, ConeLineEffectEvent evt,
        ConeLineRenderData renderData, RenderMeshDescription renderDesc)
    {
        Mesh mesh = RimMesh(renderData, evt.IsCone, evt.Range, evt.AngleOrWidth);
        var mat = FxMeshes.GetMaterial(renderData.UnlitShader, evt.Color, RimBoost, true, 8);
        Entity e = em.CreateEntity();
        RenderMeshUtility.AddComponents(e, em, renderDesc,
            new RenderMeshArray(new[] { mat }, new[] { mesh }),
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        // The rim sits at 0.07, above the fill's HeightOffset of 0.05, so the outline draws over
        // the fill.
        em.AddComponentData(e, LocalTransform.FromPositionRotationScale(
            evt.Origin + new float3(0f, 0.07f, 0f),
            quaternion.LookRotationSafe(evt.Direction, math.up()),
            0f));
        em.AddComponentData(e, new LocalToWorld());
        em.AddComponentData(e, new ConeLineLifetime
        {
            Remaining = LifetimeSeconds,
            Total = LifetimeSeconds,
        });
    }

    /* Race-colored extras for a flame: three widened, team-colored fill strips of decreasing
     * length, plus a race-colored outline. All of them swing along with the flame. */
    private static void SpawnFlameExtras(EntityManager em, ConeLineEffectEvent evt,
        ConeLineRenderData renderData, RenderMeshDescription renderDesc)
    {
        float width = evt.AngleOrWidth * 1.2f;
        quaternion fromRot = quaternion.LookRotationSafe(evt.Direction, math.up());
        quaternion toRot = quaternion.LookRotationSafe(evt.NextDirection, math.up());
        float swingTime = math.max(evt.Interval, HeightOffset);
        float life = swingTime + FlameOverlapSeconds;
        // The extras sit at a fixed height of HeightOffset rather than at the origin's Y, while
        // the flame layers use the origin as given.
        float3 position = new float3(evt.Origin.x, HeightOffset, evt.Origin.z);
        uint teamColor = TracerPalette.TeamColor(evt.Team);
        float[] lengths = { 1f, 0.7f, 0.4f };
        // Only the longest strip takes the accented race color. The two shorter ones use the plain
        // team color with a stronger boost.
        uint[] colors = { TracerPalette.Accented(teamColor, evt.Color), teamColor, teamColor };
        float[] boosts = { 1.2f, 1.5f, 1.9f };
        for (int i = 0; i < 3; i++)
        {
            // Extras are always line strips (isCone false) and share the fill mesh cache. Lengths
            // 1, 0.7 and 0.4 give ranges of 10, 7 and 4 for a range of 10.
            Mesh mesh = FillMesh(renderData, false, evt.Range * lengths[i], width);
            Material mat = FxMeshes.GetMaterial(renderData.UnlitShader, colors[i], boosts[i], true, i);
            SpawnSwinging(em, renderDesc, mesh, mat, position, fromRot, toRot, swingTime, life);
        }
        // The outline is raised 0.02 above the strips and spans the full range at the widened
        // width.
        SpawnSwinging(em, renderDesc,
            RimMesh(renderData, false, evt.Range, width),
            FxMeshes.GetMaterial(renderData.UnlitShader, evt.Color, RimBoost, true, 8),
            position + new float3(0f, 0.02f, 0f), fromRot, toRot, swingTime, life);
    }

    /* Spawns a mesh that swings from one heading to another and grows in, like a flame layer. */
    private static void SpawnSwinging(EntityManager em, RenderMeshDescription renderDesc, Mesh mesh, Material mat,
        float3 position, quaternion from, quaternion to, float swingTime, float life)
    {
        Entity e = em.CreateEntity();
        RenderMeshUtility.AddComponents(e, em, renderDesc,
            new RenderMeshArray(new[] { mat }, new[] { mesh }),
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        em.AddComponentData(e, LocalTransform.FromPositionRotationScale(position, from, 0.01f));
        em.AddComponentData(e, new LocalToWorld());
        em.AddComponentData(e, new ConeLineLifetime
        {
            Remaining = life,
            Total = life,
            Flame = true,
            From = from,
            To = to,
            SwingTime = swingTime,
        });
    }

    /* Cached fill mesh for a cone or line. */
    private static Mesh FillMesh(ConeLineRenderData renderData, bool isCone, float range, float angleOrWidth)
    {
        var key = (isCone, range, angleOrWidth);
        if (!renderData.MeshCache.TryGetValue(key, out Mesh mesh))
        {
            mesh = isCone
                ? BuildConeMesh(range, angleOrWidth)
                : BuildLineMesh(range, angleOrWidth);
            renderData.MeshCache[key] = mesh;
        }
        return mesh;
    }

    private static Mesh RimMesh(ConeLineRenderData renderData, bool isCone, float range, float angleOrWidth)
    {
        var key = (isCone, range, angleOrWidth);
        if (!renderData.RimMeshCache.TryGetValue(key, out Mesh mesh))
        {
            // The outline as a polyline on the ground: the cone's tip and arc (closed), or the
            // line's two long sides and far end (open).
            var points = new List<Vector3>();
            if (isCone)
            {
                points.Add(Vector3.zero);
                float halfRad = angleOrWidth * 0.5f * Mathf.Deg2Rad;
                // The tip plus 17 arc points give 18 points. With closed set to true, the last arc
                // point joins back to the tip.
                for (int i = 0; i <= ConeSegments; i++)
                {
                    float a = Mathf.Lerp(-halfRad, halfRad, i / (float)ConeSegments);
                    points.Add(new Vector3(Mathf.Sin(a) * range, 0f, Mathf.Cos(a) * range));
                }
            }
            else
            {
                float halfW = angleOrWidth * 0.5f;
                points.Add(new Vector3(-halfW, 0f, 0f));
                points.Add(new Vector3(-halfW, 0f, range));
                points.Add(new Vector3(halfW, 0f, range));
                points.Add(new Vector3(halfW, 0f, 0f));
            }
            mesh = BuildStripMesh(points, RimThickness, closed: isCone);
            renderData.RimMeshCache[key] = mesh;
        }
        return mesh;
    }

    /* A finite-width strip along an open or closed planar polyline: each point is offset to
     * both sides across the direction between its neighbours. */
    private static Mesh BuildStripMesh(List<Vector3> points, float thickness, bool closed)
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        int segs = points.Count;
        for (int i = 0; i < segs; i++)
        {
            // On an open polyline, the endpoints use themselves as their missing neighbour, so
            // their offset follows the single adjacent segment.
            var prev = points[closed ? (i + segs - 1) % segs : Mathf.Max(i - 1, 0)];
            var next = points[closed ? (i + 1) % segs : Mathf.Min(i + 1, segs - 1)];
            var dir = (next - prev);
            dir.y = 0f;
            // Coincident neighbours give a zero direction. Falling back to forward avoids a NaN
            // from normalizing it.
            dir = dir.sqrMagnitude < 1e-6f ? Vector3.forward : dir.normalized;
            var side = new Vector3(-dir.z, 0f, dir.x) * (thickness * 0.5f);
            verts.Add(points[i] + side);
            verts.Add(points[i] - side);
        }
        // A closed strip adds one extra quad from the last point back to the first. An 18-point
        // cone outline gives 18 quads, while the 4-point line outline gives 3.
        int quads = closed ? segs : segs - 1;
        for (int i = 0; i < quads; i++)
        {
            // The modulo only wraps on the closing quad. For an open strip, i + 1 never reaches
            // segs.
            int a = 2 * i, b = 2 * ((i + 1) % segs);
            tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
        }
        var mesh = new Mesh { name = "RimStrip" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /* A slim, tapered, slightly bent flame made of two crossed ribbons that drop along the
     * throw. Each layer is shorter and peaks lower than the one before it. */
    private static Mesh BuildFlameMesh(float range, float width, float drop, int layer)
    {
        float[] lengths = { 1f, 0.66f, 0.36f };
        float[] peaks = { 1f, 0.92f, 0.78f };
        const int segments = 9;
        var verts = new List<Vector3>();
        var tris = new List<int>();

        // Two crossed ribbons per column, so the hull is not a single flat sheet viewed edge-on:
        //   front (side 0): spreads along X
        //   back  (side 1): spreads along Y and is narrower
        for (int side = 0; side < 2; side++)
        {
            int baseIndex = verts.Count;
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float taper = t * peaks[layer];
                // Half-width grows from 0.3 to 1.0 of its full value along the column. For width 2
                // and layer 0 front, halfX is 0.45 at the base and 1.5 at the end.
                float halfX = (width * 0.5f) * 1.5f * (0.3f + 0.7f * Mathf.Pow(t, 0.7f)) * lengths[layer]
                              * (side == 0 ? 1.0f : 0.7f); // back/sway layer is narrower
                // The bend phase depends on layer and side, so the ribbons do not sway in step.
                float bend = 0.1f * width * Mathf.Sin(t * 7f + layer * 1.7f + side * 0.9f) * t;
                // Height falls with taper squared, so the column curves downward. At layer 0's end
                // it sits at -(drop - 0.1) and range units forward.
                Vector3 axis = new Vector3(bend, -(drop-0.1f) * taper * taper, range * taper);
                // Ribbon spread: front layer (side 0) along X, back/sway layer (side 1) along Y.
                Vector3 lateral = side == 0
                    ? new Vector3(halfX, 0f, 0f)
                    : new Vector3(0f, halfX, 0f);
                verts.Add(axis - lateral);
                verts.Add(axis + lateral);
            }
            for (int i = 0; i < segments; i++)
            {
                int a = baseIndex + 2 * i, b = baseIndex + 2 * (i + 1);
                // Each segment adds a quad from the left and right verts at i and i + 1.
                tris.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
            }
            // Beyond the two ribbon edge verts, add one tip vert extended forward and a
            // triangle closing the nose, which keeps the flame's peak sharp.
            int apex = verts.Count;
            // The apex sits 8% past the ribbon's last taper and is offset 0.1 * width to the side,
            // which keeps the nose pointed.
            float apexTaper = peaks[layer] * 1.08f;
            verts.Add(new Vector3(0.1f * width, -(drop-0.1f) * apexTaper * apexTaper, range * apexTaper));
            int lastL = baseIndex + 2 * segments, lastR = lastL + 1;
            tris.AddRange(new[] { lastL, lastR, apex });
        }

        var mesh = new Mesh { name = "FlameEffect" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /* Wedge of `angleDegrees` lying flat on the local XZ plane, tip at origin, opening along +Z. */
    private static Mesh BuildConeMesh(float range, float angleDegrees)
    {
        var verts = new List<Vector3> { Vector3.zero };
        var tris = new List<int>();
        // The angle is the full opening in degrees. A 90° cone spans -45° to +45° around +Z.
        float halfRad = angleDegrees * 0.5f * Mathf.Deg2Rad;
        for (int i = 0; i <= ConeSegments; i++)
        {
            float t = i / (float)ConeSegments;
            float a = Mathf.Lerp(-halfRad, halfRad, t);
            verts.Add(new Vector3(Mathf.Sin(a) * range, 0f, Mathf.Cos(a) * range));
        }
        for (int i = 1; i <= ConeSegments; i++)
        {
            // The fan uses the tip plus arc verts 1 to 17, so ConeSegments + 1 is the last arc
            // vertex.
            tris.AddRange(new[] { 0, i, i + 1 });
        }

        var mesh = new Mesh { name = "ConeEffect" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /* Flat rectangle on the local XZ plane, `width` wide and centered on the origin,
     * `range` units long in front of it. */
    private static Mesh BuildLineMesh(float range, float width)
    {
        float half = width * 0.5f;
        var verts = new List<Vector3>
        {
            new Vector3(-half, 0f, 0f),
            new Vector3(half, 0f, 0f),
            new Vector3(half, 0f, range),
            new Vector3(-half, 0f, range),
        };
        var tris = new List<int> { 0, 1, 2, 0, 2, 3 };

        var mesh = new Mesh { name = "LineEffect" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material MakeMaterial(Shader shader, float4 glow)
    {
        var mat = new Material(shader);
        mat.SetColor("_BaseColor", new Color(glow.x, glow.y, glow.z, 1f));
        // The meshes can face either way depending on the effect's direction, so culling
        // backfaces would hide some of them -- draw both sides.
        mat.SetFloat("_Cull", 0f);
        // Overlapping layers would otherwise fight over depth and flicker, so depth writes are
        // off and the depth test always passes: each layer simply draws on top of the last.
        mat.SetFloat("_ZWrite", 0f);
        // With depth testing always passing, these effects also draw over geometry that is in
        // front of them.
        mat.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
        mat.renderQueue = 3000;
        return mat;
    }
}
