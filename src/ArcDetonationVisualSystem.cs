/*
 * Spawns short-lived, shrinking sphere entities at the positions in the ArcDetonationEvent
 * singleton buffer, and removes them when their timers run out. On its first usable update it
 * builds one sphere mesh and material from the configured shader and stores them on a dedicated
 * entity, which every later spawn reads. Each update ages and rescales existing spheres before
 * spawning new ones, so a sphere created this frame keeps its full radius until the next update.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

public partial struct ArcDetonationVisualSystem : ISystem
{
    /// <summary>
    /// Channel values above 1.0 make this an over-bright color.
    /// </summary>
    private static readonly Color SphereColor = new Color(4f, 3.2f, 0.6f, 1f);
    /// <summary>
    /// Every sphere shrinks from its start radius to zero over this many seconds.
    /// </summary>
    private const float LifetimeSeconds = 0.4f;

    /// <summary>
    /// Holds the shared RenderMeshArray, and is valid only once built is true.
    /// </summary>
    private Entity renderDataEntity;
    private bool built;

    public void OnUpdate(ref SystemState state)
    {
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>())
            return;

        var em = state.EntityManager;
        if (!built)
        {
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            var shader = config.UnlitShader.Value;
            // Because built stays false here, the build is retried, and the error logged again, on
            // every update until a shader is assigned.
            if (shader == null)
            {
                Debug.LogError("[ArcDetonationVisualSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- detonation spheres will not render until that's fixed.");
                return;
            }

            var renderMeshArray = BuildRenderMeshArray(shader);
            renderDataEntity = em.CreateEntity();
            em.AddComponentData(renderDataEntity, new ArcDetonationRenderData
            {
                RenderMeshArray = renderMeshArray
            });
            built = true;
        }

        TickLifetimes(ref state, em);
        SpawnFromEvents(ref state, em);
    }

    /// <summary>
    /// Scale shrinks linearly as StartRadius * Remaining / Total; for example, radius 2 with 0.1 of
    /// 0.4 s left gives scale 0.5.
    /// </summary>
    private void TickLifetimes(ref SystemState state, EntityManager em)
    {
        float dt = state.WorldUnmanaged.Time.DeltaTime;
        // Entities are destroyed after the loop because destroying them is a structural change,
        // which is not allowed while iterating the query.
        var toDestroy = new NativeList<Entity>(Allocator.Temp);

        foreach (var (lifetime, xform, entity) in SystemAPI
                     .Query<RefRW<DetonationLifetime>, RefRW<LocalTransform>>()
                     .WithEntityAccess())
        {
            lifetime.ValueRW.Remaining -= dt;
            if (lifetime.ValueRO.Remaining <= 0)
            {
                toDestroy.Add(entity);
                continue;
            }

            float t = lifetime.ValueRO.Remaining / lifetime.ValueRO.Total;
            xform.ValueRW.Scale = lifetime.ValueRO.StartRadius * t;
        }

        foreach (var entity in toDestroy)
            em.DestroyEntity(entity);

        toDestroy.Dispose();
    }

    private void SpawnFromEvents(ref SystemState state, EntityManager em)
    {
        if (!SystemAPI.HasSingleton<ArcDetonationEvent>())
            return;

        var events = SystemAPI.GetSingletonBuffer<ArcDetonationEvent>();
        if (events.Length == 0)
            return;

        var renderMeshArray = em.GetComponentData<ArcDetonationRenderData>(renderDataEntity).RenderMeshArray;
        // The events are copied out first because creating entities in SpawnSphere is a structural
        // change that invalidates the buffer handle.
        var pending = events.ToNativeArray(Allocator.Temp);
        foreach (var evt in pending)
            SpawnSphere(em, evt.WorldPos, evt.Radius, renderMeshArray);
        pending.Dispose();

        // The buffer is fetched again for the same reason, then cleared so the same events do not
        // spawn spheres again on the next update.
        SystemAPI.GetSingletonBuffer<ArcDetonationEvent>().Clear();
    }

    private void SpawnSphere(EntityManager em, float3 worldPos, float radius, RenderMeshArray renderMeshArray)
    {
        var entity = em.CreateEntity();
        var renderMeshDescription = new RenderMeshDescription(
            shadowCastingMode: UnityEngine.Rendering.ShadowCastingMode.Off,
            receiveShadows: false);
        RenderMeshUtility.AddComponents(
            entity,
            em,
            renderMeshDescription,
            renderMeshArray,
            MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));

        var xform = LocalTransform.FromPosition(worldPos);
        // The mesh has radius 1, so Scale equals the sphere's world radius.
        xform.Scale = radius;
        em.AddComponentData(entity, xform);
        // Left at its default value; the transform systems fill it from LocalTransform.
        em.AddComponentData(entity, new LocalToWorld());
        em.AddComponentData(entity, new DetonationLifetime
        {
            Remaining = LifetimeSeconds,
            Total = LifetimeSeconds,
            StartRadius = radius
        });
    }

    private RenderMeshArray BuildRenderMeshArray(Shader shader)
    {
        // Unit-radius UV sphere (lat/long grid) -- scaled per-entity by DetonationLifetime.
        const int latSegments = 6;
        const int longSegments = 10;
        var vertices = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();

        // Seven latitude rows of eleven vertices give 77 vertices; the last column repeats the
        // first at phi = 2π, and each pole row collapses to a single point.
        for (int lat = 0; lat <= latSegments; lat++)
        {
            float theta = lat / (float)latSegments * Mathf.PI;
            float sinTheta = Mathf.Sin(theta);
            float cosTheta = Mathf.Cos(theta);
            for (int lon = 0; lon <= longSegments; lon++)
            {
                float phi = lon / (float)longSegments * Mathf.PI * 2f;
                vertices.Add(new Vector3(sinTheta * Mathf.Cos(phi), cosTheta, sinTheta * Mathf.Sin(phi)));
            }
        }

        int stride = longSegments + 1;
        for (int lat = 0; lat < latSegments; lat++)
        {
            for (int lon = 0; lon < longSegments; lon++)
            {
                // Each grid cell becomes two triangles; for example, lat 0, lon 0 gives first 0
                // and second 11, so the triangles are (0,11,1) and (1,11,12), for 360 indices in
                // all.
                int first = lat * stride + lon;
                int second = first + stride;

                triangles.Add(first);
                triangles.Add(second);
                triangles.Add(first + 1);
                triangles.Add(first + 1);
                triangles.Add(second);
                triangles.Add(second + 1);
            }
        }

        var mesh = new Mesh { name = "ArcDetonationSphere" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        var material = new Material(shader);
        material.SetColor("_BaseColor", SphereColor);
        // Cull 0 turns off face culling, ZWrite off and ZTest Always draw the sphere over
        // everything, and queue 3000 places it with transparent geometry, provided the shader
        // reads these properties.
        material.SetFloat("_Cull", 0f);
        material.SetFloat("_ZWrite", 0f);
        material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
        material.renderQueue = 3000;

        return new RenderMeshArray(new[] { material }, new[] { mesh });
    }
}
