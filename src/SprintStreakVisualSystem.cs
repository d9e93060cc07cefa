using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Rendering;
using UnityEngine;

public partial struct SprintStreakVisualSystem : ISystem
{
    /// <summary>Seconds between spawned streak segments during an active sprint. ~25/sec.</summary>
    private const float SpawnIntervalSeconds = 0.04f;
    /// <summary>How long a spawned streak lives before it is destroyed.</summary>
    private const float LifetimeSeconds = 0.3f;
    /// <summary>Streak mesh extent along -Z (backward) in meters. One visible segment.</summary>
    private const float StreakLength = 1.8f;
    /// <summary>One-sided width of each cross-plane so the two together read as a star burst from behind.</summary>
    private const float StreakHalfWidth = 0.08f;
    /// <summary>Lift off the ground in world Y.</summary>
    private const float HeightOffset = 0.4f;

    /// <summary>
    /// Holds the shared render data; created once on the first update where the unlit shader is
    /// present.
    /// </summary>
    private Entity renderDataEntity;
    private bool built;
    private float lastSpawnTime;

    public void OnUpdate(ref SystemState state)
    {
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>())
            return;

        EntityManager entityManager = state.EntityManager;

        // Build runs once; if the shader is missing, built stays false and the check repeats every
        // frame, logging each time.
        if (!built)
        {
            Shader unlit = SystemAPI.GetSingleton<FlyingBeaconConfig>().UnlitShader.Value;
            if (unlit == null)
            {
                Debug.LogError("[SprintStreakVisualSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- sprint streaks will not render until that's fixed.");
                return;
            }

            renderDataEntity = entityManager.CreateEntity();
            entityManager.AddComponentData(renderDataEntity, new SprintStreakRenderData
            {
                RenderMeshArray = BuildRenderMeshArray(unlit)
            });
            built = true;
        }

        // Ticking before spawning means segments spawned this frame are not aged until the next
        // update.
        TickLifetimes(ref state, entityManager);
        SpawnSegments(ref state, entityManager);
    }

    /// <summary>Ages each live streak, shrinks its scale toward zero so it visibly collapses, and
    /// destroys it once its lifetime has run out.</summary>
    private void TickLifetimes(ref SystemState state, EntityManager entityManager)
    {
        float dt = state.WorldUnmanaged.Time.DeltaTime;

        // Collect finished entities first so we can destroy after the iteration rather than
        // mid-foreach -- structural changes during iteration invalidate the enumerator.
        NativeList<Entity> finished = new NativeList<Entity>(Allocator.Temp);

        foreach (var (lifetime, transform, entity) in
                 SystemAPI.Query<RefRW<StreakLifetime>, RefRW<LocalTransform>>()
                     .WithEntityAccess())
        {
            // Total must be nonzero for the scale division below; Remaining counts down from
            // Total.
            lifetime.ValueRW.Remaining -= dt;

            // A streak whose Remaining reaches zero or below is destroyed rather than given a zero
            // or negative scale.
            if (lifetime.ValueRO.Remaining <= 0f)
            {
                finished.Add(entity);
                continue;
            }

            // Uniform scale shrink: applied to all three axes so the star burst keeps its
            // perpendicular symmetry as it collapses into a dot.
            transform.ValueRW.Scale = lifetime.ValueRO.Remaining / lifetime.ValueRO.Total;
        }

        foreach (Entity e in finished)
            entityManager.DestroyEntity(e);

        finished.Dispose();
    }

    /// <summary>Every <see cref="SpawnIntervalSeconds"/>, lays one streak behind each unit whose
    /// engage sprint is active, lifted <see cref="HeightOffset"/> off the ground, facing the way the
    /// unit faces (the mesh runs backwards from its pivot) and in its team's material.</summary>
    private void SpawnSegments(ref SystemState state, EntityManager entityManager)
    {
        float time = (float)state.WorldUnmanaged.Time.ElapsedTime;
        // A clock that went backwards (a new world or a restarted match) restarts the cadence.
        if (time < lastSpawnTime)
            lastSpawnTime = time - SpawnIntervalSeconds;
        if (time - lastSpawnTime < SpawnIntervalSeconds)
            return;
        lastSpawnTime = time;

        NativeList<StreakSpawn> spawns = new NativeList<StreakSpawn>(Allocator.Temp);
        foreach (var (ability, abilityState, transform, team) in
                 SystemAPI.Query<RefRO<UnitAbility>, RefRO<AbilityState>, RefRO<LocalTransform>, RefRO<UnitTeam>>())
        {
            if (ability.ValueRO.Type != AbilityType.EngageSprint || abilityState.ValueRO.ActiveRemaining.Raw <= 0)
                continue;

            spawns.Add(new StreakSpawn
            {
                Position = transform.ValueRO.Position + new float3(0f, HeightOffset, 0f),
                Rotation = transform.ValueRO.Rotation,
                TeamIndex = team.ValueRO.Id == TeamID.A ? 0 : 1,
            });
        }

        if (spawns.Length > 0)
        {
            RenderMeshArray array = entityManager.GetComponentData<SprintStreakRenderData>(renderDataEntity).RenderMeshArray;
            var desc = new RenderMeshDescription(UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows: false);
            for (int i = 0; i < spawns.Length; i++)
            {
                StreakSpawn spawn = spawns[i];
                Entity streak = entityManager.CreateEntity();
                RenderMeshUtility.AddComponents(streak, entityManager, in desc, array,
                    MaterialMeshInfo.FromRenderMeshArrayIndices(spawn.TeamIndex, 0));
                entityManager.AddComponentData(streak, LocalTransform.FromPositionRotationScale(spawn.Position, spawn.Rotation, 1f));
                entityManager.AddComponentData(streak, new LocalToWorld());
                entityManager.AddComponentData(streak, new StreakLifetime { Remaining = LifetimeSeconds, Total = LifetimeSeconds });
            }
        }

        spawns.Dispose();
    }

    /// <summary>Two thin quads crossed in a plus (+) shape, extending along -Z from the origin.</summary>
    private RenderMeshArray BuildRenderMeshArray(Shader shader)
    {
        float hw = StreakHalfWidth;
        float len = StreakLength;

        // The pivot is the origin edge, so shrinking pulls the streak toward its spawn point
        // rather than its middle.
        var vertices = new System.Collections.Generic.List<Vector3>
        {
            // Quad 1: spans X and Z. Pivot at the origin edge, normal along +Y.
            new Vector3(-hw, 0f, 0f),    // 0: origin, one side in X
            new Vector3( hw, 0f, 0f),    // 1: origin, other side in X
            new Vector3( hw, 0f, -len),  // 2: far end, other side in X
            new Vector3(-hw, 0f, -len),  // 3: far end, one side in X

            // Quad 2: spans Y and Z. Same pivot at the origin edge.
            new Vector3(0f, -hw, 0f),
            new Vector3(0f,  hw, 0f),
            new Vector3(0f,  hw, -len),
            new Vector3(0f, -hw, -len),
        };

        var triangles = new System.Collections.Generic.List<int>
        {
            // Quad 1
            0, 1, 2,
            0, 2, 3,
            // Quad 2
            4, 5, 6,
            4, 6, 7,
        };

        var mesh = new Mesh { name = "SprintStreak" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        // Normals are recalculated from the triangle winding; back faces stay visible through the
        // disabled culling.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        // Two materials: index 0 = Team A, index 1 = Team B. The team color is baked per material.
        var materialArray = new Material[]
        {
            MakeMaterial(shader, TeamGlowColors.Get(TeamID.A)),
            MakeMaterial(shader, TeamGlowColors.Get(TeamID.B)),
        };

        return new RenderMeshArray(materialArray, new[] { mesh });
    }

    private static Material MakeMaterial(Shader shader, float4 glow)
    {
        Material m = new Material(shader);
        // Alpha is forced to 1, so any alpha in the glow value is dropped.
        m.SetColor("_BaseColor", new Color(glow.x, glow.y, glow.z, 1f));
        // Double-sided so the star burst still reads when the camera angles across a thin axis.
        m.SetFloat("_Cull", 0f);
        return m;
    }

    private struct StreakSpawn
    {
        public float3 Position;
        public quaternion Rotation;
        public int TeamIndex;
    }
}
