/*
 * Turns queued death events into short-lived cube fragments and animates them until they shrink
 * away. State kept across updates is the prefab entity, a flag saying it exists, and a counter
 * that varies random seeds. Each update builds that prefab first if needed, spawns fragments from
 * the front of the DeathEvent buffer, and removes only the events it consumed, so the rest wait
 * for later frames. It then schedules StepJob on all DebrisCube entities, whose destructions are
 * played back by the end-of-simulation command buffer.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

// Blow-up on death. Two halves:
//
//   DeathDebrisSystem   — main thread. Builds the debris prefab once, then drains the
//                         DeathEvent queue into DebrisCube fragments, bounded by the
//                         live-fragment and per-frame budgets.
//   StepJob (IJobEntity) — integrates every DebrisCube (gravity, ground bounce, friction,
//                         spin), sinks it into the ground and destroys it at the end of its life.
[UpdateInGroup(typeof(Unity.Entities.SimulationSystemGroup))]
public partial struct DeathDebrisSystem : ISystem
{
    /// <summary>
    /// MaxSpawnPerFrame is checked before each event, so the last event of a frame can push the
    /// total up to 27 fragments past it.
    /// </summary>
    const int MaxLive = 6000;
    const int MaxSpawnPerFrame = 2000;
    const int MinPerDeath = 3;
    public const int MaxQueued = 4096;
    /// <summary>
    /// Together with DissolveSeconds this gives each fragment a lifetime of 3 seconds.
    /// </summary>
    const float SettleSeconds = 2f;  // airborne
    const float DissolveSeconds = 1f;  // of sinking into the ground
    const float Gravity = 18f;
    const float Restitution = 0.32f;
    const float Friction = 5f;
    /// <summary>
    /// At full sink the floor is 0.5 - 1.4 = -0.9 sizes, so the cube's centre ends below the ground
    /// while its scale reaches zero.
    /// </summary>
    const float SinkDepthInSizes = 1.4f;

    Entity prefab;
    bool built;
    uint spawnCounter;

    public void OnUpdate(ref SystemState state)
    {
        // Returning here also skips scheduling StepJob, so existing fragments are not stepped
        // while the DeathEvent singleton is absent.
        if (!SystemAPI.HasSingleton<DeathEvent>())
        {
            return;
        }
        var em = state.EntityManager;
        var queue = SystemAPI.GetSingletonBuffer<DeathEvent>();
        // No graphics device: nothing can be drawn, so the queue is dropped.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            queue.Clear();
            return;
        }
        if (!built)
        {
            // Without the config the queue is kept, so events wait until it appears; a null shader
            // instead clears them, and built stays false so the build is retried.
            if (!SystemAPI.HasSingleton<FlyingBeaconConfig>())
            {
                return;
            }
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            var gpuShader = config.UnlitShader.Value;
            if (gpuShader == null)
            {
                queue.Clear();
                return;
            }
            BuildPrefab(em, gpuShader);
            built = true;
            // BuildPrefab makes structural changes, which invalidate the earlier buffer handle, so
            // it is fetched again.
            queue = SystemAPI.GetSingletonBuffer<DeathEvent>();
        }

        var debrisQuery = SystemAPI.QueryBuilder().WithAll<DebrisCube>().Build();
        int live = debrisQuery.CalculateEntityCount();
        if (queue.Length > 0)
        {
            // Instantiation is a structural change too, so the events are copied to a temporary
            // array before spawning.
            var events = queue.ToNativeArray(Allocator.Temp);
            live = SpawnFromEvents(em, events, live, out int handled);
            events.Dispose();
            queue = SystemAPI.GetSingletonBuffer<DeathEvent>();
            // Only the consumed prefix is removed; the min guards against the buffer being shorter
            // than the count.
            queue.RemoveRange(0, math.min(handled, queue.Length));
        }

        // Clamping means a long frame advances fragments by at most 50 ms of motion.
        float dt = math.min(state.WorldUnmanaged.Time.DeltaTime, 0.05f);
        var ecbSingleton = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>();
        var ecb = ecbSingleton.CreateCommandBuffer(state.WorldUnmanaged);
        state.Dependency = new StepJob { Dt = dt, Ecb = ecb.AsParallelWriter() }
            .ScheduleParallel(state.Dependency);
    }

    private int SpawnFromEvents(EntityManager em, NativeArray<DeathEvent> events, int live, out int handled)
    {
        handled = 0;
        // With no room left, every event is reported handled, so the whole queue is dropped.
        int budget = MaxLive - live;
        if (budget <= 0)
        {
            handled = events.Length;
            return live;
        }
        // Example: live 5000 leaves a budget of 1000; 40 events get 25 each, while 1000 events get
        // 1, raised to 3.
        int perEvent = math.max(MinPerDeath, budget / math.max(1, events.Length));
        int spawnedThisFrame = 0;
        int index = 0;
        var fragments = new NativeArray<Entity>(64, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
        spawnCounter++;
        // Mixing the frame count with the call counter gives each call its own seed; the max keeps
        // the seed nonzero, which Unity.Mathematics.Random requires.
        uint seedBase = (uint)UnityEngine.Time.frameCount * 0x9E3779B1u + spawnCounter;
        var rnd = new Unity.Mathematics.Random(math.max(1u, seedBase));
        // The loop stops at the first exhausted limit, so index ends as the number of events
        // consumed.
        for (; index < events.Length && spawnedThisFrame < MaxSpawnPerFrame && live < MaxLive; index++)
        {
            var e = events[index];
            // Example: radius 0.5 gives 13.75, so 13 + 6 = 19; radius 1 gives 61, clamped to 28;
            // radius 0 gives 6.
            int want = math.clamp((int)(e.Radius * e.Radius * 55f) + 6, 6, 28);
            if (e.Kind == HitKind.Wipe)
            {
                // A wipe throws far fewer fragments.
                want = math.max(3, want / 2);
            }
            // Caps the count by the per-event share, the 64-entry scratch array and the remaining
            // live room.
            int count = math.min(math.min(want, perEvent), math.min(64, MaxLive - live));
            if (count <= 0)
            {
                continue;
            }
            if (fragments.Length < count)
            {
                fragments.Dispose();
                fragments = new NativeArray<Entity>(count, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            }
            // The sub-array views the scratch array, and Instantiate fills it with the new
            // entities.
            var batch = fragments.GetSubArray(0, count);
            em.Instantiate(prefab, batch);
            // Example: radius 0.5 gives 0.16; each fragment then varies that by 0.7 to 1.3.
            float smoothWidth = math.clamp(e.Radius * Restitution, 0.07f, 0.26f);
            for (int f = 0; f < count; f++)
            {
                float theta = rnd.NextFloat(0f, 6.2831855f);
                // sqrt for uniform area sampling of the disc.
                float dist = math.sqrt(rnd.NextFloat()) * e.Radius * 0.9f;
                // Points are spread over 90% of the radius, at a height from 0.05 up to max(0.2,
                // Height).
                float3 rel = new float3(math.cos(theta) * dist, rnd.NextFloat(0.05f, math.max(0.2f, e.Height)), math.sin(theta) * dist);
                float size = smoothWidth * rnd.NextFloat(0.7f, 1.3f);
                // rnd is passed by ref so Launch advances the same sequence rather than repeating
                // values.
                Launch(e.Kind, e.Dir, rel, ref rnd, out float3 velocity, out float gravityScale);
                // Falls back to the up axis if the random vector is near zero.
                float3 spinAxis = math.normalizesafe(rnd.NextFloat3(-1f, 1f), new float3(0f, 1f, 0f));
                em.SetComponentData(batch[f], new LocalTransform
                {
                    Position = e.Position + rel,
                    Rotation = rnd.NextQuaternionRotation(),
                    Scale = size,
                });
                em.SetComponentData(batch[f], new DebrisCube
                {
                    Velocity = velocity,
                    Spin = spinAxis * rnd.NextFloat(3f, 12f),
                    Age = 0f,
                    Size = size,
                    GravityScale = gravityScale,
                });
                em.SetComponentData(batch[f], MaterialMeshInfo.FromRenderMeshArrayIndices(PickMaterial(e, ref rnd), 0, 0));
            }
            live += count;
            spawnedThisFrame += count;
        }
        fragments.Dispose();
        handled = index;
        return live;
    }

    // 0 = base, 1 = team 0 tint, 2 = other team tint, 3 = wipe tint.
    private static int PickMaterial(DeathEvent e, ref Unity.Mathematics.Random rng)
    {
        // A wipe gets a tinted material 70% of the time, other kinds 50%.
        if (!(rng.NextFloat() < (e.Kind == HitKind.Wipe ? 0.7f : 0.5f)))
        {
            return 0;
        }
        if (e.Kind == HitKind.Wipe)
        {
            return 3;
        }
        return e.Team != 0 ? 2 : 1;
    }

    private static void Launch(HitKind kind, float2 dir, float3 rel, ref Unity.Mathematics.Random rng, out float3 velocity, out float gravityScale)
    {
        gravityScale = 1f;
        float3 forward = new float3(dir.x, 0f, dir.y);
        // A direction counts only if its length exceeds 0.1; without one, kinds other than Burn,
        // Poison and Wipe use the default radial burst.
        bool hasDir = math.lengthsq(forward) > 0.01f;
        float3 jitter = rng.NextFloat3(-1f, 1f);
        jitter.y = 0f;
        // Outward is the horizontal offset from the event centre, falling back to the random
        // horizontal jitter for a fragment at the centre.
        float3 outward = math.normalizesafe(new float3(rel.x, 0f, rel.z), jitter);
        if (!hasDir && kind != HitKind.Burn && kind != HitKind.Poison && kind != HitKind.Wipe)
        {
            kind = HitKind.Unknown;
        }
        switch (kind)
        {
            case HitKind.Direct:
                velocity = forward * rng.NextFloat(2.5f, 5f) + jitter * 0.8f + new float3(0f, rng.NextFloat(1.5f, 3.5f), 0f);
                return;
            case HitKind.Melee:
                velocity = forward * rng.NextFloat(1.5f, 3.2f) + jitter * 0.6f + new float3(0f, rng.NextFloat(1f, 2.5f), 0f);
                return;
            case HitKind.Projectile:
                velocity = forward * rng.NextFloat(3f, 6f) + jitter * 1f + new float3(0f, rng.NextFloat(1.5f, 4f), 0f);
                return;
            case HitKind.Bounce:
                velocity = forward * rng.NextFloat(2.5f, 5f) + jitter * 1.2f + new float3(0f, rng.NextFloat(2f, 4.5f), 0f);
                return;
            case HitKind.Blast:
                // Blast blends outward with forward, keeping outward if the blend cancels to zero.
                velocity = math.normalizesafe(outward + forward * 0.8f, outward) * rng.NextFloat(4f, 8f) + new float3(0f, rng.NextFloat(4f, 8f), 0f);
                return;
            case HitKind.Cone:
                velocity = forward * rng.NextFloat(4f, 8f) + jitter * 1.6f + new float3(0f, rng.NextFloat(0.5f, 2.5f), 0f);
                return;
            case HitKind.Line:
                velocity = forward * rng.NextFloat(6f, 11f) + jitter * 0.4f + new float3(0f, rng.NextFloat(0f, 1.5f), 0f);
                return;
            case HitKind.Burn:
            case HitKind.Poison:
                velocity = jitter * 0.5f + new float3(0f, rng.NextFloat(0.4f, 1.5f), 0f);
                return;
            case HitKind.Wipe:
                velocity = outward * rng.NextFloat(0.2f, 0.9f) + new float3(0f, rng.NextFloat(1.5f, 3.5f), 0f);
                // Low gravity lets wipe fragments drift up and hang before falling.
                gravityScale = 0.12f;
                return;
            default:
                velocity = outward * rng.NextFloat(1f, 3f) + new float3(0f, rng.NextFloat(2f, 4f), 0f);
                return;
        }
    }

    private void BuildPrefab(EntityManager em, Shader shader)
    {
        var mesh = BuildCubeMesh();
        // The order must match PickMaterial's indices 0 to 3; channel values above 1 give HDR
        // colours.
        var materials = new Material[]
        {
            MakeMaterial(shader, new Color(0.1f, 0.12f, 0.18f, 1f)),
            MakeMaterial(shader, new Color(2.8f, 0.2f, 0.16f, 1f)),
            MakeMaterial(shader, new Color(0f, 2f, 2.8f, 1f)),
            MakeMaterial(shader, new Color(1.6f, 2.8f, 3.4f, 1f)),
        };
        var renderMeshArray = new RenderMeshArray(materials, new Mesh[] { mesh }, null);
        prefab = em.CreateEntity();
        var desc = new RenderMeshDescription(
            UnityEngine.Rendering.ShadowCastingMode.Off,
            false,
            MotionVectorGenerationMode.Camera,
            0,
            uint.MaxValue,
            UnityEngine.Rendering.LightProbeUsage.Off,
            false,
            -1,
            0f);
        RenderMeshUtility.AddComponents(prefab, em, desc, renderMeshArray, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0, 0));
        em.AddComponentData(prefab, LocalTransform.FromPosition(float3.zero));
        em.AddComponentData(prefab, default(LocalToWorld));
        em.AddComponentData(prefab, new DebrisCube { GravityScale = 1f });
        // The Prefab tag keeps this entity out of default queries, so it is neither counted as
        // live nor stepped by StepJob.
        em.AddComponent<Prefab>(prefab);
    }

    static Material MakeMaterial(Shader shader, Color color)
    {
        var material = new Material(shader);
        material.SetColor("_BaseColor", color);
        return material;
    }

    static Mesh BuildCubeMesh()
    {
        var vertices = new List<Vector3>(8);
        // Bits 0, 1 and 2 of i pick x, y and z; for example i = 5 gives (0.5, -0.5, 0.5).
        for (int i = 0; i < 8; i++)
        {
            vertices.Add(new Vector3(
                (i & 1) == 0 ? -0.5f : 0.5f,
                (i & 2) == 0 ? -0.5f : 0.5f,
                (i & 4) == 0 ? -0.5f : 0.5f));
        }
        // Twelve triangles, two per face, over the 8 shared corners; no normals or UVs are set.
        var triangles = new List<int>
        {
            0, 2, 1, 1, 2, 3,
            4, 5, 6, 5, 7, 6,
            0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7,
            0, 4, 2, 2, 4, 6,
            1, 3, 5, 3, 7, 5,
        };
        var mesh = new Mesh { name = "DebrisCube" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    [BurstCompile]
    private partial struct StepJob : IJobEntity
    {
        public float Dt;
        public EntityCommandBuffer.ParallelWriter Ecb;

        void Execute([ChunkIndexInQuery] int chunkIndex, Entity entity, ref LocalTransform transform, ref DebrisCube cube)
        {
            cube.Age += Dt;
            float lifetime = SettleSeconds + DissolveSeconds;
            if (cube.Age >= lifetime)
            {
                Ecb.DestroyEntity(chunkIndex, entity);
                return;
            }
            // sink stays 0 for the first 2 seconds, then ramps to 1 over the dissolve second; age
            // 2.5 gives 0.5.
            float sink = math.saturate((cube.Age - SettleSeconds) / DissolveSeconds);
            // Example: size 0.2 at age 2.5 gives 0.1 - 0.5 * 0.2 * 1.4 = -0.04.
            float floorY = cube.Size * 0.5f - sink * cube.Size * SinkDepthInSizes;
            cube.Velocity.y -= Gravity * cube.GravityScale * Dt;
            float3 position = transform.Position + cube.Velocity * Dt;
            if (position.y < floorY)
            {
                position.y = floorY;
                if (cube.Velocity.y < 0f)
                {
                    // A downward hit bounces back at 32% speed.
                    cube.Velocity.y = -cube.Velocity.y * Restitution;
                }
                // Small rebounds are zeroed so a resting cube does not jitter on the floor.
                if (math.abs(cube.Velocity.y) < 0.6f)
                {
                    cube.Velocity.y = 0f;
                }
                // Example: dt 0.016 gives 0.92 per frame; with dt capped at 0.05 it never falls
                // below 0.75.
                float damping = math.max(0f, 1f - Friction * Dt);
                cube.Velocity.x *= damping;
                cube.Velocity.z *= damping;
                cube.Spin *= damping;
            }
            transform.Position = position;
            float spinRate = math.length(cube.Spin);
            if (spinRate > 0.001f)
            {
                // Pre-multiplying applies the spin in world space; normalizing limits accumulated
                // drift.
                transform.Rotation = math.normalize(math.mul(quaternion.AxisAngle(cube.Spin / spinRate, spinRate * Dt), transform.Rotation));
            }
            // Scale falls to zero as sink reaches 1, just before destruction.
            transform.Scale = cube.Size * (1f - sink);
        }
    }
}
