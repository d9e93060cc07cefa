/*
 * Draws purely visual damage effects for the bases held as ECS entities in the default world. Each
 * Tick reads every entity that has Objective, UnitTeam, LocalTransform and UnitHealth and keeps
 * one BaseState per living base in the bases map. When a base's damage stage rises, Burst adds
 * shockwave waves and rubble chunks. Whenever the stage changes, SetPoints rebuilds the base's
 * emitter points, which feed two particle pools: smoke and fire. Textures and materials are built
 * lazily from the ZoneGridRenderer's ghost material. Tick returns early until that renderer
 * exists, and a change of world tears everything down through DisposeAll.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Battle-damage dressing for the team bases. As a base loses health it moves through damage
/// stages (BaseDamage.StageOf). Each stage increase plays a pair of expanding shockwave rings and a
/// burst of rubble chunks. Damaged bases emit smoke and fire from fixed points. It is purely visual.
/// Reduced effects skip the bursts and the emission.
/// </summary>
public class BaseDamageFx
{
    /// <summary>
    /// Layer given to every effect object, and the bit that MaskFromMinimap clears from the minimap
    /// cameras' culling masks.
    /// </summary>
    const int FxLayer = 12;

    Unity.Entities.World cachedWorld;
    /// <summary>
    /// Rebuilt only when the default world changes, so it always belongs to cachedWorld.
    /// </summary>
    EntityQuery query;
    /// <summary>
    /// Found once by type. Every material is cloned from its ghost material, so nothing is drawn
    /// until it exists.
    /// </summary>
    ZoneGridRenderer overlays;
    /// <summary>
    /// Set after the first masking pass, so only cameras that exist at that moment lose the effects
    /// layer.
    /// </summary>
    bool minimapMasked;

    /// <summary>
    /// Keyed by entity. Entries disappear as soon as an entity stops being reported alive, and the
    /// next sighting starts again from Stage -1.
    /// </summary>
    readonly Dictionary<Unity.Entities.Entity, BaseState> bases = new Dictionary<Unity.Entities.Entity, BaseState>();
    /// <summary>
    /// Scratch sets reused each Tick so the frame allocates nothing: seen holds the entities alive
    /// this frame, and gone holds the keys to drop afterwards.
    /// </summary>
    readonly HashSet<Unity.Entities.Entity> seen = new HashSet<Unity.Entities.Entity>();
    readonly List<Unity.Entities.Entity> gone = new List<Unity.Entities.Entity>();

    // Shockwave rings.
    Texture2D ringTexture;
    /// <summary>
    /// Active and pending rings. Each one owns its own mesh, material and GameObject until
    /// UpdateWaves or DisposeAll destroys them.
    /// </summary>
    readonly List<Wave> waves = new List<Wave>();
    const int RingSegments = 96;

    // Rubble chunks.
    Mesh cubeMesh;
    Material darkChunkMat, glowChunkMat;
    readonly List<Chunk> chunks = new List<Chunk>();

    // Smoke & fire: camera-facing quads from an 8-frame soft-disc atlas, one mesh per
    // fixed-capacity pool.
    Puffs smoke, fire;
    /// <summary>
    /// Hard cap on live puffs per pool. When every slot is busy, Emit drops new particles instead
    /// of growing the pool.
    /// </summary>
    const int PuffCapacity = 420;
    const int Tiles = 8;

    static readonly Color Purple = new Color(0.62f, 0.2f, 1f);
    static readonly Color TeamAColor = new Color(1f, 0.25f, 0.2f);
    static readonly Color TeamBColor = new Color(0.2f, 0.6f, 1f);

    // Emitter offsets per damage stage (index = stage, stage 0 has none), relative to the base
    // origin and rotated by the base's yaw.
    static readonly Vector3[][] MainPoints = new Vector3[][]
    {
        null,
        new Vector3[] { new Vector3(1.28f, 3.056f, -1.36f) },
        new Vector3[] { new Vector3(1.36f, 1.936f, -1.36f), new Vector3(2.32f, 0.64f, 0.72f), new Vector3(-2.2f, 1.056f, 2.2f) },
        new Vector3[] { new Vector3(1.36f, 1.056f, -1.36f), new Vector3(-1.52f, 0.896f, -1.36f), new Vector3(2.2f, 1.536f, 2.2f), new Vector3(-2.2f, 1.536f, 2.2f), new Vector3(0.96f, 0.496f, 0.8f), new Vector3(2.32f, 0.64f, 0.72f) },
    };
    /// <summary>
    /// Both tables hold entries for stages 0 to 3, and SetPoints indexes them directly by stage.
    /// For example, a main base at stage 2 gets three emitters and a mini base at stage 2 gets two.
    /// </summary>
    static readonly Vector3[][] MiniPoints = new Vector3[][]
    {
        null,
        new Vector3[] { new Vector3(0.55f, 2.4f, 0.4f) },
        new Vector3[] { new Vector3(0f, 3.54f, 0f), new Vector3(0.7f, 1.5f, -0.6f) },
        new Vector3[] { new Vector3(0f, 3.54f, 0f), new Vector3(0.9f, 1.2f, 0.6f), new Vector3(-0.9f, 0.8f, -0.7f) },
    };

    class BaseState
    {
        /// <summary>
        /// -1 means the stage has not been seen yet. The first reading then sets the stage without
        /// a burst, so a base that is already damaged when first seen does not erupt.
        /// </summary>
        public int Stage = -1;
        public bool Main;
        public Vector3 Origin; // ground projection (y = 0) of the structure centre
        public float Yaw;      // Y rotation (degrees) from base kind and team side
        public Color Team;     // team colour (glow chunks)
        public float Height;   // visual height, for the chunk spawn band
        /// <summary>
        /// World-space emitter positions that SetPoints recomputes from Origin, Yaw and the stage
        /// table. The list is empty at stage 0.
        /// </summary>
        public readonly List<Vector3> Points = new List<Vector3>();
    }

    class Wave
    {
        public GameObject Go;
        public Mesh Mesh;
        public Material Mat;
        public Vector3[] Verts;
        public Vector3 Centre;
        /// <summary>
        /// T counts time since creation. The ring stays hidden for Delay seconds and then grows
        /// from radius R0 to R1 over Dur seconds. Alpha and Width scale its opacity and band
        /// thickness.
        /// </summary>
        public float T, Delay, Dur, R0, R1, Alpha, Width;
    }

    class Chunk
    {
        public GameObject Go;
        public Transform T;
        public Vector3 Vel, Axis;
        /// <summary>
        /// Spin is in radians per second around Axis. Age and Life are in seconds.
        /// </summary>
        public float Spin, Age, Life;
        public Vector3 Size;
    }

    /// <summary>One pool of camera-facing quads drawn from a single mesh, textured with a baked
    /// 8-frame soft-disc atlas whose alpha rises frame by frame. Dead slots collapse to zero-size
    /// quads. Particles live in fixed-capacity slots with a next-slot cursor.</summary>
    class Puffs
    {
        struct P
        {
            public Vector3 Pos, Vel;
            public float Age, Life, Size0, Size1, Peak;
        }

        /// <summary>
        /// Slot i owns vertices 4i to 4i+3 and the matching uvs. The live flags are the only record
        /// of whether a slot's data is valid.
        /// </summary>
        readonly P[] ps = new P[PuffCapacity];
        readonly bool[] live = new bool[PuffCapacity];
        readonly Vector3[] verts = new Vector3[PuffCapacity * 4];
        readonly Vector2[] uvs = new Vector2[PuffCapacity * 4];
        readonly Mesh mesh;
        readonly Material mat;
        readonly GameObject go;
        readonly Texture2D atlas;
        readonly Dictionary<Vector3, float> carry = new Dictionary<Vector3, float>(); // per-point emission carry
        /// <summary>
        /// Index where the next free-slot search starts, so new puffs fill the ring of slots in
        /// turn instead of always reusing slot 0.
        /// </summary>
        int next;

        /// <summary>
        /// Emit raises this count, and Update recounts it from scratch every frame.
        /// </summary>
        public int Alive { get; private set; }

        public Puffs(Material material, float peakAlpha)
        {
            mat = material;
            // The atlas is eight 32×32 tiles side by side in one 256×32 texture. Frame f is drawn
            // with f/7 of peakAlpha, so frame 0 is fully transparent.
            atlas = new Texture2D(32 * Tiles, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "BasePuffAtlas",
            };
            var px = new Color32[32 * Tiles * 32];
            for (var f = 0; f < Tiles; f++)
            {
                var a = f / (float)(Tiles - 1); // 0% at frame 0 -> peak at the last frame
                for (var y = 0; y < 32; y++)
                for (var x = 0; x < 32; x++)
                {
                    var u = (x + 0.5f) / 32f * 2f - 1f;
                    var v = (y + 0.5f) / 32f * 2f - 1f;
                    var dist = Mathf.Sqrt(u * u + v * v);
                    var alpha = Mathf.Pow(1f - Mathf.SmoothStep(0.25f, 1f, dist), 1.3f) * a * peakAlpha;
                    // Row y, tile f and column x map to index y*256 + f*32 + x. For example, f=3,
                    // x=5, y=2 gives 512+96+5 = 613.
                    px[y * (32 * Tiles) + f * 32 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha) * 255f));
                }
            }
            atlas.SetPixels32(px);
            atlas.Apply(false);
            if (mat != null)
            {
                mat.SetTexture("_BaseMap", atlas);
                mat.mainTexture = atlas;
            }

            // Each slot is two triangles, (0,1,2) and (0,2,3), over its four corners. This index
            // buffer is set once and never changes, because only positions and uvs move.
            var triangles = new int[PuffCapacity * 6];
            for (var i = 0; i < PuffCapacity; i++)
            {
                var vi = i * 4;
                var ti = i * 6;
                triangles[ti] = vi;
                triangles[ti + 1] = vi + 1;
                triangles[ti + 2] = vi + 2;
                triangles[ti + 3] = vi;
                triangles[ti + 4] = vi + 2;
                triangles[ti + 5] = vi + 3;
            }
            mesh = new Mesh { name = "BasePuffs" };
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            // Vertices are written in world space, since the GameObject stays at the origin. The
            // large fixed bounds keep the whole pool from being culled, wherever the bases are.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(800f, 200f, 800f));

            go = new GameObject("BasePuffs") { layer = FxLayer };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.allowOcclusionWhenDynamic = false;
        }

        public void Dispose()
        {
            if (go != null) Object.Destroy(go);
            if (mesh != null) Object.Destroy(mesh);
            if (mat != null) Object.Destroy(mat);
            if (atlas != null) Object.Destroy(atlas);
        }

        /// <summary>Emit at a point, a few per second, carrying fractions frame to frame.</summary>
        public void Emit(Vector3 where, float ratePerSecond, float dt, float stage, bool fireKind)
        {
            // The fraction is keyed by the exact emitter position, so each point builds up its own
            // remainder. For example, smoke at stage 2 is 5.4 per second; at dt 0.05 that adds
            // 0.27 per frame, so a puff appears on the fourth frame and 0.08 carries over.
            carry.TryGetValue(where, out var c);
            c += ratePerSecond * dt;
            while (c >= 1f)
            {
                c -= 1f;
                // Scans at most all 420 slots, starting at next and wrapping, for the first free
                // one.
                var slot = -1;
                for (var i = 0; i < PuffCapacity; i++)
                {
                    var j = (next + i) % PuffCapacity;
                    if (!live[j]) { slot = j; break; }
                }
                // When the pool is full, the unit just subtracted is lost. Only the remaining
                // fraction is stored for the next frame.
                if (slot < 0) break;
                next = (slot + 1) % PuffCapacity;
                live[slot] = true;
                Alive++;
                if (fireKind)
                {
                    // Fire puffs are short (0.45–0.9 s) and shrink towards 0.1. Smoke lasts
                    // 2.6–4.2 s and grows, and its end size scales with stage.
                    ps[slot] = new P
                    {
                        Pos = where + new Vector3(Random.Range(-0.18f, 0.18f), Random.Range(0f, 0.15f), Random.Range(-0.18f, 0.18f)),
                        Vel = new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.7f, 1.5f), Random.Range(-0.15f, 0.15f)),
                        Life = Random.Range(0.45f, 0.9f),
                        Size0 = Random.Range(0.4f, 0.6f) * (0.8f + 0.1f * stage),
                        Size1 = 0.1f,
                        Peak = Random.Range(0.8f, 1f),
                    };
                }
                else
                {
                    ps[slot] = new P
                    {
                        Pos = where + new Vector3(Random.Range(-0.25f, 0.25f), Random.Range(0f, 0.2f), Random.Range(-0.25f, 0.25f)),
                        Vel = new Vector3(Random.Range(-0.1f, 0.35f), Random.Range(0.7f, 1.5f), Random.Range(-0.2f, 0.2f)),
                        Life = Random.Range(2.6f, 4.2f),
                        Size0 = Random.Range(0.5f, 0.8f),
                        Size1 = Random.Range(1.6f, 2.4f) * (0.8f + 0.12f * stage),
                        Peak = Random.Range(0.6f, 1f),
                    };
                }
            }
            carry[where] = c;
        }

        /// <summary>Age and move live particles, then rebuild the camera-facing quads, picking the
        /// atlas frame from the particle's current fade.</summary>
        public void Update(float dt, Camera cam)
        {
            // Without a main camera, quads face the fixed world axes instead of the view.
            var right = cam != null ? cam.transform.right : Vector3.right;
            var up = cam != null ? cam.transform.up : Vector3.up;
            // Recounted here because expiry happens only in this loop. Emit only increments the
            // count.
            Alive = 0;
            for (var i = 0; i < PuffCapacity; i++)
            {
                var v = i * 4;
                if (live[i])
                {
                    var p = ps[i];
                    p.Age += dt;
                    // An expired particle falls through to the zero-size branch below in the same
                    // frame.
                    if (p.Age >= p.Life) live[i] = false;
                    else
                    {
                        p.Pos += p.Vel * dt;
                        ps[i] = p;
                        Alive++;
                    }
                }
                if (!live[i])
                {
                    verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero;
                    continue;
                }
                var e = ps[i];
                var age01 = e.Age / e.Life;
                // Interpolating by the square root makes size change fastest early in life. The
                // 0.5 turns the diameter into the half-extent used for the corner offsets.
                var size = Mathf.Lerp(e.Size0, e.Size1, Mathf.Sqrt(age01)) * 0.5f;
                // Fades in over the first 0.2 s, then out towards the end of life. For example,
                // Age 0.1 of Life 0.5 with Peak 0.9 gives 0.5 × 0.8^1.2 (about 0.765) × 0.9,
                // roughly 0.344.
                var alpha = Mathf.Min(1f, e.Age / 0.2f) * Mathf.Pow(1f - age01, 1.2f) * e.Peak;
                // Opacity comes from the atlas tile, not from vertex colour. For example, alpha
                // 0.344 × 7 rounds to frame 2.
                var frame = Mathf.Clamp(Mathf.RoundToInt(alpha * (Tiles - 1)), 0, Tiles - 1);
                // Frame 0 is fully transparent, so any alpha below 1/14 is collapsed to a
                // zero-size quad instead of being drawn.
                if (frame == 0) { verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero; continue;
                }
                var r = right * size;
                var u = up * size;
                verts[v] = e.Pos - r - u;
                verts[v + 1] = e.Pos + r - u;
                verts[v + 2] = e.Pos + r + u;
                verts[v + 3] = e.Pos - r + u;
                // The tile spans u from frame/8 to (frame+1)/8 over the full height. Frame 2, for
                // example, covers 0.25 to 0.375.
                var u0 = frame / (float)Tiles;
                var u1 = (frame + 1) / (float)Tiles;
                uvs[v] = new Vector2(u0, 0f);
                uvs[v + 1] = new Vector2(u1, 0f);
                uvs[v + 2] = new Vector2(u1, 1f);
                uvs[v + 3] = new Vector2(u0, 1f);
            }
            mesh.vertices = verts;
            mesh.uv = uvs;
        }
    }

    public void Tick()
    {
        // Nothing runs until the ECS default world exists.
        var current = Unity.Entities.World.DefaultGameObjectInjectionWorld;
        if (current == null) return;

        // A new world means new entities, so all tracked bases and live effects of the old world
        // are destroyed before the query is rebuilt against the new world.
        if (current != cachedWorld)
        {
            DisposeAll();
            cachedWorld = current;
            query = current.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<Objective>(),
                ComponentType.ReadOnly<UnitTeam>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>());
        }

        // Every material is cloned from this renderer, so the frame stops here until one exists.
        if (overlays == null) overlays = Object.FindAnyObjectByType<ZoneGridRenderer>();
        if (overlays == null) return;
        if (!minimapMasked) MaskFromMinimap();

        // Unscaled time keeps the effects moving independently of Time.timeScale. The 0.05 s cap
        // stops a long hitch from throwing chunks or emitting a burst of puffs in one frame.
        var dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
        var reduce = FlairSettings.ReduceEffects;

        // Track the live bases and react to damage stage changes.
        seen.Clear();
        // All five arrays come from the same query in the same frame, so index i refers to the
        // same entity in each of them.
        if (!query.IsEmptyIgnoreFilter)
        {
            using var entities = query.ToEntityArray(Allocator.Temp);
            using var objectives = query.ToComponentDataArray<Objective>(Allocator.Temp);
            using var teams = query.ToComponentDataArray<UnitTeam>(Allocator.Temp);
            using var transforms = query.ToComponentDataArray<LocalTransform>(Allocator.Temp);
            using var health = query.ToComponentDataArray<UnitHealth>(Allocator.Temp);
            for (var i = 0; i < entities.Length; i++)
            {
                var h = health[i];
                // Dead bases, and bases with no positive maximum health, are left out of seen, so
                // the cleanup below drops their state.
                if (h.IsDead || h.Max.ToFloat() <= 0f) continue;
                seen.Add(entities[i]);
                // Origin, yaw, team colour and height are captured once, on first sight. A base
                // that moves later keeps its original emitter positions.
                if (!bases.TryGetValue(entities[i], out var b))
                {
                    var main = objectives[i].IsMainBase;
                    var teamA = teams[i].Id == TeamID.A;
                    b = new BaseState
                    {
                        Main = main,
                        Origin = new Vector3(transforms[i].Position.x, 0f, transforms[i].Position.z),
                        Yaw = main ? (teamA ? 90f : -90f) : 0f,
                        Team = teamA ? TeamAColor : TeamBColor,
                        Height = main ? 3.7f : 4.3f,
                    };
                    bases[entities[i]] = b;
                }
                // Only a change of stage does work here, so a steady base costs one comparison per
                // frame.
                var stage = BaseDamage.StageOf(h.Current.ToFloat(), h.Max.ToFloat());
                if (stage != b.Stage)
                {
                    // Only a rise on an already-observed base erupts. A drop, for example from
                    // healing, just moves the emitters to the lower stage.
                    if (b.Stage >= 0 && stage > b.Stage && !reduce) Burst(b, stage);
                    b.Stage = stage;
                    SetPoints(b);
                }
            }
        }

        // Collects the keys first and removes them afterwards, so the dictionary is not changed
        // while it is being enumerated.
        gone.Clear();
        foreach (var kv in bases)
            if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (var k in gone) bases.Remove(k);

        UpdateWaves(dt);
        UpdateChunks(dt);
        UpdatePuffs(dt, reduce);
    }

    void MaskFromMinimap()
    {
        // Hide the effects layer from the minimap cameras.
        var cams = Object.FindObjectsByType<Camera>();
        // The name check is case-insensitive. A camera called "MinimapCam", for example, stops
        // rendering layer 12.
        foreach (var c in cams)
            if (c.name.ToLowerInvariant().Contains("minimap"))
                c.cullingMask &= ~(1 << FxLayer);
        minimapMasked = true;
    }

    // --- stage data -------------------------------------------------------

    void SetPoints(BaseState b)
    {
        b.Points.Clear();
        // Stages below 1, including the unobserved -1, leave the base with no emitters.
        if (b.Stage < 1) return;
        var offsets = (b.Main ? MainPoints : MiniPoints)[b.Stage];
        // Rotating by yaw turns the offsets with the base. At yaw 90, the offset (2.32, 0.64,
        // 0.72) becomes (0.72, 0.64, -2.32) before Origin is added.
        var rot = Quaternion.Euler(0f, b.Yaw, 0f);
        foreach (var off in offsets) b.Points.Add(b.Origin + rot * off);
    }

    // --- lifecycle ---------------------------------------------------------

    void DisposeAll()
    {
        bases.Clear();
        foreach (var w in waves) DestroyWave(w);
        waves.Clear();
        foreach (var c in chunks)
            if (c.Go != null) Object.Destroy(c.Go);
        chunks.Clear();
        smoke?.Dispose();
        fire?.Dispose();
        smoke = fire = null;
        if (ringTexture != null) Object.Destroy(ringTexture);
        if (darkChunkMat != null) Object.Destroy(darkChunkMat);
        if (glowChunkMat != null) Object.Destroy(glowChunkMat);
        ringTexture = null;
        darkChunkMat = glowChunkMat = null;
    }

    /// <summary>A material from the zone overlay's ghost material, optionally switched to additive
    /// blending, tinted through "_BaseColor".</summary>
    Material MakeMaterial(bool additive, Color tint)
    {
        // Returns null when the ghost material cannot be made. NewWave skips the wave in that
        // case.
        var mat = overlays.MakeGhostMaterial(Color.white);
        if (mat == null) return null;
        if (additive)
        {
            // In Unity's BlendMode enum, 1 is One, so the destination colour is added to rather
            // than blended over.
            mat.SetFloat("_DstBlend", 1f);
            mat.SetFloat("_Blend", 2f);
        }
        mat.SetColor("_BaseColor", tint);
        return mat;
    }

    Texture2D RingTexture()
    {
        // Built once and shared by every wave. Only DisposeAll destroys it.
        if (ringTexture != null) return ringTexture;
        ringTexture = new Texture2D(128, 1, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "BaseShockwaveTex",
        };
        var tex = new Color32[128];
        for (var i = 0; i < 128; i++)
        {
            // u runs from the ring's inner edge (0) to its outer edge (1), matching the uvs set in
            // NewWave.
            var u = (i + 0.5f) / 128f;
            // Dim purple ramp towards the front, then one bright white peak, then a fast fade.
            var ramp = Mathf.Pow(Mathf.Clamp01(u / 0.86f), 2.2f) * 0.6f;
            // A Gaussian bump centred at u = 0.93. At i = 119, u ≈ 0.934 and peak ≈ 0.99, while at
            // u = 0.5 the ramp alone gives about 0.18 alpha.
            var peak = Mathf.Exp(-Mathf.Pow((u - 0.93f) / 0.045f, 2f));
            // Takes alpha to zero across the last 3.5% of the band, so the outer rim has no hard
            // edge.
            var fade = u > 0.965f ? Mathf.Clamp01(1f - (u - 0.965f) / 0.035f) : 1f;
            var a = Mathf.Clamp01((ramp + peak) * fade);
            // Colour moves from purple to near-white only where the peak is strong, so the bright
            // rim reads white on a purple trail.
            var rgb = Color.Lerp(Purple, new Color(1f, 0.88f, 1f), Mathf.Clamp01(peak * 1.1f));
            tex[i] = new Color32((byte)(rgb.r * 255f), (byte)(rgb.g * 255f), (byte)(rgb.b * 255f), (byte)(a * 255f));
        }
        ringTexture.SetPixels32(tex);
        ringTexture.Apply(false);
        return ringTexture;
    }

    Wave NewWave(Vector3 centre, float r0, float r1, float delay, float dur, float alpha, float width)
    {
        // Created with zero alpha. UpdateWaves sets the real colour and alpha each frame once the
        // wave is visible.
        var mat = MakeMaterial(true, new Color(1.25f, 1.25f, 1.25f, 0f)); // white ring
        if (mat == null) return null;
        mat.SetTexture("_BaseMap", RingTexture());
        mat.mainTexture = ringTexture;

        var w = new Wave
        {
            Centre = centre,
            T = 0f,
            Delay = delay,
            Dur = dur,
            R0 = r0,
            R1 = r1,
            Alpha = alpha,
            Width = width,
            Mat = mat,
            Verts = new Vector3[(RingSegments + 1) * 2],
        };
        // The texture is one pixel tall, so v is fixed at 0.5 and only u varies, from inner to
        // outer edge.
        var uv = new Vector2[w.Verts.Length];
        var tris = new int[RingSegments * 6];
        // There are 97 vertex pairs. The last pair sits at angle 2π, on top of the first, and
        // closes the loop without sharing vertices.
        for (var i = 0; i <= RingSegments; i++)
        {
            uv[i * 2] = new Vector2(0f, 0.5f);      // inner edge
            uv[i * 2 + 1] = new Vector2(1f, 0.5f);  // outer edge
        }
        // Each segment is a quad between pair i and pair i+1, split into two triangles.
        for (var i = 0; i < RingSegments; i++)
        {
            var vi = i * 2;
            tris[i * 6] = vi;
            tris[i * 6 + 1] = vi + 1;
            tris[i * 6 + 2] = vi + 2;
            tris[i * 6 + 3] = vi + 1;
            tris[i * 6 + 4] = vi + 3;
            tris[i * 6 + 5] = vi + 2;
        }
        w.Mesh = new Mesh { name = "BaseShockwave" };
        w.Mesh.MarkDynamic();
        w.Mesh.vertices = w.Verts;
        w.Mesh.uv = uv;
        w.Mesh.triangles = tris;
        // A size of r1 × 4 reaches 2 × r1 from the centre, well beyond the largest radius of r1.
        w.Mesh.bounds = new Bounds(centre, new Vector3(r1 * 4f, 8f, r1 * 4f)); // covers the max radius + band

        w.Go = new GameObject("BaseShockwave") { layer = FxLayer };
        w.Go.AddComponent<MeshFilter>().sharedMesh = w.Mesh;
        var r = w.Go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.allowOcclusionWhenDynamic = false;
        w.Go.SetActive(false); // shown by UpdateWaves once its Delay has passed
        return w;
    }

    static void DestroyWave(Wave w)
    {
        if (w.Go != null) Object.Destroy(w.Go);
        if (w.Mesh != null) Object.Destroy(w.Mesh);
        if (w.Mat != null) Object.Destroy(w.Mat);
    }

    /// <summary>Erupt a base on a stage increase: two staggered shockwave rings plus a burst of
    /// rubble chunks thrown outwards from around the structure.</summary>
    void Burst(BaseState b, int stage)
    {
        // Height of the ring centre above ground. top is the starting radius and outer the final
        // radius of the leading ring.
        var baseFrac = b.Main ? 1.8f : 2.1f;
        var top = b.Main ? 3f : 1.4f;
        var outer = b.Main ? 12f : 9f;
        var centre = b.Origin + Vector3.up * baseFrac;
        // The leading ring starts at once. The second one starts 0.14 s later, runs 0.1 s longer,
        // and is fainter, thinner and stops at 85% of the radius.
        var outerWave = NewWave(centre, top, outer, 0f, 1.3f, 1f, 1f);
        var innerWave = NewWave(centre, top, outer * 0.85f, 0.14f, 1.4f, 0.55f, 0.7f);
        if (outerWave != null) waves.Add(outerWave);
        if (innerWave != null) waves.Add(innerWave);

        if (cubeMesh == null)
        {
            // Only the built-in cube mesh is kept. The temporary GameObject is destroyed straight
            // away.
            var t = GameObject.CreatePrimitive(PrimitiveType.Cube); // the primitive's cube is 1
            cubeMesh = t.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(t);
        }
        // Both chunk materials are made on the first burst and kept until DisposeAll. The glow
        // tint therefore comes from whichever base bursts first.
        if (darkChunkMat == null) darkChunkMat = MakeMaterial(false, new Color(0.13f, 0.14f, 0.19f, 1f));
        // Team-tinted additive glow pieces, about 30% of the chunks.
        if (glowChunkMat == null) glowChunkMat = MakeMaterial(true, new Color(b.Team.r * 1.3f, b.Team.g * 1.3f, b.Team.b * 1.3f, 0.7f));

        // Chunk count grows with stage. A main base reaching stage 2 throws 12 + 6 = 18 chunks,
        // and a mini base reaching stage 1 throws 11.
        var n = (b.Main ? 12 : 8) + stage * 3;
        var ringR = b.Main ? 2.6f : 1.1f;
        for (var i = 0; i < n; i++)
        {
            var ang = Random.value * Mathf.PI * 2f;
            var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            var c = new Chunk
            {
                Life = Random.Range(1.2f, 1.9f),
                Axis = Random.onUnitSphere,
                Spin = Random.Range(3f, 9f),
                Size = Vector3.one * Random.Range(0.12f, 0.34f),
            };
            // Each axis is varied separately. The vertical factor of 0.5–1 makes the pieces
            // flatter than they are wide.
            c.Size = new Vector3(c.Size.x * Random.Range(0.7f, 1.4f), c.Size.y * Random.Range(0.5f, 1f), c.Size.z * Random.Range(0.7f, 1.4f));
            c.Go = new GameObject("BaseChunk") { layer = FxLayer };
            c.Go.AddComponent<MeshFilter>().sharedMesh = cubeMesh;
            var r = c.Go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Random.value < 0.3f ? glowChunkMat : darkChunkMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            c.T = c.Go.transform;
            // Chunks spawn on a partial ring around the origin, at 40–100% of ringR, and between
            // 0.4 and 85% of the base's height.
            c.T.position = b.Origin + dir * ringR * Random.Range(0.4f, 1f) + Vector3.up * Random.Range(0.4f, b.Height * 0.85f);
            c.T.localScale = c.Size;
            // Launched outward along the spawn direction and upward, so the chunks spray away from
            // the structure.
            c.Vel = dir * Random.Range(2.5f, 6.5f) + Vector3.up * Random.Range(2.5f, 5.5f);
            chunks.Add(c);
        }
    }

    // --- per-frame passes ---------------------------------------------------

    void UpdateWaves(float dt)
    {
        for (var i = waves.Count - 1; i >= 0; i--)
        {
            var w = waves[i];
            w.T += dt;
            // Negative during the delay and 1 at the end. For the second ring, it is visible from
            // T = 0.14 until removal at T = 1.54.
            var age = (w.T - w.Delay) / w.Dur;
            if (age >= 1f)
            {
                DestroyWave(w);
                waves.RemoveAt(i);
                continue;
            }
            // Waiting waves stay inactive. They still count time above, so the delay runs out.
            if (age < 0f) continue;
            if (!w.Go.activeSelf) w.Go.SetActive(true);

            // Ease-out growth. For the main leading ring, age 0.5 gives 1 − 0.5^2.2 ≈ 0.78, so r ≈
            // 3 + 9 × 0.78 ≈ 10.0.
            var r = Mathf.Lerp(w.R0, w.R1, 1f - Mathf.Pow(1f - age, 2.2f));
            // The band widens as the ring grows. At r ≈ 10.0 it is about 3.6 wide, which puts the
            // inner edge near 6.4. The 0.05 floor keeps the inner edge from crossing the centre.
            var band = (2.2f + 0.14f * r) * w.Width;
            var c = w.Centre;
            for (var s = 0; s <= RingSegments; s++)
            {
                var ang = s / (float)RingSegments * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                w.Verts[s * 2] = c + dir * Mathf.Max(0.05f, r - band);
                w.Verts[s * 2 + 1] = c + dir * r;
            }
            w.Mesh.vertices = w.Verts;

            // Quick fade-in, slower fade-out.
            var a = Mathf.Pow(1f - age, 1.2f) * Mathf.Min(1f, age * 12f);
            // The fade-in completes at age 1/12. For example, age 0.05 gives 0.6 × 0.95^1.2 ≈ 0.56
            // of Alpha. RGB above 1 brightens the additive ring.
            w.Mat.SetColor("_BaseColor", new Color(1.3f, 1.3f, 1.3f, w.Alpha * a));
        }
    }

    void UpdateChunks(float dt)
    {
        for (var i = chunks.Count - 1; i >= 0; i--)
        {
            var c = chunks[i];
            c.Age += dt;
            var k = c.Age / c.Life;
            if (k >= 1f)
            {
                Object.Destroy(c.Go);
                chunks.RemoveAt(i);
                continue;
            }
            // Simple Euler step under 9.8 units/s² of gravity.
            c.Vel.y -= 9.8f * dt;
            c.T.position += c.Vel * dt;
            // On the ground, vertical motion stops and horizontal speed halves each frame, so the
            // chunk slides to rest within a few frames.
            if (c.T.position.y < 0.08f) // rest on the ground
            {
                var floor = c.T.position;
                floor.y = 0.08f;
                c.T.position = floor;
                c.Vel = new Vector3(c.Vel.x * 0.5f, 0f, c.Vel.z * 0.5f);
            }
            // The rotation is absolute, from Age, rather than added up frame by frame. A spin of 6
            // rad/s at age 1 s, for example, is about 344°.
            c.T.rotation = Quaternion.AngleAxis(c.Spin * c.Age * Mathf.Rad2Deg, c.Axis);
            c.T.localScale = c.Size * Mathf.Clamp01((1f - k) * 3f); // shrink away over the last third of life
        }
    }

    void UpdatePuffs(float dt, bool reduce)
    {
        // Emission only for bases that are burning; particles already in flight keep aging to the
        // end of their life after emission stops.
        var active = false;
        // Emission is possible only when effects are not reduced and at least one base has emitter
        // points.
        if (!reduce)
            foreach (var kv in bases)
                if (kv.Value.Points.Count > 0) { active = true; break; }
        // Skips all work, including creating the pools, while nothing burns and no puff is still
        // alive.
        if (!active && (smoke == null || smoke.Alive == 0) && (fire == null || fire.Alive == 0)) return;

        // Each pool owns the material given to it and destroys it in Dispose. Smoke blends
        // normally at 0.6 peak, and fire is additive at full peak.
        if (smoke == null) smoke = new Puffs(MakeMaterial(false, new Color(0.30f, 0.29f, 0.35f, 1f)), 0.6f);
        if (fire == null) fire = new Puffs(MakeMaterial(true, new Color(1.7f, 0.75f, 0.22f, 1f)), 1f);

        // Looked up every frame, so the quads follow whichever camera is main at the time.
        var cam = Camera.main;
        if (!reduce)
            foreach (var kv in bases)
            {
                var b = kv.Value;
                for (var s = 0; s < b.Points.Count; s++)
                {
                    var stage = b.Stage;
                    smoke.Emit(b.Points[s], 2.2f + 1.6f * stage, dt, stage, false);
                    // Stage 1 only smokes. At stage 2 fire comes from the even-index points; a
                    // main base, for example, burns at points 0 and 2 at 17 puffs per second each.
                    // At stage 3 every point burns.
                    if (b.Stage >= 3 || (b.Stage >= 2 && s % 2 == 0))
                        fire.Emit(b.Points[s], 9f + 4f * stage, dt, stage, true);
                }
            }
        smoke.Update(dt, cam);
        fire.Update(dt, cam);
    }
}
