using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

// The ramping beam, drawn. This is the stage-3 visual already sitting
// on four existing numbers: `CombatState.FocusTime` ramping, `AttackProfile
// .FocusRampMax`, where the shot comes from (`UnitAttackEvent.Origin`)
// and where it lands (`CombatState.Target`). `DualBarrel` already hard-
// codes the "double the rate" headline on top of the same
// ramping model, so this system is purely visible and writes nothing the simulation reads.
//
// Two things this must improve on the Task Force's `DualBarrelVisualSystem`:
//   1. It must NOT key off `UnitAttackEvent`, which is consumed every fixed step;
//      every working effect that keys off it does
//      the same. It keys off `CombatState` every frame instead, which is steady.
//   2. It uses the gun's ACTUAL muzzle and the target's ACTUAL position, where DualBarrel
//      fell back to `SimPosition` because its `CombatState` was stale.
//
// It also reads AIR vs GROUND as distinct "enemy classes" the way
// `AttackSystem` does, so the presentation cannot disagree with the behaviour about
// which row of the attack profile is engaged.
public partial struct RampBeamVisualSystem : ISystem
{
    // ── Authored numbers (change the look) ─────────────────────
    private const float MinWidth = 0.03f;        // a thin thread at the instant of the lock
    private const float MaxWidth = 0.3f;         // a full ramp
    private const float ShimmerAmount = 0.1f;    // width wobble, fraction of width
    private const float ShimmerSpeed = 38f;      // rad/s
    // Both from gun-mounts-on-source, and the same way: CTF keeps the body
    // point and ADDS `Muzzle`, so today's Destroyer still fires from (0, 0.85, 0.6).
    private const float MuzzleHeight = 0.85f;    // world up: ~ the gun on the hull (body fallback)
    private const float MuzzleForward = 0.6f;    // world forward, past the pivot (body fallback)
    private const float TargetHeight = 0.55f;    // the hull's middle

    // ramp fraction at which the orb visual reads as "full" (no authored point at 1)
    private const float FullCharge = 0.98f;
    // The destroyer's highlight orb. The two numbers that make the old race read
    // leisurely -- so these are what "+20 move speed" CANNOT buy back.
    private const float OrbTravelSpeed = 1.4f;   // circuits per second
    private const float OrbTurns = 2f;           // twists around the beam's length per circuit

    private Entity poolEntity;
    // ONE frame, once, and never per-frame: are these even RUNNING on a real base weapon?
    // (The destroyer's dual gun ISN'T one — it computes its own `DualBase*` mounts too, so this
    // only stays silent if ZERO `WeaponMount`s ever lock.) Static, so it survives system rebuilds.
    private static bool loggedBaseBeam;
    private bool built;

    // A mount gun's own size, not the body's.
    private const float MountMinWidth = 0.14f;
    private const float MountMaxWidth = 0.55f;

    public void OnUpdate(ref SystemState state)
    {
        // Nothing is drawn or built until the config singleton exists.
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>())
        {
            return;
        }

        var entityManager = state.EntityManager;

        // The pool entity, meshes and materials are built once, on the first frame the shader is
        // available. After that, built stops a second pool being created.
        if (!built)
        {
            var cfg = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            var shader = cfg.UnlitShader.Value;
            if (shader == null)
            {
                // Not built yet this domain (the menu).
                return;
            }
            var glowA = TeamGlowColors.Get(TeamID.A);
            var glowB = TeamGlowColors.Get(TeamID.B);

            poolEntity = entityManager.CreateEntity();
            entityManager.AddComponentData(poolEntity, new RampBeamPool
            {
                Mesh = BuildBeamMesh(),
                TeamMaterials = new[]
                {
                    MakeMaterial(shader, new Color(glowA.x, glowA.y, glowA.z, 1f)), // index 0 = A
                    MakeMaterial(shader, new Color(glowB.x, glowB.y, glowB.z, 1f)), // index 1 = B
                },
                OrbMesh = FxMeshes.Sphere(),
                OrbMaterials = new[]
                {
                    MakeMaterial(shader, WashedToWhite(glowA)), // index 0 = A
                    MakeMaterial(shader, WashedToWhite(glowB)),
                },
            });

            built = true;
        }

        var transformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true);
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);

        // Collect this frame's beams from the sim truth: every attacking unit whose
        // CombatState says it is IN RANGE, has a live target, and whose attack profile
        // for the target's class has a positive `FocusRampPerSecond`. Out-of-range or
        // un-ramping attackers show nothing.
        var beams = new NativeList<BeamInfo>(Allocator.Temp);

        foreach (var (combat, attackStats, team, localTransform)
                 in SystemAPI.Query<RefRO<CombatState>, RefRO<UnitAttackStats>, RefRO<UnitTeam>, RefRO<LocalTransform>>())
        {
            var target = combat.ValueRO.Target;
            if (target == Entity.Null
                || !combat.ValueRO.InAttackRange
                || !transformLookup.HasComponent(target))
            {
                continue;
            }

            // A target without UnitFlight counts as ground, so the Ground row is used.
            bool targetIsFlying = flightLookup.HasComponent(target) && flightLookup[target].IsFlying;
            AttackProfile attack = targetIsFlying ? attackStats.ValueRO.Air : attackStats.ValueRO.Ground;
            // Beams are shown only when the profile can attack the target's class and actually
            // ramps. A zero or negative rate shows nothing.
            if (!attack.CanAttack || attack.FocusRampPerSecond.Raw <= 0)
            {
                continue;
            }

            fp elapsed = combat.ValueRO.FocusTime * attack.FocusRampPerSecond;
            float fraction = elapsed.ToFloat();
            float max = attack.FocusRampMax.ToFloat();
            // Ramp progress as a 0..1 fraction of the profile's cap. For example, FocusTime 3.5 at
            // FocusRampPerSecond 2 gives 7, and against a FocusRampMax of 14 that is 0.5, so the
            // beam sits halfway between MinWidth and MaxWidth. A cap of zero or below draws the
            // beam at full width instead of dividing by it.
            float width = max > 0f ? math.saturate(fraction / max) : 1f;

            // The REAL muzzle (gun offsets on the source). A CTF profile
            // reads (0, 0.85, 0.6, 0): `MuzzleSide == 0` even though the host rotates,
            // so the selector takes the point it always took.
            var xf = localTransform.ValueRO;
            // Any non-zero authored muzzle component means the whole offset is taken in the host's
            // rotated frame. Only an all-zero profile falls back to the body point, where the
            // height stays world-up and only the forward push turns with the host.
            float3 start = attack.MuzzleHeight != 0f || attack.MuzzleForward != 0f || attack.MuzzleSide != 0f
                ? xf.Position + math.mul(xf.Rotation, new float3(attack.MuzzleSide, attack.MuzzleHeight, attack.MuzzleForward))
                : xf.Position + new float3(0f, MuzzleHeight, 0f)
                    + math.mul(xf.Rotation, new float3(0f, 0f, MuzzleForward));
            float3 end = transformLookup[target].Position + new float3(0f, TargetHeight, 0f);

            beams.Add(new BeamInfo
            {
                From = start,
                To = end,
                Fraction = width,
                Team = team.ValueRO.Id == TeamID.A ? 0 : 1,
                MinWidth = MinWidth,
                MaxWidth = MaxWidth,
            });
        }

        // The race lock, BOTH guns. Drawn for every `WeaponMount` that is Locked, on
        // any unit, regardless of `CombatState` or the body-side `CrossFire` gate: a locked
        // mount gun of the race IS firing, and is likewise
        // body-free of `CombatState` state (`AttackStatStamping`). Restricted (deliberately)
        // to BASE mounts (`WeaponMount.Kind == 0`) — the Destroyer's DUAL gun keeps its single
        // mount-socket frame below, and its own body beam too. Same sim truth as
        // `RaceHitSystem`'s `attackerGates`: Kind 0 + Locked + a live target.
        foreach (var (mounts, team, simPosition) in SystemAPI
                     .Query<DynamicBuffer<WeaponMount>, RefRO<UnitTeam>, RefRO<SimPosition>>())
        {
            float2 hostXz = simPosition.ValueRO.Value.ToFloat2();

            for (int i = 0; i < mounts.Length; i++)
            {
                var mount = mounts[i];
                if (mount.Kind != WeaponMountKind.Base || !mount.Locked
                    || !transformLookup.HasComponent(mount.Target))
                {
                    continue;
                }

                // World XZ + explicit height — the body-attack convention:
                // no host-body-up at authoring scale.
                float2 mountXz = mount.Offset.ToFloat2();
                // The height is VisualHeight taken as an absolute world Y, not added to the host's
                // own height. Only the XZ offset is added to the host's SimPosition, and that
                // offset does not turn with the host.
                float3 start = new float3(hostXz.x + mountXz.x, mount.VisualHeight, hostXz.y + mountXz.y);
                float3 end = transformLookup[mount.Target].Position + new float3(0f, TargetHeight, 0f);

                // A mount with no positive RampMax ramps against 7 instead. For example, FocusTime
                // 2 at RampPerSecond 1.75 gives 3.5, which is half width. Saturate keeps anything
                // past the cap at full width.
                float elapsedMax = mount.RampMax.Raw > 0 ? mount.RampMax.ToFloat() : 7f;
                float elapsed = (mount.FocusTime * mount.RampPerSecond).ToFloat();
                float width = math.saturate(elapsed / elapsedMax);

                // The flag is static, so this logs once per domain, on the first locked base mount
                // drawn, and never again even if the system is rebuilt.
                if (!loggedBaseBeam)
                {
                    loggedBaseBeam = true;
                    Debug.Log($"[RampBeam] a base beam is being drawn: from ({start.x:0.0}, {start.y:0.0}, {start.z:0.0}) to ({end.x:0.0}, {end.y:0.0}, {end.z:0.0}).");
                }

                beams.Add(new BeamInfo
                {
                    From = start,
                    To = end,
                    Fraction = width,
                    Team = team.ValueRO.Id == TeamID.A ? 0 : 1,
                    MinWidth = MountMinWidth,
                    MaxWidth = MountMaxWidth,
                });
            }
        }

        var pool = entityManager.GetComponentData<RampBeamPool>(poolEntity);
        // The pool only ever grows, never shrinks. Surplus entities are parked each frame instead
        // of being destroyed.
        if (pool.Beams.Count < beams.Length)
        {
            GrowPool(entityManager, pool, beams.Length);
        }

        // Must NOT depend on `presentationDelta` (that resets to
        // ZERO on a paused presentation frame) — a frozen colour here is exactly what
        // a frozen game looks like, which would defeat the pause.
        var worldTime = state.WorldUnmanaged;
        // Elapsed world time keeps ticking steadily, so the shimmer and orb motion read the same
        // whatever the frame rate.
        float time = (float)worldTime.Time.ElapsedTime;

        for (int i = 0; i < beams.Length; i++)
        {
            var beam = beams[i];
            float3 delta = beam.To - beam.From;
            float length = math.length(delta);

            float width = math.lerp(beam.MinWidth, beam.MaxWidth, beam.Fraction);
            // Shimmer scales the width by plus or minus 10%. The 1.7 rad offset per beam index
            // keeps neighbouring beams from pulsing in step.
            width *= 1f + ShimmerAmount * math.sin(time * ShimmerSpeed + i * 1.7f);

            var beamEntity = pool.Beams[i];
            entityManager.SetComponentData(beamEntity, MaterialMeshInfo.FromRenderMeshArrayIndices(beam.Team));
            entityManager.SetComponentData(beamEntity, LocalTransform.FromPositionRotationScale(
                beam.From,
                quaternion.LookRotationSafe(delta, math.up()),
                1f));
            entityManager.SetComponentData(beamEntity, new PostTransformMatrix
            {
                Value = float4x4.Scale(width, width, length)
            });
        }

        // Park the unused ones off-screen rather than destroying them.
        for (int i = beams.Length; i < pool.Beams.Count; i++)
        {
            // Spare beams go far below the map at zero scale, so they neither show nor need
            // re-creating when beams come back.
            entityManager.SetComponentData(pool.Beams[i], LocalTransform.FromPosition(0f, -1000f, 0f));
            entityManager.SetComponentData(pool.Beams[i], new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
        }

        // Near full charge, two bright points of light spiral down the beam from the
        // muzzle to the target. Shown at fractions >= FullCharge, hidden below.
        int used = 0;
        for (int i = 0; i < beams.Length; i++)
        {
            var beam = beams[i];
            // Beams still ramping get no orbs. Only a fraction of at least FullCharge does.
            if (beam.Fraction < FullCharge)
            {
                continue;
            }
            // Orbs are claimed two per charged beam, so the pool is grown to cover this beam's
            // pair before it is indexed.
            if (pool.Orbs.Count < used + 2)
            {
                GrowOrbs(entityManager, pool, used + 2);
            }

            float3 delta = beam.To - beam.From;
            // The length is clamped so the divide into a unit axis never hits zero.
            float length = math.max(math.length(delta), 0.001f);
            float3 axis = delta / length;
            // When the beam runs straight up or down the cross product vanishes, and the side
            // vector falls back to world X so the spiral still has a frame.
            float3 side = math.normalizesafe(math.cross(axis, new float3(0f, 1f, 0f)), new float3(1f, 0f, 0f));
            float3 up = math.cross(side, axis);
            // The orbs circle just inside the full-ramp width, whatever the beam's current width.
            float radius = beam.MaxWidth * 0.95f;           // just inside the fully ramped width
            float size = beam.MaxWidth * 0.75f;             // three quarters of the full beam width

            // Each beam's orbs start at a different point of their circuit, 0.37 of a circuit
            // apart per beam index. frac wraps travel to 0..1, from muzzle to target.
            float travel = math.frac(time * OrbTravelSpeed + i * 0.37f);
            float angle = travel * OrbTurns * 2f * math.PI;

            // Never a hard pop in or out: 1 once comfortably inside, eased to 0 either end.
            float edgeFade = math.min(1f, math.min(travel, 1f - travel) * 8f);

            for (int k = 0; k < 2; k++) // two arms, opposite each other
            {
                float phaseAngle = angle + k * math.PI;
                float3 position = beam.From + delta * travel
                    + (side * math.cos(phaseAngle) + up * math.sin(phaseAngle)) * radius;

                var orbEntity = pool.Orbs[used++];
                entityManager.SetComponentData(orbEntity,
                    MaterialMeshInfo.FromRenderMeshArrayIndices(beam.Team));
                entityManager.SetComponentData(orbEntity, LocalTransform.FromPosition(position));
                entityManager.SetComponentData(orbEntity, new PostTransformMatrix
                {
                    Value = float4x4.Scale(size * edgeFade, size * edgeFade, size * edgeFade)
                });
            }
        }

        for (int i = used; i < pool.Orbs.Count; i++)
        {
            entityManager.SetComponentData(pool.Orbs[i], LocalTransform.FromPosition(0f, -1000f, 0f));
            entityManager.SetComponentData(pool.Orbs[i], new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
        }

        // The temp list is released before the method returns, on the path that reaches this
        // point.
        beams.Dispose();
    }

    private static void GrowOrbs(EntityManager em, RampBeamPool pool, int needed)
    {
        var desc = new RenderMeshDescription(ShadowCastingMode.Off, receiveShadows: false);
        var renderMeshArray = new RenderMeshArray(pool.OrbMaterials, new[] { pool.OrbMesh });

        while (pool.Orbs.Count < needed)
        {
            var entity = em.CreateEntity();
            // Index 0 is only a placeholder here. The frame loop sets each entity's team index
            // before it becomes visible.
            RenderMeshUtility.AddComponents(entity, em, desc, renderMeshArray, MaterialMeshInfo.FromRenderMeshArrayIndices(0));
            em.AddComponentData(entity, LocalTransform.FromPosition(0f, -1000f, 0f));
            em.AddComponentData(entity, new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
            em.AddComponentData(entity, default(LocalToWorld));
            pool.Orbs.Add(entity);
        }
    }

    // The orb flies AT a glowing stick, so it needs more light than the stick -- pull the
    // glow halfway toward a bright HDR white.
    private static Color WashedToWhite(float4 glow)
    {
        // Each channel moves halfway toward 5, which is above 1 and so reads as HDR bright. For
        // example, a glow channel of 0.2 becomes 2.6. Alpha stays at 1.
        return new Color(
            math.lerp(glow.x, 5f, 0.5f),
            math.lerp(glow.y, 5f, 0.5f),
            math.lerp(glow.z, 5f, 0.5f),
            1f);
    }

    private static void GrowPool(EntityManager em, RampBeamPool pool, int needed)
    {
        var desc = new RenderMeshDescription(ShadowCastingMode.Off, receiveShadows: false);
        var renderMeshArray = new RenderMeshArray(pool.TeamMaterials, new[] { pool.Mesh });

        while (pool.Beams.Count < needed)
        {
            var entity = em.CreateEntity();
            // Index 0 is only a placeholder here. The frame loop sets each entity's team index
            // before it becomes visible.
            RenderMeshUtility.AddComponents(entity, em, desc, renderMeshArray, MaterialMeshInfo.FromRenderMeshArrayIndices(0));
            em.AddComponentData(entity, LocalTransform.FromPosition(0f, -1000f, 0f));
            em.AddComponentData(entity, new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
            em.AddComponentData(entity, default(LocalToWorld));
            pool.Beams.Add(entity);
        }
    }

    // Runs once, at pool creation. Two crossed quads, so the line reads as a line from
    // either side. Spans +-0.5 in X and Y and 0..1 in Z (so the entity's own scale sizes
    // it).
    private static Mesh BuildBeamMesh()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // The first quad lies flat in the XZ plane and the second upright in YZ. Together they
        // cross along the Z axis, so the beam never vanishes edge-on.
        AddQuad(vertices, triangles,
            new Vector3(-0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 1f), new Vector3(0.5f, 0f, 1f), new Vector3(0.5f, 0f, 0f));
        AddQuad(vertices, triangles,
            new Vector3(0f, -0.5f, 0f), new Vector3(0f, -0.5f, 1f), new Vector3(0f, 0.5f, 1f), new Vector3(0f, 0.5f, 0f));

        var mesh = new Mesh { name = "RampBeam" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Unlit, double-sided, transparent and always drawn on top.
    private static Material MakeMaterial(Shader shader, Color color)
    {
        var material = new Material(shader);
        material.SetColor("_BaseColor", color);
        // Culling is off, so both faces of each quad draw. That is why the triangle winding below
        // does not matter.
        material.SetFloat("_Cull", 0f);
        material.SetFloat("_ZWrite", 0f);     // transparent
        material.SetFloat("_ZTest", 8f);      // always pass
        // Queue 3000 is the transparent queue, so the beams draw after opaque geometry.
        material.renderQueue = 3000;
        return material;
    }

    private static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int start = vertices.Count;
        vertices.Add(a);
        vertices.Add(b);
        vertices.Add(c);
        vertices.Add(d);
        // Two triangles per quad, a-b-c and a-c-d, sharing the a-c diagonal.
        triangles.Add(start);
        triangles.Add(start + 1);
        triangles.Add(start + 2);
        triangles.Add(start);
        triangles.Add(start + 2);
        triangles.Add(start + 3);
    }

    private struct BeamInfo
    {
        public float3 From;
        public float3 To;
        public float Fraction;
        public int Team;
        public float MinWidth;
        public float MaxWidth;
    }
}
