using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Client effect: base shield fields from UnitHealth.ShieldMax/Current.
/// ONE mesh per base: six-sided plates tiling a dome (main base) or a
/// capsule, each plate a cell of the shield.
/// Damage shows as cells going out as the level falls; a hit throws a
/// ripple across the cells plus a thud where it landed.
/// When the shield breaks every cell still up falls away and a ring pulses
/// out on the ground; on recharge the cells build up from the bottom.
/// The minimap camera does not draw the shield layer.
/// </summary>
public class BaseShieldFx
{
    private static readonly Color TeamAColor = new Color(1f, 0.25f, 0.2f);
    private static readonly Color TeamBColor = new Color(0.2f, 0.6f, 1f);

    enum Shape { Dome, Capsule }

    private const float DomeRadius = 4.9f, DomeFlatten = 0.82f;
    private const float CapRadius = 1.9f, CapStraight = 2.2f, CapSink = 0.75f;

    // width of the rim lip each cell turns inward along its edges
    private const float DomeEdge = 0.07f, CapEdge = 0.055f;

    // subdivisions of an icosphere
    private const int DomeDetail = 5, CapDetail = 4;

    // alphas for a cell's rim, its face, and a cell that is off
    private const float EdgeAlpha = 0.26f;
    private const float FillAlpha = 0.035f;
    private const float GhostAlpha = 0.06f;

    // emission multiplier on the base colour
    private const float Glow = 1.25f;

    private const int ShieldLayer = 12;

    private const int RingSegments = 64;

    private class CellSet
    {
        public Vector3[] C;   // centre, on the shape's surface
        public Vector3[] N;   // outward normal at the centre
        public Vector3[][] P; // up to 6 corners, ccw seen from outside

        // height of each centre, normalised 0..1 over the set, used to
        // order the build-up from the bottom
        public float[] H01;

        // length a rim reaches inward from the edge
        public float Edge;

        // height of the shape, for the mesh bounds
        public float Height;

        // footprint radius, for the mesh bounds and the ground pulse
        public float Radius;

        public int Count { get { return C.Length; } }
    }

    private class Cell
    {
        public bool On;
        public float Delay;
        public float AppT = 1f;
        public float FallT = -1f;
        public float Life;
        public Vector3 Vel;
        public Vector3 Spin;
        public float Gravity;
        public float Flash;
        public float Seed;
        // already sitting where it should be (flat)
        public bool AtHome;

        public int VStart, K;
    }

    private readonly Dictionary<Entity, Shield> shields = new Dictionary<Entity, Shield>();
    // entities seen this tick — shields for anything not here retire
    private readonly HashSet<Entity> seen = new HashSet<Entity>();
    private readonly List<Entity> toRemove = new List<Entity>();

    private World cachedWorld;
    private EntityQuery query;
    private ZoneGridRenderer overlays;
    private bool minimapMasked;

    private static CellSet domeSet, capSet;

    public void Tick()
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;

        if (world != cachedWorld)
        {
            // Shields belong to entities of the previous world and cannot be matched in the new
            // one. They are cleared before the query is rebuilt.
            DisposeAll();
            cachedWorld = world;
            query = world.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<Objective>(),
                ComponentType.ReadOnly<UnitTeam>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>());
        }
        if (overlays == null) overlays = Object.FindAnyObjectByType<ZoneGridRenderer>();
        if (overlays == null) return;

        if (!minimapMasked) MaskFromMinimap();

        // Capping the step at 50 ms keeps a frame stall from throwing falling cells far along
        // their arcs in one jump.
        float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);

        seen.Clear();
        if (!query.IsEmptyIgnoreFilter)
        {
            using (var entities = query.ToEntityArray(Allocator.Temp))
            using (var objectives = query.ToComponentDataArray<Objective>(Allocator.Temp))
            using (var teams = query.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            using (var transforms = query.ToComponentDataArray<LocalTransform>(Allocator.Temp))
            using (var healths = query.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    UnitHealth health = healths[i];
                    float max = health.ShieldMax.ToFloat();
                    // dead bases and bases without a shield are not shown
                    if (health.IsDead || max <= 0.001f) continue;

                    seen.Add(entities[i]);

                    Shield shield;
                    if (!shields.TryGetValue(entities[i], out shield))
                    {
                        shield = Shield.Create(
                            objectives[i].IsMainBase ? Shape.Dome : Shape.Capsule,
                            transforms[i].Position,
                            teams[i].Id == 0 ? TeamAColor : TeamBColor,
                            overlays);
                        if (shield == null) continue; // shader unavailable
                        shields[entities[i]] = shield;
                    }

                    shield.Observe(
                        Mathf.Clamp01(health.ShieldCurrent.ToFloat() / max),
                        new Vector2(health.LastHitDir.x, health.LastHitDir.y));
                }
            }
        }

        toRemove.Clear();
        foreach (var kvp in shields)
        {
            // A retired shield still updates this frame, so its shatter can play out. It is
            // removed only once Finished reports true.
            bool gone = !seen.Contains(kvp.Key);
            if (gone) kvp.Value.Retire();
            kvp.Value.Update(dt, Time.unscaledTime);
            if (kvp.Value.Finished) toRemove.Add(kvp.Key);
        }
        // Removal waits until after the enumeration, because a Dictionary cannot be modified while
        // it is being iterated.
        foreach (var key in toRemove)
        {
            shields[key].Dispose();
            shields.Remove(key);
        }
    }

    private void DisposeAll()
    {
        foreach (var kvp in shields) kvp.Value.Dispose();
        shields.Clear();
    }

    // the minimap's own camera must not draw this overlay — it lives on
    // ShieldLayer, which is cleared from the minimap's culling mask
    private void MaskFromMinimap()
    {
        foreach (Camera cam in Object.FindObjectsByType<Camera>())
        {
            if (cam.name.ToLowerInvariant().Contains("minimap"))
            {
                cam.cullingMask &= ~(1 << ShieldLayer);
            }
        }
        // The flag is set even when no camera matched. A minimap camera created later keeps
        // drawing the shield layer.
        minimapMasked = true;
    }

    // ------------------------------------------------------------ geometry

    private static CellSet SetFor(Shape shape)
    {
        if (shape == Shape.Dome)
        {
            if (domeSet == null)
            {
                domeSet = BuildCells(DomeDetail,
                    q =>
                    {
                        // the lower half is flattened onto the ground
                        if (q.y < 0f) { q.y = 0f; q.Normalize(); }
                        return new Vector3(q.x * DomeRadius, q.y * DomeRadius * DomeFlatten, q.z * DomeRadius);
                    },
                    n => n,
                    n => n.y > 0.045f,   // drop the bottom ring
                    DomeEdge,            // pokes out close to the surface, not half a cell into the air
                    4.018f,              // peak height
                    DomeRadius);
            }
            return domeSet;
        }

        float half = CapStraight * 0.5f;
        float centreY = CapRadius + half - CapSink;
        if (capSet == null)
        {
            capSet = BuildCells(CapDetail,
                q =>
                {
                    // wall runs from -1 to 1 across a thin band at the equator. It pushes the
                    // upper hemisphere up by half the straight length and the lower one down,
                    // which stretches the sphere into a capsule. For example, q.y = 0.05 gives
                    // wall 0.5. The result is then sunk by CapSink and clamped at the ground.
                    float wall = Mathf.Clamp(q.y / 0.1f, -1f, 1f);
                    float y = Mathf.Max(0f, q.y * CapRadius + wall * half + centreY);
                    return new Vector3(q.x * CapRadius, y, q.z * CapRadius);
                },
                n => { if (Mathf.Abs(n.y) < 0.12f) { n.y = 0f; n.Normalize(); } return n; },
                n => { float wall = Mathf.Clamp(n.y / 0.1f, -1f, 1f); return (n.y * CapRadius + wall * half + centreY) > 0.12f; },
                CapEdge,
                5.25f,
                CapRadius);
        }
        return capSet;
    }

    /// <summary>
    /// Builds a sphere by dividing each face of an icosahedron instead of its
    /// lat/long. Every vertex then has (nearly always) six neighbours, so the
    /// cells are six-sided plates that tile the whole surface, cut out along
    /// face centres.
    ///
    /// <paramref name="map"/> carries a direction on the unit sphere to its
    /// place on the real surface; <paramref name="normalOf"/> returns the
    /// surface normal there. A plate whose centre fails
    /// <paramref name="keep"/> is dropped wholesale.
    /// </summary>
    private static CellSet BuildCells(int n, System.Func<Vector3, Vector3> map,
        System.Func<Vector3, Vector3> normalOf, System.Func<Vector3, bool> keep,
        float edge, float height, float radius)
    {
        var verts = new List<Vector3>();
        var lookup = new Dictionary<Vector3Int, int>();
        System.Func<Vector3, int> vert = v =>
        {
            v.Normalize();
            // Points are quantised to 1/4000 of the unit sphere. The same point, computed from two
            // neighbouring faces with slightly different float error, then maps to one shared
            // vertex. Without this, plates would not find their full ring of triangles.
            var key = new Vector3Int(
                Mathf.RoundToInt(v.x * 4000f), Mathf.RoundToInt(v.y * 4000f), Mathf.RoundToInt(v.z * 4000f));
            int idx;
            if (!lookup.TryGetValue(key, out idx))
            {
                idx = verts.Count;
                lookup[key] = idx;
                verts.Add(v);
            }
            return idx;
        };

        // The golden ratio. The twelve seed points are the corners of a regular icosahedron and
        // are normalised later by vert().
        float g = (1f + Mathf.Sqrt(5f)) / 2f;
        Vector3[] seed =
        {
            new Vector3(-1, g, 0), new Vector3(1, g, 0), new Vector3(-1, -g, 0), new Vector3(1, -g, 0),
            new Vector3(0, -1, g), new Vector3(0, 1, g), new Vector3(0, -1, -g), new Vector3(0, 1, -g),
            new Vector3(g, 0, -1), new Vector3(g, 0, 1), new Vector3(-g, 0, -1), new Vector3(-g, 0, 1)
        };
        int[,] faces =
        {
            {0,11,5},{0,5,1},{0,1,7},{0,7,10},{0,10,11},{1,5,9},{5,11,4},{11,10,2},{10,7,6},{7,1,8},
            {3,9,4},{3,4,2},{3,2,6},{3,6,8},{3,8,9},{4,9,5},{2,4,11},{6,2,10},{8,6,7},{9,8,1}
        };

        var triangles = new List<int[]>();
        // Each face yields n*n triangles, so there are 20n² in all and 10n² + 2 distinct vertices.
        // With DomeDetail 5 that is 500 triangles and 252 vertices before keep() drops any.
        for (int f = 0; f < 20; f++)
        {
            Vector3 a = seed[faces[f, 0]], b = seed[faces[f, 1]], c = seed[faces[f, 2]];
            System.Func<int, int, Vector3> point = (i, j) =>
                a + (b - a) * ((float)i / n) + (c - a) * ((float)j / n);

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n - i; j++)
                {
                    triangles.Add(new[] { vert(point(i, j)), vert(point(i + 1, j)), vert(point(i, j + 1)) });
                    // The inverted triangle exists only where it fits inside the face. The last
                    // diagonal row has no room for it.
                    if (i + j < n - 1)
                        triangles.Add(new[] { vert(point(i + 1, j)), vert(point(i + 1, j + 1)), vert(point(i, j + 1)) });
                }
            }
        }

        // which triangles meet at each vertex, to estimate the plate's size
        var around = new List<int>[verts.Count];
        for (int i = 0; i < around.Length; i++) around[i] = new List<int>();
        for (int t = 0; t < triangles.Count; t++)
            foreach (int v in triangles[t]) around[v].Add(t);

        var centres = new Vector3[triangles.Count];
        for (int t = 0; t < triangles.Count; t++)
            centres[t] = (verts[triangles[t][0]] + verts[triangles[t][1]] + verts[triangles[t][2]]).normalized;

        var home = new List<Vector3>();
        var normal = new List<Vector3>();
        var ring = new List<Vector3[]>();

        for (int v = 0; v < verts.Count; v++)
        {
            Vector3 p = verts[v];
            if (!keep(p)) continue;

            // The reference axis changes near the poles, so the cross product never degenerates to
            // zero.
            Vector3 axis = Mathf.Abs(p.y) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 e1 = Vector3.Cross(p, axis).normalized;   // tangent
            Vector3 e2 = Vector3.Cross(p, e1);                // other tangent

            // corners go around the vertex in order, so sort by angle in the
            // tangent plane — the fan then walks one edge at a time
            var tri = around[v];
            tri.Sort((x, y) =>
            {
                float ax = Mathf.Atan2(Vector3.Dot(centres[x], e2), Vector3.Dot(centres[x], e1));
                float ay = Mathf.Atan2(Vector3.Dot(centres[y], e2), Vector3.Dot(centres[y], e1));
                return ax.CompareTo(ay);
            });

            // each corner stops short of the triangle centre, so neighbouring
            // plates leave a gap at the seams and never overlap
            Vector3 c0 = map(p);
            Vector3[] r = new Vector3[tri.Count];
            for (int i = 0; i < r.Length; i++)
                r[i] = map(Vector3.Lerp(p, centres[tri[i]], 0.86f).normalized) - c0;

            home.Add(c0);
            normal.Add(normalOf(p));
            ring.Add(r);
        }

        var set = new CellSet { C = home.ToArray(), N = normal.ToArray(), P = ring.ToArray(), Edge = edge, Height = height, Radius = radius };
        set.H01 = new float[set.C.Length];
        // height normalised over this set's own span
        float spanMin = float.MaxValue, spanMax = float.MinValue;
        foreach (var ci in set.C) { spanMin = Mathf.Min(spanMin, ci.y); spanMax = Mathf.Max(spanMax, ci.y); }
        // When every centre has the same height, InverseLerp returns 0, so all cells share the
        // first slot in the build-up.
        for (int ci = 0; ci < set.C.Length; ci++)
            set.H01[ci] = Mathf.InverseLerp(spanMin, spanMax, set.C[ci].y);
        return set;
    }

    // ------------------------------------------------------------ one base

    private class Shield
    {
        private readonly CellSet set;
        private readonly Cell[] cells;
        private readonly Vector3 origin;
        private readonly Color color;

        private GameObject go;
        private Mesh mesh;
        private Material material;
        private Texture2D texture;

        private Vector3[] vertices;   // base positions relative to origin
        private Vector3[] local;      // per-vertex offset within its cell
        private int[] cellOfVertex;
        private Color32[] pixels;

        private readonly int ringStart, ringPixel;
        private readonly List<Ripple> ripples = new List<Ripple>();

        private float frac = -1f;     // last observed level, -1 = unseen
        private float prevFrac;
        private float pendingDamage;  // accumulates between impact markers
        private float rippleCooldown; // seconds until the next marker
        private float sinceHit = 99f;
        private float ringT = 9f;
        private bool retiring;
        private bool down;
        private Vector2 hitDir;      // last attacker direction, world XZ
        private float time;
        private float pulseT = -1f, pulseDur, pulseFrom, pulseTo;
        private Vector3 lastImpact;   // centre of the cell the last hit landed on
        private bool hasImpact;       // lastImpact is real, not a guess

        /// <summary>
        /// A retired shield lingers until every falling cell has landed and the ground pulse has
        /// ended.
        /// </summary>
        public bool Finished { get { return retiring && !AnyFalling() && pulseT < 0f; } }

        private bool AnyFalling()
        {
            foreach (var c in cells) if (c.FallT >= 0f) return true;
            return false;
        }

        public static Shield Create(Shape shape, Vector3 position, Color color, ZoneGridRenderer overlays)
        {
            // The material is white, so the per-cell texture alone supplies colour and alpha.
            Material m = overlays.MakeGhostMaterial(Color.white);
            if (m == null) return null;
            // Y is dropped so the shield always sits on the ground plane, whatever height the base
            // entity has.
            return new Shield(shape, new Vector3(position.x, 0f, position.z), color, m);
        }

        private Shield(Shape shape, Vector3 origin, Color color, Material m)
        {
            set = SetFor(shape);
            this.origin = origin;
            this.color = color;
            material = m;

            int cellCount = set.Count;
            cells = new Cell[cellCount];

            var baseVertices = new List<Vector3>();
            var offsets = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var pixelOfVertex = new List<int>();

            // one row: column 2i is the cell, 2i+1 its rim;
            // the last pixel is the ripple ring
            texture = new Texture2D(2 * cellCount + 1, 1, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = "BaseShieldTex";
            // This samples the texel's centre, so point filtering can never bleed into the
            // neighbouring column.
            Vector2 Px(int c) { return new Vector2((c + 0.5f) / texture.width, 0.5f); }

            for (int i = 0; i < cellCount; i++)
            {
                Vector3[] corners = set.P[i];
                int k = corners.Length;

                cells[i] = new Cell { VStart = baseVertices.Count, K = k, Seed = Random.value };

                int face = baseVertices.Count;
                baseVertices.Add(origin + set.C[i]);
                offsets.Add(Vector3.zero);
                uvs.Add(Px(2 * i));
                pixelOfVertex.Add(i);

                for (int c = 0; c < k; c++)
                {
                    baseVertices.Add(origin + set.C[i] + corners[c]);
                    offsets.Add(corners[c]);
                    uvs.Add(Px(2 * i));
                    pixelOfVertex.Add(i);
                }

                for (int c = 0; c < k; c++)
                {
                    triangles.Add(face);
                    triangles.Add(face + 1 + c);
                    triangles.Add(face + 1 + (c + 1) % k);
                }

                // rim: a quad along each edge, turned inward toward the
                // cell's centre, drawn with the rim pixel
                for (int c = 0; c < k; c++)
                {
                    Vector3 a = corners[c], b = corners[(c + 1) % k];
                    // Corners are offsets from the centre, so -(a + b) points from the edge
                    // midpoint back toward the centre. That makes the rim lie inside the plate.
                    Vector3 push = -(a + b).normalized * set.Edge;

                    int rimStart = baseVertices.Count;
                    Vector3[] quad = { a, b, b + push, a + push };
                    for (int q = 0; q < 4; q++)
                    {
                        baseVertices.Add(origin + set.C[i] + quad[q]);
                        offsets.Add(quad[q]);
                        uvs.Add(Px(2 * i + 1));
                        pixelOfVertex.Add(i);
                    }
                    triangles.Add(rimStart);
                    triangles.Add(rimStart + 1);
                    triangles.Add(rimStart + 2);
                    triangles.Add(rimStart);
                    triangles.Add(rimStart + 2);
                    triangles.Add(rimStart + 3);
                }
            }

            // ripple ring — a flat annulus around the bottom
            ringStart = baseVertices.Count;
            ringPixel = 2 * cellCount;
            // There are RingSegments + 1 vertex pairs; the last pair repeats the first angle to
            // close the annulus. All of them start at origin, so the ring has zero area until a
            // pulse lays it out.
            for (int s = 0; s <= RingSegments; s++)
            {
                for (int inner = 0; inner < 2; inner++)
                {
                    baseVertices.Add(origin);
                    offsets.Add(Vector3.zero);
                    uvs.Add(Px(ringPixel));
                    pixelOfVertex.Add(-1);
                }
            }
            for (int s = 0; s < RingSegments; s++)
            {
                int a = ringStart + s * 2;
                triangles.Add(a); triangles.Add(a + 1); triangles.Add(a + 2);
                triangles.Add(a + 1); triangles.Add(a + 3); triangles.Add(a + 2);
            }

            vertices = baseVertices.ToArray();
            local = offsets.ToArray();
            cellOfVertex = pixelOfVertex.ToArray();

            mesh = new Mesh { name = "BaseShield" };
            mesh.MarkDynamic();
            // UInt16 indices address at most 65535 vertices. Larger meshes need 32-bit indices or
            // they would wrap.
            mesh.indexFormat = vertices.Length > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // generous: vertices get pushed out from the surface as they build
            float reach = set.Radius * 3.2f;
            mesh.bounds = new Bounds(origin + Vector3.up * (set.Height * 0.5f),
                new Vector3(reach * 2f, set.Height * 3f, reach * 2f));

            // additive blending, colours come from the per-cell texture
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_Blend", 2f);
            material.SetColor("_BaseColor", new Color(Glow, Glow, Glow, 1f));
            material.SetTexture("_BaseMap", texture);
            material.mainTexture = texture;

            go = new GameObject("BaseShield") { layer = ShieldLayer };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer fx = go.AddComponent<MeshRenderer>();
            fx.sharedMaterial = material;
            fx.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fx.receiveShadows = false;
            fx.allowOcclusionWhenDynamic = false;

            pixels = new Color32[texture.width];

            // starts fully up
            foreach (var c in cells) c.AtHome = true;
        }

        public void Dispose()
        {
            if (go != null) Object.Destroy(go);
            if (mesh != null) Object.Destroy(mesh);
            if (material != null) Object.Destroy(material);
            if (texture != null) Object.Destroy(texture);
        }

        private int OnCount()
        {
            int n = 0;
            foreach (var c in cells) if (c.On) n++;
            return n;
        }

        // ---------------------------------------------------------- inputs

        public void Observe(float level, Vector2 lastHitDir)
        {
            hitDir = lastHitDir;
            // frac is -1 only before the first Observe, so this branch runs once per shield.
            if (frac < 0f)
            {
                // first sighting shows the level as it is — no build-up at load
                frac = prevFrac = level;
                int want = Want(level);
                var order = new List<int>(cells.Length);
                for (int i = 0; i < cells.Length; i++) order.Add(i);
                // A Fisher–Yates shuffle spreads the initially lit cells randomly over the surface
                // instead of lighting them in index order.
                for (int i = order.Count - 1; i > 0; i--)
                {
                    int j = Random.Range(0, i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }
                for (int k = 0; k < want; k++) cells[order[k]].On = true;
                down = level <= 0f;
                return;
            }

            prevFrac = frac;
            frac = level;

            // The epsilon ignores float noise, so a steady level never registers as a hit.
            if (frac < prevFrac - 1e-5f)
            {
                pendingDamage += prevFrac - frac;
                sinceHit = 0f;
            }

            // Only the crossing to zero shatters, and only the crossing back above zero recharges.
            // Holding at zero or staying above it triggers neither.
            if (frac <= 0f && prevFrac > 0f)
            {
                Shatter(hasImpact ? lastImpact : Vector3.zero);
            }
            else if (frac > 0f && prevFrac <= 0f)
            {
                StartRecharge();
            }
        }

        public void Retire()
        {
            // Retire is called every tick while the entity is absent. Later calls must not shatter
            // again.
            if (retiring) return;
            retiring = true;
            // a base that is gone drops its shield at once and never recharges
            if (frac > 0f)
            {
                frac = 0f;
                Shatter(hasImpact ? lastImpact : Vector3.zero);
            }
        }

        private int Want(float level)
        {
            if (level <= 0f) return 0;
            return Mathf.Clamp(Mathf.CeilToInt(level * cells.Length - 0.0001f), 1, cells.Length);
        }

        private Vector3 ImpactFor(Vector2 dir)
        {
            // the face opposite the hit direction; with none, towards the
            // middle of the map
            Vector3 from = dir.sqrMagnitude > 1e-4f
                ? new Vector3(-dir.x, 0.35f, -dir.y)
                : new Vector3(-Mathf.Sign(origin.x), 0.35f, 0f);
            from.Normalize();

            float best = -2f;
            int bestI = 0;
            // cells within a hair of the best face stay candidates, so the
            // chosen one is picked among them rather than by float noise
            var near = new List<int>(8);
            for (int i = 0; i < cells.Length; i++)
            {
                float s = Vector3.Dot(set.N[i], from);
                // A new best must win by 0.05 before the candidate list resets. Cells within
                // DomeEdge of the best stay in the list, and one of them is chosen at random.
                if (s > best + 0.05f) { best = s; bestI = i; near.Clear(); near.Add(i); }
                else if (s > best - DomeEdge) near.Add(i);
            }
            return set.C[near.Count > 0 ? near[Random.Range(0, near.Count)] : bestI];
        }

        // ------------------------------------------------------- animation

        private void DropCell(Cell c, int i, Vector3 from, bool big, bool reduce)
        {
            c.On = false;
            c.FallT = 0f;
            c.Flash = Mathf.Max(c.Flash, 1.6f);
            // away from where the blast was, so there is a direction to fall
            Vector3 away = set.C[i] - from;
            if (away.sqrMagnitude < 1e-4f) away = set.N[i];
            away.Normalize();

            c.AtHome = false;
            if (reduce)
            {
                c.Vel = Vector3.zero;
                c.Spin = Vector3.zero;
                c.Gravity = 0f;
                c.Life = big ? 0.7f : 0.35f;
                return;
            }

            c.Vel = set.N[i] * Random.Range(big ? 3f : 1.2f, big ? 7f : 3f)
                  + away * Random.Range(0.5f, big ? 3f : 1.5f)
                  + new Vector3(Random.Range(-0.6f, 0.6f), Random.Range(big ? 1.0f : 0.2f, big ? 3.2f : 1.6f), Random.Range(-0.6f, 0.6f));
            c.Spin = new Vector3(Random.Range(-9f, 9f), Random.Range(-9f, 9f), Random.Range(-9f, 9f));
            c.Gravity = big ? -7f : -3.5f;
            c.Life = big ? Random.Range(1.0f, 1.7f) : Random.Range(0.45f, 0.8f);
        }

        private void Shatter(Vector3 from)
        {
            down = true;
            bool reduce = FlairSettings.ReduceEffects;
            for (int i = 0; i < cells.Length; i++)
                if (cells[i].On) DropCell(cells[i], i, from, true, reduce);
            pulseT = 0f;
            pulseDur = reduce ? 0.01f : 0.8f;
            pulseFrom = set.Radius * 0.5f;
            pulseTo = set.Radius * 1.5f;
        }

        private void StartRecharge()
        {
            down = false;
            // restarts the sweep up from the bottom and pulls a ring inward
            ringT = 0f;
            sinceHit = 99f;
            bool reduce = FlairSettings.ReduceEffects;
            pulseT = 0f;
            pulseDur = reduce ? 0.01f : 0.9f;
            pulseFrom = set.Radius * 1.4f;
            pulseTo = set.Radius * 0.2f;
        }

        /// <summary>
        /// Moves the shield from how many cells are up now to how many the
        /// level says, so the share of lit cells matches the shield level.
        ///
        /// Cells nearest the last hit go out first; cells coming back start
        /// near the hit, or from the bottom when the shield recharges from
        /// zero.
        /// </summary>
        private void MatchCells(bool rechargeStart)
        {
            int want = Want(frac);
            int on = OnCount();
            bool reduce = FlairSettings.ReduceEffects;
            // Without a recorded impact, cell 0 stands in as the reference point, so losses start
            // from there.
            Vector3 hit = hasImpact ? lastImpact : set.C[0];

            while (on > want)
            {
                // the live cell nearest the hit goes out
                int pick = -1;
                float farthest = float.MaxValue;
                for (int i = 0; i < cells.Length; i++)
                {
                    if (!cells[i].On) continue;
                    float d = (set.C[i] - hit).sqrMagnitude;
                    if (d < farthest) { farthest = d; pick = i; }
                }
                // pick stays -1 only if no lit cell remains, which ends the loop even when the
                // count is off.
                if (pick < 0) break;
                DropCell(cells[pick], pick, hit, false, reduce);
                on--;
            }

            while (on < want)
            {
                int pick = -1;
                float nearest = float.MaxValue;
                for (int i = 0; i < cells.Length; i++)
                {
                    Cell cell = cells[i];
                    // Falling cells are skipped so their fall is not cut short by relighting them.
                    if (cell.On || cell.FallT >= 0f) continue;

                    float d = hasImpact
                        ? (set.C[i] - hit).sqrMagnitude + Random.value * 3f
                        : Random.value * 50f;

                    if (rechargeStart)
                    {
                        // starting from zero, build up from the bottom
                        d = set.H01[i] + Random.value * 0.3f;
                    }

                    if (d < nearest) { nearest = d; pick = i; }
                }
                if (pick < 0) break;

                Cell c = cells[pick];
                c.On = true;
                c.AppT = 0f;
                c.AtHome = false;
                c.Flash = Mathf.Max(c.Flash, 0.6f);
                // right after the spin-up, delayed by height from the bottom,
                // so the grid stands up, not fades in
                c.Delay = reduce ? 0f
                        : ringT < 1f ? set.H01[pick] * 0.8f
                        : Random.value * 0.08f;
                on++;
            }
        }

        // -------------------------------------------------------- per frame

        public void Update(float dt, float now)
        {
            time = now;
            sinceHit += dt;
            rippleCooldown -= dt;

            if (!retiring && frac >= 0f)
            {
                // Damage arriving within 0.14 s of a ripple is pooled into the next one, so a
                // burst of hits makes one ripple.
                if (pendingDamage > 0f && rippleCooldown <= 0f)
                {
                    // one ripple per burst of damage, where the strike landed
                    lastImpact = ImpactFor(hitDir);
                    hasImpact = true;
                    ripples.Add(new Ripple { P = lastImpact, T = 0f });
                    // At most six ripples are kept; the oldest is dropped first.
                    if (ripples.Count > 6) ripples.RemoveAt(0);
                    pendingDamage = 0f;
                    rippleCooldown = 0.14f;
                }

                // The bottom-up order applies only in the first 0.05 s after StartRecharge resets
                // ringT, and only while coming from zero.
                MatchCells(ringT < 0.05f && prevFrac <= 0f);
            }

            if (ringT < 2f) ringT += dt;

            for (int i = ripples.Count - 1; i >= 0; i--)
            {
                Ripple r = ripples[i];
                r.T += dt;
                ripples[i] = r;
                if (r.T > CapStraight) ripples.RemoveAt(i);
            }

            Paint(dt);
        }

        private static float Ease(float k)
        {
            k = Mathf.Clamp01(k);
            return 1f - Mathf.Pow(1f - k, 3f);
        }

        private void Paint(float dt)
        {
            bool reduce = FlairSettings.ReduceEffects;
            bool low = frac > 0f && frac < 0.25f;
            float ring = ringT < 1f ? ringT : -1f;
            bool moved = false;

            for (int c = 0; c < cells.Length; c++)
            {
                Cell cell = cells[c];

                float rip = 0f;
                foreach (Ripple r in ripples)
                {
                    float dist = (set.C[c] - r.P).magnitude;
                    // a wave that sweeps away from the impact
                    rip += Mathf.Exp(-Mathf.Pow((dist - 7.5f * r.T) / CapSink, 2f)) * Mathf.Exp(-r.T * 2.4f) * 0.9f;
                    rip += Mathf.Exp(-dist * dist / 0.9f) * Mathf.Exp(-r.T * 7f) * 1.6f; // thud at the impact
                }

                if (ring >= 0f && cell.On)
                    rip += Mathf.Exp(-Mathf.Pow((set.H01[c] - ring) / 0.08f, 2f)) * 1.3f;

                cell.Flash *= Mathf.Exp(-dt * 4.5f);
                // Flash decays by half roughly every 0.15 s. The summed intensity is capped, so
                // overlapping ripples cannot saturate without bound.
                rip = Mathf.Min(CapStraight, rip + cell.Flash);

                float pop = 0f, sink = 0f, scale = 1f;
                bool vanished = false, falling = false;
                Quaternion spin = Quaternion.identity;
                Vector3 centre = set.C[c];

                if (cell.FallT >= 0f)
                {
                    cell.FallT += dt;
                    float u = cell.FallT / cell.Life;
                    if (u >= 1f)
                    {
                        cell.FallT = -1f;
                        cell.AtHome = false;
                        vanished = true;
                    }
                    else
                    {
                        falling = true;
                        centre = set.C[c] + cell.Vel * cell.FallT;
                        // The fall is a ballistic parabola from the cell's home position, with its
                        // own gravity per cell.
                        centre.y += 0.5f * cell.Gravity * cell.FallT * cell.FallT;
                        float angle = cell.Spin.magnitude * cell.FallT;
                        if (angle > 0f) spin = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, cell.Spin.normalized);
                        scale = 1f - 0.55f * u;
                        sink = Mathf.Pow(1f - u, 1.4f);
                        rip = Mathf.Max(rip, 1.2f * (1f - u));
                    }
                }
                else if (cell.On)
                {
                    if (cell.Delay > 0f) cell.Delay -= dt;
                    else if (cell.AppT < 1f) cell.AppT = Mathf.Min(1f, cell.AppT + dt / 0.42f);

                    float k = Ease(cell.AppT);
                    // A cell still waiting out its delay is drawn as off, so it appears only when
                    // its turn in the sweep comes.
                    if (cell.AppT <= 0f && cell.Delay > 0f)
                    {
                        pop = 0f; sink = 0f; scale = 1f; rip = 0f;
                        vanished = true;
                    }
                    else
                    {
                        // A growing cell starts 1.5 units out along its normal and settles in.
                        // Ripples also push lit cells out slightly. Reduced effects keep cells on
                        // the surface.
                        pop = (1f - k) * (reduce ? 0f : 1.5f) + rip * (reduce ? 0f : DomeEdge);
                        scale = 0.45f + 0.55f * k;
                        sink = k;
                        if (cell.AppT < 1f) rip = Mathf.Max(rip, 0.9f * (1f - k));
                        centre = set.C[c] + set.N[c] * pop;
                    }
                }
                else
                {
                    vanished = true;
                }

                if (vanished)
                {
                    // a cell that is off keeps a faint rim; while the shield
                    // is down the rim pulses dully
                    float a = GhostAlpha * (down ? CapSink + 0.25f * Mathf.Sin(time * 1.6f + cell.Seed * 20f) : 1f);
                    pixels[2 * c] = Pack(color, 0f, 0f);
                    pixels[2 * c + 1] = Pack(color, 0f, a);
                }
                else
                {
                    // a slow sweep runs across the shield; a low shield flickers
                    float sweep = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(set.C[c].y * 1.1f + set.C[c].x * 0.35f - time * 1.5f), 9f);
                    float glint = low && Mathf.Sin(time * 22f + cell.Seed * 60f) > 0.62f ? 0.25f : 1f;
                    float edgeA = (EdgeAlpha * (CapSink + 0.25f * frac) + sweep * 0.12f + rip * 0.5f) * sink * glint;
                    float fillA = (FillAlpha + sweep * 0.03f + rip * 0.18f) * sink * glint;
                    pixels[2 * c] = Pack(color, Mathf.Min(1f, rip * 0.5f), fillA);
                    pixels[2 * c + 1] = Pack(color, Mathf.Min(1f, rip * 0.6f), edgeA);
                }

                // Cells already at home skip the vertex write, so a quiet shield does not touch
                // its geometry each frame.
                if (!falling && pop < 0.002f && scale > 0.999f)
                {
                    if (cell.AtHome) continue;
                    cell.AtHome = true;
                    centre = set.C[c];
                }
                else cell.AtHome = false;

                moved = true;
                // A cell's vertices are contiguous: the centre, K corners, then 4 per rim quad. A
                // six-sided cell spans 1 + 6 + 24 = 31 vertices, so the rim moves and spins with
                // its face.
                int end = cell.VStart + (1 + cell.K) + 4 * cell.K; // rim follows the face
                for (int v = cell.VStart; v < end; v++)
                    vertices[v] = origin + centre + spin * (local[v] * scale);
            }

            // the ground pulse lives on the ring pixel
            Color32 ringColor = Pack(color, 0f, 0f);
            if (pulseT >= 0f)
            {
                pulseT += dt;
                float k = pulseT / pulseDur;
                if (k >= 1f)
                {
                    pulseT = -1f;
                    // When the pulse ends, the ring collapses back to origin so it draws nothing.
                    for (int s = ringStart; s < vertices.Length; s++) vertices[s] = origin;
                    moved = true;
                }
                else
                {
                    float radius = Mathf.Lerp(pulseFrom, pulseTo, Ease(k));
                    float width = 0.18f + 0.04f * radius;
                    for (int s = 0; s <= RingSegments; s++)
                    {
                        float a = s / (float)RingSegments * Mathf.PI * 2f;
                        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        vertices[ringStart + s * 2] = origin + dir * (radius - width * 0.5f) + Vector3.up * 0.05f;
                        vertices[ringStart + s * 2 + 1] = origin + dir * (radius + width * 0.5f) + Vector3.up * 0.05f;
                    }
                    moved = true;
                    ringColor = Pack(color, 0.25f, (1f - k) * 0.5f);
                }
            }
            pixels[ringPixel] = ringColor;

            // Vertex data is uploaded only when something moved; the texture is uploaded every
            // frame because colours animate constantly.
            if (moved) mesh.SetVertices(vertices);
            texture.SetPixels32(pixels);
            texture.Apply(false);
        }

        private static Color32 Pack(Color c, float white, float alpha)
        {
            Color mixed = Color.Lerp(c, Color.white, white);
            return new Color32(
                (byte)(mixed.r * 255f), (byte)(mixed.g * 255f), (byte)(mixed.b * 255f),
                (byte)(Mathf.Clamp01(alpha) * 255f));
        }
    }

    private struct Ripple { public Vector3 P; public float T; }
}
