/*
 * Gives every in-flight projectile that has no visual yet a rendering, then animates those
 * renderings each frame. On the first frame that has a `FlyingBeaconConfig` with a shader,
 * OnUpdate builds two shared RenderMeshArrays: the default cube, and the missile hull, glow and
 * ribbon meshes. It stores each one on an entity of its own and reads them back from there later.
 * New projectiles are routed by their `Visual` byte: missiles get hull and glow children plus
 * `MissileVisual`, the heavy styles get head and core children plus `ProjectileFx`, and any other
 * shot gets a cube on the projectile itself. UpdateMissiles and UpdateFx then place the children
 * and spawn ribbon segments and flak split requests, and UpdateRibbons ages out the segments.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Gives each in-flight projectile a visible rendering. By default that is a
/// small unlit cube; shots with their own colour get a cube in that colour.
/// Rock, glob, orb, shell, seed and flak shots get a coloured head mesh with
/// a smaller glowing core.
///
/// Reuses whichever shader the beacon/firefly cube already uses (read from
/// <see cref="FlyingBeaconConfig"/>) rather than wiring a shader up in two
/// places.
///
/// Missiles get a richer multi-part rendering -- a dark armoured hull plus
/// emissive glow strips in the firing team's colour that together read as
/// a proper little craft rather than a flat cutout. Those extra visuals are
/// driven by <see cref="MissileVisual"/> on the same projectile.
/// </summary>
public partial struct ProjectileVisualSystem : ISystem
{
    /// <summary>
    /// Half the edge of the default cube, so the cube is 0.16 units across and centred on the
    /// projectile.
    /// </summary>
    const float CubeHalfSize = 0.08f;
    /// <summary>
    /// Values compared against `InFlightProjectile.Visual`. Any value not listed here falls through
    /// to the cube path in OnUpdate.
    /// </summary>
    const byte MissileStyle = 2;
    const byte RockStyle = 5;
    const byte GlobStyle = 6;
    const byte OrbStyle = 10;
    const byte SeedStyle = 12;
    const byte ShellStyle = 11;
    const byte FlakStyle = 7;
    /// <summary>
    /// Flight progress (ElapsedTime / TotalFlightTime, clamped to 0..1) at which a flak shell
    /// splits. At 0.5 a 2-second shell splits after 1 second.
    /// </summary>
    const float FlakSplitFraction = 0.5f;
    /// <summary>
    /// Time over which a missile's launch offset eases to zero. After this many seconds the craft
    /// sits exactly on the projectile.
    /// </summary>
    const float WingBlendSeconds = 0.4f;
    /// <summary>
    /// Life of the outermost (team) ribbon layer. SpawnFadingRibbon gives the two inner layers 0.35
    /// and 0.65 of it.
    /// </summary>
    const float RibbonLife = 0.55f;
    const float RibbonWidth = 0.07f;
    /// <summary>
    /// Minimum world distance since the last recorded point before a new ribbon segment is laid.
    /// Shorter moves build up until they cross it.
    /// </summary>
    const float RibbonMinMove = 0.02f;
    /// <summary>
    /// Glob trails are wider and fade faster than the standard ribbon.
    /// </summary>
    const float GlobTrailWidth = 0.12f;
    const float GlobTrailLife = 0.30f;

    /// <summary>
    /// HDR colour of the default projectile cube.
    /// </summary>
    static readonly Color CubeColor = new Color(4f, 3.2f, 0.6f, 1f);

    /// Next wing for each attacker, so consecutive missiles from the same
    /// launcher alternate sides.
    static readonly Dictionary<Entity, int> wingFlips = new Dictionary<Entity, int>();

    /// <summary>
    /// Ribbon mesh shared by every ribbon segment, created lazily by RibbonMesh. It is a separate
    /// mesh instance from the ribbon held in the missile array.
    /// </summary>
    static Mesh glowRibbonMesh;

    /// <summary>
    /// Entities carrying the `ProjectileRenderData` and `MissileRenderData` components built on
    /// first setup. They are read back on every frame that has new projectiles.
    /// </summary>
    Entity renderDataEntity;
    Entity missileDataEntity;
    /// <summary>
    /// Set only after both arrays are built, so the build happens once per system instance.
    /// </summary>
    bool built;
    bool missileBuilt;

    /// Alternates which wing a missile sits on when the shot has no
    /// attacker to alternate by.
    int wingFlip;

    public void OnUpdate(ref SystemState state)
    {
        // Without the config singleton the whole update is skipped, including the animation of
        // visuals that already exist.
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>())
        {
            return;
        }

        var em = state.EntityManager;

        if (!built)
        {
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            var unlitShader = config.UnlitShader.Value;
            // Returns before `built` is set, so the build and this error repeat on every frame
            // until a shader is assigned. The update passes below are skipped as well.
            if (unlitShader == null)
            {
                Debug.LogError(
                    "[ProjectileVisualSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- " +
                    "projectiles will render with no visible cube until that's fixed.");
                return;
            }

            var renderMeshArray = BuildRenderMeshArray(unlitShader);
            renderDataEntity = em.CreateEntity();
            em.AddComponentData(renderDataEntity, new ProjectileRenderData { RenderMeshArray = renderMeshArray });

            var missileArray = BuildMissileArray(unlitShader);
            missileDataEntity = em.CreateEntity();
            em.AddComponentData(missileDataEntity, new MissileRenderData { Array = missileArray });

            built = true;
        }

        // A projectile drops out of this query once it has any of the three components, so each
        // one is set up only once. Cube shots gain MaterialMeshInfo directly; missile and
        // heavy-shot roots gain MissileVisual or ProjectileFx instead.
        var missing = SystemAPI.QueryBuilder()
            .WithAll<InFlightProjectile>()
            .WithNone<MaterialMeshInfo, MissileVisual, ProjectileFx>()
            .Build();
        // The entities are copied into an array first because the loop below makes structural
        // changes (adds components, creates children) that would disturb a live query iteration.
        var entities = missing.ToEntityArray(Allocator.Temp);

        if (entities.Length > 0)
        {
            var renderMeshArray = em.GetComponentData<ProjectileRenderData>(renderDataEntity).RenderMeshArray;
            var missileArray = em.GetComponentData<MissileRenderData>(missileDataEntity).Array;
            // One description shared by every projectile type: no shadow casting.
            var bulletDesc = new RenderMeshDescription(ShadowCastingMode.Off);
            for (int idx = 0; idx < entities.Length; idx++)
            {
                var entity = entities[idx];
                var shot = em.GetComponentData<InFlightProjectile>(entity);
                if (shot.Visual == MissileStyle)
                {
                    SetUpMissile(em, entity, shot, missileArray, bulletDesc);
                    continue;
                }

                // The heavy styles, which are set up as a head child plus a core child instead of
                // a cube.
                if (shot.Visual == RockStyle || shot.Visual == GlobStyle
                    || shot.Visual == OrbStyle || shot.Visual == ShellStyle
                    || shot.Visual == SeedStyle || shot.Visual == FlakStyle)
                {
                    var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
                    SetUpFx(em, entity, shot, config.UnlitShader.Value, bulletDesc);
                }
                else if (shot.Color != 0)
                {
                    // Authored colour override: this shot gets a material
                    // for its own exact colour rather than the shared
                    // default cube material -- still the same small cube.
                    var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
                    var material = FxMeshes.GetMaterial(config.UnlitShader.Value, shot.Color, 4f, false, 0);
                    // This builds a fresh single-entry array per shot, so a coloured shot never
                    // touches the shared default array.
                    var array = new RenderMeshArray(
                        new[] { material }, new[] { FxMeshes.Cube() });
                    RenderMeshUtility.AddComponents(entity, em, bulletDesc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
                }
                else
                {
                    // Default case: every uncoloured, non-special shot shares the one prebuilt
                    // cube array at indices (0, 0).
                    RenderMeshUtility.AddComponents(entity, em, bulletDesc, renderMeshArray, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
                }
            }
        }

        entities.Dispose();

        // These run after setup, so visuals created this frame are placed in the same frame.
        // UpdateRibbons runs last, so segments spawned just now are already aged by one DeltaTime.
        UpdateMissiles(ref state, em);
        UpdateFx(ref state, em);
        UpdateRibbons(ref state, em);
    }

    // Heavier shots: a coloured head mesh plus a smaller glowing core, both
    // children of the projectile that spin around a random axis.
    void SetUpFx(EntityManager em, Entity projectile, InFlightProjectile shot, Shader shader, RenderMeshDescription desc)
    {
        byte style = shot.Visual;
        uint team = TracerPalette.TeamColor(shot.AttackerTeam);
        // A shot with its own colour gets it accented against the team colour; otherwise the head
        // takes the style's fixed default.
        uint color = shot.Color != 0 ? TracerPalette.Accented(team, shot.Color) : DefaultColor(style);
        // Brightness by style: seed 1.3, rock 1, orb 4, glob 2.2, and 3.5 for the rest (shell and
        // flak).
        float intensity = style == SeedStyle ? 1.3f
            : style == RockStyle ? 1f
            : style == OrbStyle ? 4f
            : style == GlobStyle ? 2.2f
            : 3.5f;
        var material = FxMeshes.GetMaterial(shader, color, intensity, false, 0);
        // Rock and seed use the rock mesh; orb, glob, shell and flak use the sphere.
        var mesh = style == RockStyle || style == SeedStyle ? FxMeshes.Rock() : FxMeshes.Sphere();
        var fxArray = new RenderMeshArray(new[] { material }, new[] { mesh });
        // Head scale by style: seed 0.26, glob 0.28, rock 0.34, otherwise 0.30.
        float size = style == SeedStyle ? 0.26f
            : style == GlobStyle ? 0.28f
            : style == RockStyle ? 0.34f
            : 0.30f;
        var child = MakeFxChild(em, projectile, fxArray, desc, size);

        // The core uses the shot's raw colour at intensity 1 if it has one, else the team colour
        // at 4. Its size is the head size times CoreFraction: an orb core is 0.30 × 0.5 = 0.15 and
        // a rock core is 0.34 × 0.38 ≈ 0.129.
        var coreMaterial = FxMeshes.GetMaterial(shader, shot.Color != 0 ? shot.Color : team, shot.Color != 0 ? 1f : 4f, true, 0);
        var core = MakeFxChild(
            em, projectile,
            new RenderMeshArray(new[] { coreMaterial }, new[] { FxMeshes.Sphere() }),
            desc, size * CoreFraction(style));

        // A new LinkedEntityGroup must begin with the root itself. Once the children are added,
        // they are destroyed together with the projectile.
        if (!em.HasBuffer<LinkedEntityGroup>(projectile))
        {
            var group = em.AddBuffer<LinkedEntityGroup>(projectile);
            group.Add(new LinkedEntityGroup { Value = projectile });
        }
        var buffer = em.GetBuffer<LinkedEntityGroup>(projectile);
        buffer.Add(new LinkedEntityGroup { Value = child });
        buffer.Add(new LinkedEntityGroup { Value = core });

        // HaveLast false makes the first UpdateFx pass fix Total and Axis from the aim line. Side
        // randomly picks which way a shot path bends, and SpinSpeed falls in 7–12 radians per
        // second.
        em.AddComponentData(projectile, new ProjectileFx
        {
            Child = child,
            Core = core,
            Dir = new float3(0f, 0f, 1f),
            Style = style,
            Age = 0f,
            Size = size,
            SpinAxis = math.normalizesafe(UnityEngine.Random.onUnitSphere, new float3(0f, 1f, 0f)),
            SpinSpeed = 7f + UnityEngine.Random.value * 5f,
            LastWorld = float3.zero,
            HaveLast = false,
            Color = color,
            TeamColor = team,
            ShotPath = shot.ShotPath,
            PathWidth = shot.PathWidth,
            PathCycle = shot.PathCycle,
            Side = UnityEngine.Random.value < 0.5f ? -1f : 1f,
        });
    }

    // One child of the projectile root: mesh + material, zero local
    // transform, a PostTransformMatrix carrying the scale, and a Parent link.
    static Entity MakeFxChild(EntityManager em, Entity parent, RenderMeshArray array, RenderMeshDescription desc, float size)
    {
        // Size lives in the PostTransformMatrix, not in LocalTransform.Scale. That lets SetLocal
        // rewrite position and rotation while SetScale changes size on its own.
        var child = em.CreateEntity();
        RenderMeshUtility.AddComponents(child, em, desc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
        em.AddComponentData(child, LocalTransform.FromPositionRotationScale(float3.zero, quaternion.identity, 1f));
        em.AddComponentData(child, new PostTransformMatrix { Value = float4x4.Scale(size, size, size) });
        // Added empty so the transform system can fill it from the Parent and LocalTransform.
        em.AddComponentData(child, new LocalToWorld());
        em.AddComponentData(child, new Parent { Value = parent });
        return child;
    }

    /// <summary>
    /// Used both at setup and on every UpdateFx pass, so the core keeps the same ratio to the head
    /// while an orb pulses.
    /// </summary>
    static float CoreFraction(byte style)
    {
        return style == OrbStyle ? 0.5f : 0.38f;
    }

    /// <summary>
    /// Fallback head colour when the shot has no colour of its own. Shell, flak and any other style
    /// share the final value.
    /// </summary>
    static uint DefaultColor(byte style)
    {
        if (style == RockStyle)
        {
            return 0xFF8B8478u;
        }
        if (style == GlobStyle)
        {
            return 0xFF9DFF3Cu;
        }
        if (style == OrbStyle)
        {
            return 0xFFFF4FD8u;
        }
        if (style == SeedStyle)
        {
            return 0xFFC9A75Au;
        }
        return 0xFFFFB04Du;
    }

    void SetUpMissile(EntityManager em, Entity projectile, InFlightProjectile shot, RenderMeshArray array, RenderMeshDescription desc)
    {
        // The craft first faces the target's current position. If the target is gone or has no
        // LocalTransform, it faces +X instead.
        float3 position = em.GetComponentData<LocalTransform>(projectile).Position;
        float3 toTarget = new float3(1f, 0f, 0f);
        if (em.Exists(shot.Target) && em.HasComponent<LocalTransform>(shot.Target))
        {
            toTarget = em.GetComponentData<LocalTransform>(shot.Target).Position - position;
        }
        quaternion rotation = quaternion.LookRotationSafe(toTarget, math.up());
        // Horizontal heading and its perpendicular in the XZ plane. For a heading of (0,0,1),
        // right is (1,0,0); for (1,0,0), right is (0,0,-1).
        float3 flat = math.normalizesafe(new float3(toTarget.x, 0f, toTarget.z), new float3(1f, 0f, 0f));
        float3 right = new float3(flat.z, 0f, -flat.x);

        // Each attacker's counter starts at its entity Index and goes up by one per missile. For
        // index 7 the first missile gets 7 (odd, side -1) and the next gets 8 (side +1). The map
        // is emptied once it passes 512 attackers, after which counters restart from their index.
        int flip;
        if (shot.Attacker != Entity.Null)
        {
            if (!wingFlips.TryGetValue(shot.Attacker, out flip))
            {
                flip = shot.Attacker.Index;
            }
            wingFlips[shot.Attacker] = flip + 1;
            if (wingFlips.Count > 512)
            {
                wingFlips.Clear();
            }
        }
        else
        {
            flip = wingFlip++;
        }
        float side = (flip & 1) == 0 ? 1f : -1f;
        // The launch offset is in world space, for example WingOffset 0.3, WingHeight 0.1, side +1
        // and right (1,0,0) gives (0.3, 0.1, 0). With both values zero or negative the missile
        // starts on the centre line.
        float3 offset = shot.WingOffset > 0f || shot.WingHeight > 0f
            ? right * (side * shot.WingOffset) + new float3(0f, shot.WingHeight, 0f)
            : float3.zero;

        // Material 1 is the team A glow. Any non-zero team byte uses material 2.
        byte team = (byte)shot.AttackerTeam;
        // These world-space offset and rotation values are used as local values only until
        // UpdateMissiles converts them into projectile space, later in the same OnUpdate.
        var hull = MakeChild(em, projectile, array, desc, 0, 0, offset, rotation);
        var glow = MakeChild(em, projectile, array, desc, team == 0 ? 1 : 2, 1, offset, rotation);

        if (!em.HasBuffer<LinkedEntityGroup>(projectile))
        {
            var group = em.AddBuffer<LinkedEntityGroup>(projectile);
            group.Add(new LinkedEntityGroup { Value = projectile });
        }
        var buffer = em.GetBuffer<LinkedEntityGroup>(projectile);
        buffer.Add(new LinkedEntityGroup { Value = hull });
        buffer.Add(new LinkedEntityGroup { Value = glow });

        // LastWorld is seeded here, but because HaveLast is false the first update overwrites it
        // with the blended position.
        em.AddComponentData(projectile, new MissileVisual
        {
            Hull = hull,
            Glow = glow,
            Age = 0f,
            Offset = offset,
            LastWorld = position + offset,
            HaveLast = false,
            Rotation = rotation,
            Team = team,
            Color = shot.Color,
            TeamColor = TracerPalette.TeamColor(shot.AttackerTeam),
        });
    }

    /// <summary>
    /// Unlike MakeFxChild, this adds no PostTransformMatrix, so missile parts render at their
    /// modelled size and SetScale leaves them alone.
    /// </summary>
    static Entity MakeChild(EntityManager em, Entity parent, RenderMeshArray array, RenderMeshDescription desc, int materialIndex, int meshIndex, float3 local, quaternion rotation)
    {
        var child = em.CreateEntity();
        RenderMeshUtility.AddComponents(child, em, desc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(materialIndex, meshIndex));
        em.AddComponentData(child, LocalTransform.FromPositionRotationScale(local, rotation, 1f));
        em.AddComponentData(child, new LocalToWorld());
        em.AddComponentData(child, new Parent { Value = parent });
        return child;
    }

    // Short-lived ribbon segments: spawned at a fixed position, never moved
    // after that, so the ribbon shows the projectile's actual recent path
    // frozen in space instead of dragging along behind it. Three layers:
    // race colour (shortest), a race/team mix, then team colour (longest).
    static void SpawnFadingRibbon(EntityManager em, RenderMeshDescription desc, Shader shader, Mesh mesh, float3 from, float3 to, uint race, uint team, float width, float life)
    {
        // The ribbon mesh runs from z = 0 to z = 1. Rotating it toward delta and scaling z by its
        // length stretches it exactly from `from` to `to`. Callers only call this once the
        // distance has reached RibbonMinMove.
        float3 delta = to - from;
        float length = math.length(delta);
        quaternion rotation = quaternion.LookRotationSafe(delta, math.up());
        uint mixed = TracerPalette.Mix(team, race, 0.25f);
        for (int layer = 0; layer < 3; layer++)
        {
            uint color = layer == 0 ? race : layer == 1 ? mixed : team;
            // With RibbonLife 0.55 the layers live 0.1925 s (race), 0.3575 s (mix) and 0.55 s
            // (team). All three start at the same width, so the shorter-lived layers shrink
            // faster.
            float layerLife = life * (layer == 0 ? 0.35f : layer == 1 ? 0.65f : 1f);
            float intensity = layer == 0 ? 1f : 2.6f;
            var array = new RenderMeshArray(
                new[] { FxMeshes.GetMaterial(shader, color, intensity, true, 2 - layer) },
                new[] { mesh });
            var segment = em.CreateEntity();
            RenderMeshUtility.AddComponents(segment, em, desc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
            em.AddComponentData(segment, LocalTransform.FromPositionRotationScale(from, rotation, 1f));
            em.AddComponentData(segment, new PostTransformMatrix { Value = float4x4.Scale(width, width, length) });
            em.AddComponentData(segment, new LocalToWorld());
            // The segment has no Parent, so it stays fixed in world space. RibbonSegment keeps the
            // base width and length that UpdateRibbons rescales from.
            em.AddComponentData(segment, new RibbonSegment { Age = 0f, Life = layerLife, Length = length, Width = width });
        }
    }

    void UpdateRibbons(ref SystemState state, EntityManager em)
    {
        // Ribbons are destroyed once they have lived for `Life`.
        float dt = SystemAPI.Time.DeltaTime;
        var toKill = new NativeList<Entity>(Allocator.Temp);

        foreach (var (segment, matrix, entity) in SystemAPI
            .Query<RefRW<RibbonSegment>, RefRW<PostTransformMatrix>>()
            .WithEntityAccess())
        {
            segment.ValueRW.Age += dt;
            // Example: with Life 0.55 and Age 0.275, freshness is 0.5 and the width becomes half
            // the base width. At freshness 1 or more the segment is queued for destruction.
            float freshness = segment.ValueRO.Age / segment.ValueRO.Life;
            if (freshness >= 1f)
            {
                toKill.Add(entity);
            }
            else
            {
                // Shrinks linearly to nothing over its life.
                float width = segment.ValueRO.Width * (1f - freshness);
                matrix.ValueRW = new PostTransformMatrix { Value = float4x4.Scale(width, width, segment.ValueRO.Length) };
            }
        }

        // Destruction waits until after the foreach because destroying an entity inside a
        // SystemAPI.Query loop is a structural change.
        for (int i = 0; i < toKill.Length; i++)
        {
            em.DestroyEntity(toKill[i]);
        }

        toKill.Dispose();
    }

    // Materials: 0 = dark hull, 1 = team A glow, 2 = team B glow.
    // Meshes: 0 = hull, 1 = glow strips, 2 = trail ribbon.
    static RenderMeshArray BuildMissileArray(Shader shader)
    {
        var hullMesh = BuildHullMesh();
        var glowMesh = BuildGlowMesh();
        var ribbonMesh = BuildRibbonMesh();
        // The hull is a fixed near-black blue. The glow colours come from TeamGlowColors with
        // alpha forced to 1.
        var hullMaterial = MakeMissileMaterial(shader, new Color(0.02f, 0.045f, 0.08f, 1f));
        float4 glowA = TeamGlowColors.Get(TeamID.A);
        float4 glowB = TeamGlowColors.Get(TeamID.B);
        var glowMaterialA = MakeMissileMaterial(shader, new Color(glowA.x, glowA.y, glowA.z, 1f));
        var glowMaterialB = MakeMissileMaterial(shader, new Color(glowB.x, glowB.y, glowB.z, 1f));
        return new RenderMeshArray(
            new[] { hullMaterial, glowMaterialA, glowMaterialB },
            new[] { hullMesh, glowMesh, ribbonMesh });
    }

    static Material MakeMissileMaterial(Shader shader, Color color)
    {
        var material = new Material(shader);
        material.SetColor("_BaseColor", color);
        // A value of 0 matches CullMode.Off, so both faces draw wherever the shader reads `_Cull`.
        material.SetFloat("_Cull", 0f);
        return material;
    }

    static Mesh BuildHullMesh()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // Body, then the two crossed tail fins.
        AddBox(vertices, triangles, new Vector3(-0.045f, -0.045f, -0.22f), new Vector3(0.045f, 0.045f, 0.14f));
        AddBox(vertices, triangles, new Vector3(-0.11f, -0.008f, -0.22f), new Vector3(0.11f, 0.008f, -0.1f));
        AddBox(vertices, triangles, new Vector3(-0.008f, -0.11f, -0.22f), new Vector3(0.008f, 0.11f, -0.1f));

        // Pointed nose on the front face of the body.
        var tip = new Vector3(0f, 0f, 0.27f);
        var bottomLeft = new Vector3(-0.045f, -0.045f, 0.14f);
        var bottomRight = new Vector3(0.045f, -0.045f, 0.14f);
        var topRight = new Vector3(0.045f, 0.045f, 0.14f);
        var topLeft = new Vector3(-0.045f, 0.045f, 0.14f);
        // Four triangles close the front face into a point 0.13 ahead of it. Each triangle gets
        // its own vertices, so the facets shade flat.
        AddTriangle(vertices, triangles, bottomLeft, bottomRight, tip);
        AddTriangle(vertices, triangles, bottomRight, topRight, tip);
        AddTriangle(vertices, triangles, topRight, topLeft, tip);
        AddTriangle(vertices, triangles, topLeft, bottomLeft, tip);
        return Finish(vertices, triangles, "MissileHull");
    }

    static Mesh BuildGlowMesh()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // The strips are centred at 0.047, just outside the body's 0.045 half-width. Each spans
        // 0.035–0.059, so it stands 0.014 proud of the hull surface and is not hidden inside it.
        float edge = 0.047f;
        float half = 0.012f;
        // Strips along the four body edges.
        foreach (float sx in new[] { -1f, 1f })
        {
            foreach (float sy in new[] { -1f, 1f })
            {
                AddBox(vertices, triangles,
                    new Vector3(sx * edge - half, sy * edge - half, -0.22f),
                    new Vector3(sx * edge + half, sy * edge + half, 0.14f));
            }
        }
        // Exhaust block behind the body.
        AddBox(vertices, triangles, new Vector3(-0.034f, -0.034f, -0.3f), new Vector3(0.034f, 0.034f, -0.21f));
        // Fin tips.
        AddBox(vertices, triangles, new Vector3(-0.115f, -0.011f, -0.22f), new Vector3(-0.098f, 0.011f, -0.1f));
        // Each fin tip is slightly larger than the fin (0.022 thick against 0.016, reaching 0.115
        // against 0.11), so it wraps the fin's end.
        AddBox(vertices, triangles, new Vector3(0.098f, -0.011f, -0.22f), new Vector3(0.115f, 0.011f, -0.1f));
        AddBox(vertices, triangles, new Vector3(-0.011f, -0.115f, -0.22f), new Vector3(0.011f, -0.098f, -0.1f));
        AddBox(vertices, triangles, new Vector3(-0.011f, 0.098f, -0.22f), new Vector3(0.011f, 0.115f, -0.1f));
        return Finish(vertices, triangles, "MissileGlow");
    }

    // Two crossed unit quads running from z = 0 to z = 1, so the ribbon
    // stays visible from any side.
    static Mesh BuildRibbonMesh()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // One quad in the XZ plane and one in the YZ plane, each 1 unit wide. The width given in
        // the PostTransformMatrix is therefore the visible width.
        AddQuad(vertices, triangles,
            new Vector3(-0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 1f),
            new Vector3(0.5f, 0f, 1f), new Vector3(0.5f, 0f, 0f));
        AddQuad(vertices, triangles,
            new Vector3(0f, -0.5f, 0f), new Vector3(0f, -0.5f, 1f),
            new Vector3(0f, 0.5f, 1f), new Vector3(0f, 0.5f, 0f));
        return Finish(vertices, triangles, "MissileRibbon");
    }

    static Mesh Finish(List<Vector3> vertices, List<int> triangles, string name)
    {
        // Vertex counts stay small: the glow mesh is nine boxes of 24 vertices, 216 in all, and
        // the hull is 84.
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static void AddBox(List<Vector3> vertices, List<int> triangles, Vector3 min, Vector3 max)
    {
        // In these names each digit picks min (0) or max (1) for x, y and z in that order.
        var p000 = new Vector3(min.x, min.y, min.z);
        var p100 = new Vector3(max.x, min.y, min.z);
        var p101 = new Vector3(max.x, min.y, max.z);
        var p001 = new Vector3(min.x, min.y, max.z);
        var p010 = new Vector3(min.x, max.y, min.z);
        var p110 = new Vector3(max.x, max.y, min.z);
        var p111 = new Vector3(max.x, max.y, max.z);
        var p011 = new Vector3(min.x, max.y, max.z);
        // Six faces: bottom, top, back, front, left and right. Each face has its own four
        // vertices, giving 24 vertices and 36 indices per box, with hard edges after
        // RecalculateNormals.
        AddQuad(vertices, triangles, p000, p100, p101, p001);
        AddQuad(vertices, triangles, p011, p111, p110, p010);
        AddQuad(vertices, triangles, p010, p110, p100, p000);
        AddQuad(vertices, triangles, p111, p011, p001, p101);
        AddQuad(vertices, triangles, p011, p010, p000, p001);
        AddQuad(vertices, triangles, p110, p111, p101, p100);
    }

    static void AddTriangle(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c)
    {
        int start = vertices.Count;
        vertices.Add(a);
        vertices.Add(b);
        vertices.Add(c);
        triangles.Add(start);
        triangles.Add(start + 1);
        triangles.Add(start + 2);
    }

    RenderMeshArray BuildRenderMeshArray(Shader shader)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        float half = CubeHalfSize;
        // A cube 0.16 across, centred on the origin.
        AddBox(vertices, triangles, new Vector3(-half, -half, -half), new Vector3(half, half, half));
        var mesh = Finish(vertices, triangles, "ProjectileCube");
        var material = new Material(shader);
        material.SetColor("_BaseColor", CubeColor);
        return new RenderMeshArray(new[] { material }, new[] { mesh });
    }

    static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        // Two triangles a-b-c and a-c-d. The order of the corners sets which side faces out.
        int start = vertices.Count;
        vertices.Add(a);
        vertices.Add(b);
        vertices.Add(c);
        vertices.Add(d);
        triangles.Add(start);
        triangles.Add(start + 1);
        triangles.Add(start + 2);
        triangles.Add(start);
        triangles.Add(start + 2);
        triangles.Add(start + 3);
    }

    /// <summary>
    /// Flies each missile's hull and glow with its projectile: the wing offset it launched from
    /// eases into the shot's line over <see cref="WingBlendSeconds"/>, the craft turns to face the
    /// way it moves, and a fading ribbon is laid behind it.
    /// </summary>
    void UpdateMissiles(ref SystemState state, EntityManager em)
    {
        float dt = SystemAPI.Time.DeltaTime;
        // Child placement and ribbon requests are collected during the query and applied
        // afterwards, because creating ribbon entities is a structural change.
        var moves = new List<MissileMove>();
        var ribbons = new List<RibbonSpawn>();

        foreach (var (visual, xform) in SystemAPI
            .Query<RefRW<MissileVisual>, RefRO<LocalTransform>>())
        {
            visual.ValueRW.Age += dt;
            var v = visual.ValueRO;
            // Smoothstep from the wing pod to the centre line.
            float blend = math.smoothstep(0f, 1f, math.saturate(v.Age / WingBlendSeconds));
            float3 worldOffset = v.Offset * (1f - blend);
            float3 world = xform.ValueRO.Position + worldOffset;

            quaternion rotation = v.Rotation;
            if (v.HaveLast)
            {
                // LastWorld moves forward only when a ribbon is laid, so both the heading and the
                // ribbon use the displacement built up since the last segment.
                float3 moved = world - v.LastWorld;
                if (math.lengthsq(moved) > 1e-8f)
                {
                    // Very small displacements keep the previous rotation rather than turning
                    // toward noise.
                    rotation = quaternion.LookRotationSafe(moved, math.up());
                }
                // Segments run from the previous laid point to the current one, so successive
                // segments join end to end.
                if (math.length(moved) >= RibbonMinMove)
                {
                    ribbons.Add(new RibbonSpawn
                    {
                        From = v.LastWorld,
                        To = world,
                        Color = v.Color,
                        TeamColor = v.TeamColor,
                    });
                    visual.ValueRW.LastWorld = world;
                }
            }
            else
            {
                visual.ValueRW.LastWorld = world;
                visual.ValueRW.HaveLast = true;
            }
            visual.ValueRW.Rotation = rotation;

            // Children sit in the projectile's own space.
            quaternion inverse = math.inverse(xform.ValueRO.Rotation);
            // A zero root scale is treated as 1 to avoid dividing by zero below.
            float scale = xform.ValueRO.Scale != 0f ? xform.ValueRO.Scale : 1f;
            moves.Add(new MissileMove
            {
                Hull = v.Hull,
                Glow = v.Glow,
                Local = math.rotate(inverse, worldOffset) / scale,
                Rotation = math.mul(inverse, rotation),
            });
        }

        for (int i = 0; i < moves.Count; i++)
        {
            var move = moves[i];
            SetLocal(em, move.Hull, move.Local, move.Rotation);
            SetLocal(em, move.Glow, move.Local, move.Rotation);
        }

        // With nothing to lay, the singleton lookup and mesh fetch are skipped.
        if (ribbons.Count == 0)
        {
            return;
        }

        var shader = SystemAPI.GetSingleton<FlyingBeaconConfig>().UnlitShader.Value;
        var desc = new RenderMeshDescription(ShadowCastingMode.Off);
        // The shared lazily built ribbon mesh, not the copy held in the missile array.
        var mesh = RibbonMesh();
        for (int i = 0; i < ribbons.Count; i++)
        {
            var ribbon = ribbons[i];
            uint team = ribbon.TeamColor;
            // Without a race colour the whole ribbon is in the team's colour.
            uint race = ribbon.Color != 0 ? ribbon.Color : team;
            SpawnFadingRibbon(em, desc, shader, mesh, ribbon.From, ribbon.To, race, team, RibbonWidth, RibbonLife);
        }
    }

    /// <summary>
    /// Spins each heavy shot's head and core, bends it along its shot path, lays a trail behind
    /// globs and path shots, and splits a flak shell into its airburst part-way along its flight.
    /// </summary>
    void UpdateFx(ref SystemState state, EntityManager em)
    {
        float dt = SystemAPI.Time.DeltaTime;
        var moves = new List<FxMove>();
        var trails = new List<FxTrail>();
        var splits = new List<FlakSplitRequest>();

        foreach (var (fx, shot, xform) in SystemAPI
            .Query<RefRW<ProjectileFx>, RefRO<InFlightProjectile>, RefRO<LocalTransform>>())
        {
            fx.ValueRW.Age += dt;
            float3 root = xform.ValueRO.Position;
            // The aim point takes x and z from AimPos, converted with ToFloat, and y from
            // AimHeight.
            float3 aim = new float3(shot.ValueRO.AimPos.x.ToFloat(), shot.ValueRO.AimHeight, shot.ValueRO.AimPos.y.ToFloat());
            if (!fx.ValueRO.HaveLast)
            {
                // The first frame fixes the line the shot path bends around.
                float3 line = aim - root;
                // Total and Axis are fixed once, from the root's position on the first pass, and
                // stay unchanged for the rest of the flight.
                fx.ValueRW.Total = math.length(line);
                fx.ValueRW.Axis = math.normalizesafe(line, new float3(0f, 0f, 1f));
            }

            var f = fx.ValueRO;
            float flight = shot.ValueRO.TotalFlightTime.ToFloat();
            // Zero flight time gives progress 0, so such a flak shell never reaches its split
            // fraction.
            float progress = flight > 0f ? math.saturate(shot.ValueRO.ElapsedTime.ToFloat() / flight) : 0f;

            float3 offset = float3.zero;
            if (f.ShotPath != 0)
            {
                // A horizontal direction across the shot line. For a vertical axis the cross
                // product is zero and (1,0,0) is used instead.
                float3 across = math.normalizesafe(math.cross(math.up(), f.Axis), new float3(1f, 0f, 0f));
                // The path offset is computed from the eased progress, the line length, the across
                // and up directions, the random side, and the shot's width and cycle.
                offset = ShotPaths.Offset(f.ShotPath, ShotPaths.Ease(f.ShotPath, progress), f.Total,
                    across, math.up(), f.Side, f.PathWidth, f.PathCycle);
            }
            float3 world = root + offset;

            // A flak shell splits once, at its split point, into the tracer system's airburst; its
            // own head and core vanish then.
            bool hidden = f.Split;
            // Because Split is stored on the component, each shell produces exactly one split
            // request.
            if (f.Style == FlakStyle && !f.Split && progress >= FlakSplitFraction)
            {
                fx.ValueRW.Split = true;
                hidden = true;
                splits.Add(new FlakSplitRequest
                {
                    From = world,
                    To = aim,
                    Duration = math.max(0.05f, flight - shot.ValueRO.ElapsedTime.ToFloat()),
                    Color = f.Color,
                    TeamColor = f.TeamColor,
                });
            }

            // Only globs and path shots get trails, but every visible shot moves LastWorld forward
            // once it has moved far enough. A hidden shot leaves LastWorld where it was.
            if (f.HaveLast && !hidden && math.length(world - f.LastWorld) >= RibbonMinMove)
            {
                if (f.Style == GlobStyle)
                {
                    trails.Add(new FxTrail
                    {
                        From = f.LastWorld, To = world, Color = f.TeamColor, Race = f.Color,
                        Width = GlobTrailWidth, Life = GlobTrailLife,
                    });
                }
                else if (f.ShotPath != 0)
                {
                    trails.Add(new FxTrail
                    {
                        From = f.LastWorld, To = world, Color = f.TeamColor, Race = f.Color,
                        Width = RibbonWidth, Life = RibbonLife,
                    });
                }
                fx.ValueRW.LastWorld = world;
            }
            else if (!f.HaveLast)
            {
                fx.ValueRW.LastWorld = world;
                fx.ValueRW.HaveLast = true;
            }

            // Spin around the shot's own axis; orbs pulse a little as they fly.
            quaternion spin = quaternion.AxisAngle(f.SpinAxis, f.Age * f.SpinSpeed);
            // Orbs pulse by ±12% at 18 radians per second of age.
            float pulse = f.Style == OrbStyle ? 1f + 0.12f * math.sin(f.Age * 18f) : 1f;
            // A split flak shell is hidden by scaling its head and core to zero; the children are
            // not destroyed.
            float size = hidden ? 0f : f.Size * pulse;
            quaternion inverse = math.inverse(xform.ValueRO.Rotation);
            float rootScale = xform.ValueRO.Scale != 0f ? xform.ValueRO.Scale : 1f;
            moves.Add(new FxMove
            {
                Child = f.Child,
                Core = f.Core,
                Rotation = math.mul(inverse, spin),
                Scale = new float3(size, size, size),
                CoreScale = new float3(size, size, size) * CoreFraction(f.Style),
                Offset = math.rotate(inverse, offset) / rootScale,
            });
        }

        for (int i = 0; i < moves.Count; i++)
        {
            var move = moves[i];
            SetLocal(em, move.Child, move.Offset, move.Rotation);
            SetScale(em, move.Child, move.Scale);
            SetLocal(em, move.Core, move.Offset, move.Rotation);
            SetScale(em, move.Core, move.CoreScale);
        }

        // Split requests become standalone entities carrying FlakSplitRequest, created only after
        // the query loop has ended.
        for (int i = 0; i < splits.Count; i++)
        {
            var request = em.CreateEntity();
            em.AddComponentData(request, splits[i]);
        }

        if (trails.Count == 0)
        {
            return;
        }

        var shader = SystemAPI.GetSingleton<FlyingBeaconConfig>().UnlitShader.Value;
        var desc = new RenderMeshDescription(ShadowCastingMode.Off);
        var mesh = RibbonMesh();
        for (int i = 0; i < trails.Count; i++)
        {
            var trail = trails[i];
            // The head colour goes in as the race (innermost) layer and the team colour as the
            // outer layer.
            SpawnFadingRibbon(em, desc, shader, mesh, trail.From, trail.To, trail.Race, trail.Color, trail.Width, trail.Life);
        }
    }

    /// <summary>
    /// The shared ribbon mesh, built on first use.
    /// </summary>
    static Mesh RibbonMesh()
    {
        // Unity's null check also treats a destroyed mesh as null, so a destroyed mesh gets
        // rebuilt here.
        if (glowRibbonMesh == null)
        {
            glowRibbonMesh = BuildRibbonMesh();
        }
        return glowRibbonMesh;
    }

    /// <summary>
    /// Places a child in its projectile's space, if it still exists.
    /// </summary>
    static void SetLocal(EntityManager em, Entity child, float3 local, quaternion rotation)
    {
        // Children can disappear before their root, so missing or incomplete entities are skipped
        // silently.
        if (child == Entity.Null || !em.Exists(child) || !em.HasComponent<LocalTransform>(child))
        {
            return;
        }
        var transform = em.GetComponentData<LocalTransform>(child);
        // Scale is left as it is; mesh size is handled through PostTransformMatrix.
        transform.Position = local;
        transform.Rotation = rotation;
        em.SetComponentData(child, transform);
    }

    /// <summary>
    /// Sets a child's mesh scale, if it still exists.
    /// </summary>
    static void SetScale(EntityManager em, Entity child, float3 scale)
    {
        if (child == Entity.Null || !em.Exists(child) || !em.HasComponent<PostTransformMatrix>(child))
        {
            return;
        }
        // Any scale set here replaces the size given at creation, including zero for a hidden flak
        // shell.
        em.SetComponentData(child, new PostTransformMatrix { Value = float4x4.Scale(scale.x, scale.y, scale.z) });
    }

    /// <summary>
    /// One entry per heavy shot, applied after the query: shared offset and rotation, with separate
    /// head and core scales.
    /// </summary>
    struct FxMove
    {
        public Entity Child;
        public quaternion Rotation;
        public float3 Scale;
        public Entity Core;
        public float3 CoreScale;
        public float3 Offset;
    }

    /// <summary>
    /// Color carries the team colour and Race the head colour; SpawnFadingRibbon layers them.
    /// </summary>
    struct FxTrail
    {
        public float3 From;
        public float3 To;
        public uint Color;
        public uint Race;
        public float Width;
        public float Life;
    }

    /// <summary>
    /// One entry per missile, giving the projectile-space placement shared by hull and glow.
    /// </summary>
    struct MissileMove
    {
        public Entity Hull;
        public Entity Glow;
        public float3 Local;
        public quaternion Rotation;
    }

    /// <summary>
    /// Color is the shot's own colour and may be 0, in which case UpdateMissiles uses TeamColor for
    /// every layer.
    /// </summary>
    struct RibbonSpawn
    {
        public float3 From;
        public float3 To;
        public uint Color;
        public uint TeamColor;
    }
}
