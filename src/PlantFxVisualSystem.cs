/*
 * Each frame it draws status and ability effects as pooled render entities. Once a shader is
 * available, it builds five materials and two meshes a single time. It then rebuilds a flat list
 * of parts in this order: wind gust particles are spawned, spikes go around rooted units, poison
 * puffs rise from poisoned units, vines are drawn for active pulls, and then every live particle
 * is aged and drawn. Parts are cleared every frame, while particles persist until their life runs
 * out. Part i is written onto pool entity i, and pool entities with no part are parked out of
 * sight.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// The Nature team's presence made visible: little spiked growths on the ground under the rooted, toxic fume specks off the
/// poisoned, and gale streaks fanning out from every wind gust. All of it uses additive cubes and spikes at team-tinted or
/// status colours, drawn from a pool of render entities.
[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateAfter(typeof(UnitPartVisualSystem))]
public partial struct PlantFxVisualSystem : ISystem
{
    /// <summary>
    /// These are indices into the Materials and Meshes arrays built in OnUpdate, and
    /// MaterialMeshInfo.FromRenderMeshArrayIndices uses them directly, so the array order must
    /// match these numbers.
    /// </summary>
    const int MatTeamA = 0, MatTeamB = 1, MatVine = 2, MatPoison = 3, MatWind = 4;
    const int MeshCube = 0, MeshSpike = 1;
    /// <summary>
    /// Every add is checked against this cap first, so the particle count never passes 800.
    /// </summary>
    const float MaxParticles = 800f;

    /// <summary>
    /// stateEntity holds PlantFxState, and built makes sure the materials, meshes and state entity
    /// are created only once per system instance.
    /// </summary>
    Entity stateEntity;
    bool built;

    /// <summary>
    /// One frame's draw request; Scale is applied through PostTransformMatrix because
    /// LocalTransform carries only a uniform scale.
    /// </summary>
    public struct Part
    {
        public float3 Position;
        public quaternion Rotation;
        public float3 Scale;
        public int Material;
        public int Mesh;
    }

    /// <summary>
    /// In UpdateParticles, Length above zero picks stretched wind-streak drawing and zero picks
    /// shrinking poison cubes; Total stays fixed so Life / Total gives the fraction left.
    /// </summary>
    public struct Particle
    {
        public float3 Position;
        public float3 Velocity;
        public float Life;
        public float Total;
        public float Width;
        public float Length;
        public float Gravity;
        public int Material;
    }

    public void OnUpdate(ref SystemState state)
    {
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>()) return; // Wait until the unlit shader is published.

        var entityManager = state.EntityManager;
        if (!built)
        {
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            var shader = config.UnlitShader.Value;
            if (shader == null) return; // Wait until the shader asset is bound.

            var teamA = TeamGlowColors.Get(TeamID.A);
            var teamB = TeamGlowColors.Get(TeamID.B);
            // Nothing is created until the shader check passes, so a missing shader simply retries
            // on the next frame.
            stateEntity = entityManager.CreateEntity();
            entityManager.AddComponentData(stateEntity, new PlantFxState
            {
                Materials = new[]
                {
                    MakeMaterial(shader, new Color(teamA.x, teamA.y, teamA.z)),    // 0: Team A tint
                    MakeMaterial(shader, new Color(teamB.x, teamB.y, teamB.z)),    // 1: Team B tint
                    MakeMaterial(shader, new Color(0.3f, 1.4f, 0.4f)),             // 2: vine, writhing green-white
                    MakeMaterial(shader, new Color(0.7f, 1.5f, 0.1f)),             // 3: poison fume
                    MakeMaterial(shader, new Color(1.2f, 1.6f, 1.8f)),             // 4: gale streak
                },
                Meshes = new[] { BuildCube(), BuildSpike() },
            });
            built = true;
        }

        var fx = entityManager.GetComponentData<PlantFxState>(stateEntity);
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        float time = (float)state.WorldUnmanaged.Time.ElapsedTime;
        // Only Parts is reset here; Particles carry over and are removed solely when their Life
        // runs out.
        fx.Parts.Clear();

        SpawnWind(ref state, fx);
        DrawStatusEffects(ref state, fx, dt, time);
        DrawPullVines(ref state, fx, time);
        // This runs last, so particles spawned earlier this frame are aged by dt and drawn in the
        // same frame.
        UpdateParticles(fx, dt);

        // The pool grows to the largest part count seen so far and never shrinks.
        if (fx.Pool.Count < fx.Parts.Count) GrowPool(entityManager, fx, fx.Parts.Count);
        for (int i = 0; i < fx.Parts.Count; i++)
        {
            var part = fx.Parts[i];
            var entity = fx.Pool[i];
            entityManager.SetComponentData(entity, MaterialMeshInfo.FromRenderMeshArrayIndices(part.Material, part.Mesh));
            // Scale stays 1 here; the real, non-uniform size comes from the PostTransformMatrix on
            // the next line.
            entityManager.SetComponentData(entity, LocalTransform.FromPositionRotationScale(part.Position, part.Rotation, 1f));
            entityManager.SetComponentData(entity, new PostTransformMatrix { Value = float4x4.Scale(part.Scale) });
        }
        // Spare entities are not destroyed but moved 1000 units down and scaled to zero, ready for
        // reuse.
        for (int i = fx.Parts.Count; i < fx.Pool.Count; i++)
        {
            entityManager.SetComponentData(fx.Pool[i], LocalTransform.FromPosition(0f, -1000f, 0f));
            entityManager.SetComponentData(fx.Pool[i], new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
        }
    }

    /// <summary>
    /// Any team other than A gets team B's material, and Other sends any team other than A to A.
    /// </summary>
    static int TeamMaterial(TeamID team) => team == TeamID.A ? MatTeamA : MatTeamB;
    static TeamID Other(TeamID team) => team == TeamID.A ? TeamID.B : TeamID.A;

    // --- Status FX ---
    void DrawStatusEffects(ref SystemState state, PlantFxState fx, float dt, float time)
    {
        foreach (var (transform, team, buffer, entity) in
                 SystemAPI.Query<RefRO<LocalTransform>, RefRO<UnitTeam>, DynamicBuffer<ActiveStatusEffect>>().WithEntityAccess())
        {
            bool rooted = false, poisoned = false;
            for (int i = 0; i < buffer.Length; i++)
            {
                // Entries with no time left still sit in the buffer but are ignored.
                if (buffer[i].TimeRemaining.Raw <= 0) continue;
                if (buffer[i].Type == StatusEffectType.Rooted) rooted = true;
                else if (buffer[i].Type == StatusEffectType.Poison) poisoned = true;
            }
            if (!rooted && !poisoned) continue;

            float3 pos = transform.ValueRO.Position;
            int team2 = TeamMaterial(Other(team.ValueRO.Id)); // The opposing team's colour.
            // The phase is stable per entity: for example, index 20 gives 20 % 17 = 3, so 1.11
            // radians, which keeps neighbouring units from twitching in step.
            float phase = (entity.Index % 17) * 0.37f;

            if (rooted)
            {
                for (int v = 0; v < 7; v++) // Thin tilted spikes in a ring around the snared, with a slight idle twitch in height.
                {
                    // Seven steps of 0.8975979 add up to about 6.28 radians, one full turn, so the
                    // spikes are spread evenly around the ring.
                    float a = v * 0.8975979f + phase;
                    float2 dir = new float2(math.cos(a), math.sin(a));
                    // lean points back toward the unit, and rotating about up × lean by a positive
                    // angle tips each spike's tip inward by 22 degrees.
                    var lean = new float3(-dir.x, 0f, -dir.y);
                    // The base height runs from 0.55 to 0.8, and the twitch factor swings between
                    // 0.84 and 1.0 at 5 radians per second.
                    float height = (0.55f + 0.25f * math.frac(v * 0.37f + phase)) * (0.92f + 0.08f * math.sin(time * 5f + v));
                    var rotation = quaternion.AxisAngle(math.normalize(math.cross(math.up(), lean)), math.radians(22f));
                    fx.Parts.Add(new Part
                    {
                        Position = new float3(pos.x + dir.x * 0.55f, 0.04f, pos.z + dir.y * 0.55f),
                        Rotation = rotation,
                        Scale = new float3(0.16f, height, 0.16f),
                        Material = team2,
                        Mesh = MeshSpike,
                    });
                }
            }
            // Spawn chance per frame is dt × 7: at dt 0.0167 that is about 0.117, roughly seven
            // puffs a second, and at most one per unit per frame.
            if (poisoned && fx.Particles.Count < MaxParticles && UnityEngine.Random.value < dt * 7f)
            {
                // A puff starts at rest 0.9 above the unit, within ±0.3 sideways; Gravity 9 then
                // pulls it downward, and Length 0 marks it as a poison cube.
                fx.Particles.Add(new Particle
                {
                    Position = pos + new float3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.9f, UnityEngine.Random.Range(-0.3f, 0.3f)),
                    Velocity = new float3(0f, 0f, 0f),
                    Life = 0.55f,
                    Total = 0.55f,
                    Width = 0.09f,
                    Length = 0f,
                    Gravity = 9f,
                    Material = MatPoison,
                });
            }
        }
    }

    /// A point along the vine arc: straight lerp, plus a sine wriggle that is exactly zero at both ends, so the vine meets its
    /// endpoints, plus a smaller vertical wave.
    static float3 VinePoint(float3 from, float3 to, float3 sideways, float t, float time, float phase)
    {
        // weight is 0 at both ends and 1 at t = 0.5, so the midpoint can swing up to 0.25 sideways
        // and 0.12 vertically.
        float weight = math.sin(math.PI * t);
        float wriggle = math.sin(time * 14f + t * 12f + phase);
        float bob = math.cos(time * 10f + t * 9f + phase);
        return math.lerp(from, to, t) + sideways * (wriggle * 0.25f * weight) + new float3(0f, bob * 0.12f * weight, 0f);
    }

    // --- Pull vines ---
    /// A writhing vine from each puller to every unit it is dragging in (a forced move of kind Pull with time left): a chain
    /// of thin vine cubes laid between points along <see cref="VinePoint"/>, thinning toward the victim.
    void DrawPullVines(ref SystemState state, PlantFxState fx, float time)
    {
        // Ten segments give eleven points along the vine and at most ten cubes.
        const int Segments = 10;
        // This read-only lookup reads the puller's transform while the query walks the pulled
        // units.
        var transforms = SystemAPI.GetComponentLookup<LocalTransform>(true);
        foreach (var (forced, transform, entity) in
                 SystemAPI.Query<RefRO<ForcedMove>, RefRO<LocalTransform>>().WithEntityAccess())
        {
            var move = forced.ValueRO;
            // The query runs over pulled units: entity is the victim, and Source is the one
            // pulling.
            if (move.Kind != ForcedMoveKind.Pull || move.Remaining.Raw <= 0) continue;
            // A puller that has died (or never had a body) leaves nothing to draw from.
            if (move.Source == Entity.Null || !transforms.HasComponent(move.Source)) continue;

            float3 from = transforms[move.Source].Position + new float3(0f, 0.5f, 0f);
            float3 to = transform.ValueRO.Position + new float3(0f, 0.5f, 0f);
            float3 line = to - from;
            // Ends closer than 0.01 are skipped, because the sideways vector and segment rotations
            // would have no defined direction there.
            if (math.lengthsq(line) < 1e-4f) continue;
            // Sideways is horizontal and square to the vine, falling back to +X when it runs straight up.
            float3 sideways = math.normalizesafe(math.cross(math.up(), line), new float3(1f, 0f, 0f));
            float phase = (entity.Index % 13) * 0.53f;

            float3 previous = VinePoint(from, to, sideways, 0f, time, phase);
            for (int i = 1; i <= Segments; i++)
            {
                float t = (float)i / Segments;
                float3 point = VinePoint(from, to, sideways, t, time, phase);
                float3 span = point - previous;
                float length = math.length(span);
                // Zero-length spans are skipped so LookRotationSafe never receives a zero vector.
                if (length > 1e-4f)
                {
                    // The cube is centred, so each piece sits halfway between its two points.
                    float width = math.lerp(0.09f, 0.04f, t);
                    fx.Parts.Add(new Part
                    {
                        Position = (previous + point) * 0.5f,
                        Rotation = quaternion.LookRotationSafe(span, math.up()),
                        Scale = new float3(width, width, length),
                        Material = MatVine,
                        Mesh = MeshCube,
                    });
                }
                previous = point;
            }
        }
    }

    // --- Wind ---
    void SpawnWind(ref SystemState state, PlantFxState fx)
    {
        if (!SystemAPI.HasSingleton<WindGustEvent>()) return;
        // The buffer is consumed: it is cleared after spawning, so each gust produces streaks only
        // once.
        var wind = SystemAPI.GetSingletonBuffer<WindGustEvent>();
        if (wind.Length == 0) return;
        foreach (var burst in wind)
        {
            // atan2(x, z) measures from +Z toward +X, which matches sin and cos below, so a =
            // azimuth reproduces the gust's horizontal heading.
            float azimuth = math.atan2(burst.Direction.x, burst.Direction.z);
            // The arc is capped at 360 degrees and halved; for example, 90 degrees gives a spread
            // of ±0.785 radians.
            float half = math.radians(math.min(burst.AngleDegrees, 360f)) * 0.5f;
            // Each gust adds up to 26 streaks and stops early when the particle cap is reached.
            for (int i = 0; i < 26 && fx.Particles.Count < MaxParticles; i++)
            {
                // Streaks from 0.8 out to the gale's range, fast enough to cross it before dying.
                float a = azimuth + UnityEngine.Random.Range(-half, half);
                var direction = new float3(math.sin(a), 0f, math.cos(a));
                // For example, Range 4 gives a base speed of 8, so 5.6 to 8.8, which covers 2.8 to
                // 4.4 units in the 0.5 s life.
                float speed = burst.Range / 0.5f * UnityEngine.Random.Range(0.7f, 1.1f);
                fx.Particles.Add(new Particle
                {
                    Position = burst.Origin + direction * 0.8f + new float3(0f, UnityEngine.Random.Range(0.3f, 1.5f), 0f),
                    Velocity = direction * speed,
                    Life = 0.5f,
                    Total = 0.5f,
                    Width = 0.05f,
                    Length = UnityEngine.Random.Range(0.7f, 1.3f),
                    Gravity = 0f,
                    Material = MatWind,
                });
            }
        }
        wind.Clear();
    }

    static void UpdateParticles(PlantFxState fx, float dt)
    {
        // Walking backwards lets RemoveAt delete entries without skipping the one after.
        for (int i = fx.Particles.Count - 1; i >= 0; i--)
        {
            var particle = fx.Particles[i];
            particle.Life -= dt;
            if (particle.Life <= 0f) { fx.Particles.RemoveAt(i); continue; }
            particle.Velocity.y -= particle.Gravity * dt;
            particle.Position += particle.Velocity * dt;
            // Particle is a struct copy, so the updated value has to be written back into the
            // list.
            fx.Particles[i] = particle;

            // life01 falls from 1 toward 0; for example, a streak of Length 1 at half life is
            // drawn 0.5 long.
            float life01 = particle.Life / particle.Total;
            if (particle.Length > 0f) // Wind: a cube stretched along its travel, shortening with life.
            {
                // A zero velocity falls back to +Z so the rotation stays defined.
                float3 direction = math.normalizesafe(particle.Velocity, new float3(0f, 0f, 1f));
                fx.Parts.Add(new Part
                {
                    Position = particle.Position,
                    Rotation = quaternion.LookRotationSafe(direction, math.up()),
                    Scale = new float3(particle.Width, particle.Width, particle.Length * life01),
                    Material = particle.Material,
                    Mesh = MeshCube,
                });
            }
            else // Poison fumes: cubes shrinking as they spend their life.
            {
                fx.Parts.Add(new Part
                {
                    Position = particle.Position,
                    Rotation = quaternion.identity,
                    Scale = new float3(particle.Width * life01, particle.Width * 1.6f * life01, particle.Width * life01),
                    Material = particle.Material,
                    Mesh = MeshCube,
                });
            }
        }
    }

    // --- Pool & meshes (pooled entities sharing the cube/spike meshes, sized through PostTransformMatrix) ---
    static void GrowPool(EntityManager em, PlantFxState fx, int needed)
    {
        // Shadows are neither cast nor received, layer 0 is used, the mask covers all rendering
        // layers, and light probes are off.
        var desc = new RenderMeshDescription(UnityEngine.Rendering.ShadowCastingMode.Off, false,
            MotionVectorGenerationMode.Camera, 0, uint.MaxValue, UnityEngine.Rendering.LightProbeUsage.Off, false);
        // Each growth wraps the same materials and meshes, so indices from MaterialMeshInfo mean
        // the same thing on every pooled entity.
        var renderMeshArray = new RenderMeshArray(fx.Materials, fx.Meshes);
        while (fx.Pool.Count < needed)
        {
            var entity = em.CreateEntity();
            // Material 0 and mesh 0 are placeholders that OnUpdate overwrites once the entity is
            // given a part.
            RenderMeshUtility.AddComponents(entity, em, in desc, renderMeshArray, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
            em.AddComponentData(entity, LocalTransform.FromPosition(0f, -1000f, 0f));
            em.AddComponentData(entity, new PostTransformMatrix { Value = float4x4.Scale(0f, 0f, 0f) });
            // LocalToWorld is added so the transform system can combine LocalTransform and
            // PostTransformMatrix into the final matrix.
            em.AddComponentData(entity, new LocalToWorld());
            fx.Pool.Add(entity);
        }
    }

    /// <summary>
    /// Culling is off so both faces draw, depth is not written, and render queue 3000 places these
    /// in the transparent queue; the colour values above 1 are passed through unchanged.
    /// </summary>
    static Material MakeMaterial(Shader shader, Color color)
    {
        var material = new Material(shader);
        material.SetColor("_BaseColor", color);
        material.SetFloat("_Cull", 0f);
        material.SetFloat("_ZWrite", 0f);
        material.SetFloat("_ZTest", 8f); // Always
        material.renderQueue = 3000;
        return material;
    }

    static Mesh BuildCube()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // A unit cube: bottom, top and the four sides.
        var a = new Vector3(-0.5f, -0.5f, -0.5f);
        var b = new Vector3(0.5f, -0.5f, -0.5f);
        var c = new Vector3(0.5f, -0.5f, 0.5f);
        var d = new Vector3(-0.5f, -0.5f, 0.5f);
        var topA = new Vector3(-0.5f, 0.5f, -0.5f);
        var topB = new Vector3(0.5f, 0.5f, -0.5f);
        var topC = new Vector3(0.5f, 0.5f, 0.5f);
        var topD = new Vector3(-0.5f, 0.5f, 0.5f);
        // Each face gets four vertices of its own, 24 in total with 36 indices, so
        // RecalculateNormals gives flat per-face normals.
        AddQuad(vertices, triangles, a, b, c, d);
        AddQuad(vertices, triangles, topD, topC, topB, topA);
        AddQuad(vertices, triangles, topA, topB, b, a);
        AddQuad(vertices, triangles, topC, topD, d, c);
        AddQuad(vertices, triangles, topD, topA, a, d);
        AddQuad(vertices, triangles, topB, topC, c, b);
        var mesh = new Mesh { name = "PlantFxCube" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static Mesh BuildSpike()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // The result is a four-sided pyramid with a 1×1 base at y = 0, its apex at height 1 and no
        // bottom face. Because the pivot is at the base, Y scale grows the spike upward from the
        // ground.
        var a = new Vector3(-0.5f, 0f, -0.5f);
        var b = new Vector3(0.5f, 0f, -0.5f);
        var c = new Vector3(0.5f, 0f, 0.5f);
        var d = new Vector3(-0.5f, 0f, 0.5f);
        var top = new Vector3(0f, 1f, 0f);
        AddTri(vertices, triangles, a, b, top);
        AddTri(vertices, triangles, b, c, top);
        AddTri(vertices, triangles, c, d, top);
        AddTri(vertices, triangles, d, a, top);
        var mesh = new Mesh { name = "PlantFxSpike" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static void AddTri(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c)
    {
        // Offsetting by the current count makes these indices point at the vertices just added
        // rather than earlier ones.
        int start = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(c);
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
    }

    static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int start = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
        // The quad is split along its a–c diagonal into two triangles with the same winding.
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }
}
