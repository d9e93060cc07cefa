/*
 * Draws health and shield bars for units as separate quad entities that follow their owners
 * without parenting. Each frame OnUpdate waits for the config singleton and a main camera. On the
 * first such frame it builds one shared mesh-and-material array and stores it on its own entity.
 * It then gives bars to units that lack them, and moves, turns and scales every existing bar. A
 * bar is removed once its owner is gone or dead.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Renders per-unit health/shield bars as quad entities (one dark track bar, one
/// overlaid fill bar whose X-scale is driven by current/max values).
/// Bars take the main camera's rotation every frame so they stay readable
/// from any RTS angle.
///
/// The RenderMeshArray is built in the first OnUpdate that finds both the config
/// singleton and a main camera, and is kept on a dedicated entity afterwards.
/// </summary>
public partial struct HealthBarVisualSystem : ISystem
{
    private const float BarWidth = 1f;
    private const float BarHeight = 0.14f;   // local-space units.
    private const float BarGap = 0.03f;
    private const float WorldHeightOffset = 1.5f;   // fallback for units without HealthBarHeight set.

    /// <summary>
    /// Holds the shared RenderMeshArray. It is only valid once built is true, which
    /// SpawnForNewUnits relies on when it reads the array.
    /// </summary>
    private Entity renderDataEntity;
    /// <summary>
    /// Stays false while the shader is missing, so the error is logged and the build is retried on
    /// every frame until a shader is assigned.
    /// </summary>
    private bool built;

    public void OnUpdate(ref SystemState state)
    {
        // Config entity must exist before any bar spawns.
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>()) return;

        // Bars face the main camera; wait until one exists.
        if (Camera.main == null) return;

        var em = state.EntityManager;

        if (!built)
        {
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            var shader = config.UnlitShader.Value;
            if (shader == null)
            {
                Debug.LogError("[HealthBarVisualSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- health bars will not render until that's fixed.");
                return;
            }

            var renderMeshArray = BuildRenderMeshArray(shader);

            renderDataEntity = em.CreateEntity();
            em.AddComponentData(renderDataEntity, new HealthBarRenderData { RenderMeshArray = renderMeshArray });

            built = true;
        }

        SpawnForNewUnits(ref state, em);
        UpdateExistingBars(ref state, em);
    }

    /// <summary>
    /// HasHealthBar is added before the bars are made, so the query skips this unit on later
    /// frames. Whether a shield bar exists is decided here once: a unit whose ShieldMax becomes
    /// positive later never gets one.
    /// </summary>
    private void SpawnForNewUnits(ref SystemState state, EntityManager em)
    {
        // Untargetable units never get health bars.
        var newUnits = SystemAPI.QueryBuilder()
            .WithAll<UnitHealth>()
            .WithNone<HasHealthBar, Untargetable>()
            .Build();

        // The query is copied to an array because the loop adds components, and those structural
        // changes would break a live query iteration.
        var entities = newUnits.ToEntityArray(Allocator.Temp);
        if (entities.Length == 0)
        {
            entities.Dispose();
            return;
        }

        var renderMeshArray = em.GetComponentData<HealthBarRenderData>(renderDataEntity).RenderMeshArray;

        foreach (var e in entities)
        {
            em.AddComponent<HasHealthBar>(e);

            var health = em.GetComponentData<UnitHealth>(e);
            var heightOffset = em.HasComponent<HealthBarHeight>(e)
                ? em.GetComponentData<HealthBarHeight>(e).Value
                : WorldHeightOffset;
            SpawnPair(em, e, renderMeshArray, heightOffset, false);
            // The shield pair sits one bar height plus the gap above health. With the fallback
            // offset that is 1.5 + 0.14 + 0.03 = 1.67.
            if (health.ShieldMax > fp.zero)
                SpawnPair(em, e, renderMeshArray, heightOffset + BarHeight + BarGap, true);
        }

        entities.Dispose();
    }

    private static void SpawnPair(EntityManager em, Entity owner,
                                  RenderMeshArray renderMeshArray, float heightOffset, bool isShield)
    {
        // These indices follow the material order in BuildRenderMeshArray: 0 is the health fill, 1
        // is the shield fill and 2 is the track.
        int fillMaterialIndex = isShield ? 1 : 0;
        CreateBarEntity(em, owner, renderMeshArray, 2 /* back/track */, heightOffset);
        var fill = CreateBarEntity(em, owner, renderMeshArray, fillMaterialIndex, heightOffset);
        em.AddComponentData(fill, new HealthBarFill { IsShield = isShield });
        // Only fill bars get a PostTransformMatrix. UpdateExistingBars overwrites it each frame
        // with the X-scale.
        em.AddComponentData(fill, new PostTransformMatrix { Value = float4x4.identity });
    }

    private static Entity CreateBarEntity(EntityManager em, Entity owner,
                                          RenderMeshArray renderMeshArray, int materialIndex, float heightOffset)
    {
        var e = em.CreateEntity();

        var renderMeshDescription = new RenderMeshDescription(
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
        RenderMeshUtility.AddComponents(
            e, em, renderMeshDescription, renderMeshArray,
            MaterialMeshInfo.FromRenderMeshArrayIndices(materialIndex, 0, 0));

        em.AddComponentData(e, new LocalTransform
        {
            Position = float3.zero,
            Rotation = quaternion.identity,
            Scale = 1f
        });
        // Starts out empty; the transform systems fill it in from LocalTransform.
        em.AddComponentData(e, default(LocalToWorld));
        // No Parent: the bar carries its owner as plain data and is positioned
        // from it in UpdateExistingBars below.
        em.AddComponentData(e, new HealthBarLink { Owner = owner, WorldHeightOffset = heightOffset });
        return e;
    }

    private void UpdateExistingBars(ref SystemState state, EntityManager em)
    {
        var cameraRotation = (quaternion)Camera.main.transform.rotation;

        var positionLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
        var transformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true);
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(true);

        // Bars are only collected here and destroyed after the loop, because destroying entities
        // inside the SystemAPI.Query iteration is a structural change.
        var toDestroy = new NativeList<Entity>(Allocator.Temp);

        foreach (var (link, localTransform, e) in SystemAPI
            .Query<RefRO<HealthBarLink>, RefRW<LocalTransform>>()
            .WithEntityAccess())
        {
            var owner = link.ValueRO.Owner;
            // Each bar checks its own owner, so the track bar and the fill bar of a dead unit are
            // both removed on the same frame.
            if (!em.Exists(owner) || !healthLookup.HasComponent(owner) || healthLookup[owner].IsDead)
            {
                toDestroy.Add(e);
                continue;
            }

            var ownerSimPosition = positionLookup[owner].Value.ToFloat2();
            float ownerScaleY = transformLookup.HasComponent(owner)
                ? transformLookup[owner].Position.y
                : 0f;
            // The 2D sim position maps onto world X and Z. Height is the owner's LocalTransform Y,
            // or 0 without one, plus the offset stored when the bar was made.
            localTransform.ValueRW.Position = new float3(ownerSimPosition.x, ownerScaleY + link.ValueRO.WorldHeightOffset, ownerSimPosition.y);
            localTransform.ValueRW.Rotation = cameraRotation;

            if (SystemAPI.HasComponent<HealthBarFill>(e))
            {
                var fill = SystemAPI.GetComponent<HealthBarFill>(e);
                var health = healthLookup[owner];

                var max = fill.IsShield ? health.ShieldMax : health.Max;
                var current = fill.IsShield ? health.ShieldCurrent : health.Current;
                // Example: current 30 and max 120 give 0.25, so the fill covers the left quarter
                // of the track. A max of zero gives an empty bar rather than a division.
                float fraction = max > fp.zero ? math.clamp((current / max).ToFloat(), 0f, 1f) : 0f;

                SystemAPI.SetComponent(e, new PostTransformMatrix { Value = float4x4.Scale(fraction, 1f, 1f) });
            }
        }

        foreach (var e in toDestroy)
            em.DestroyEntity(e);

        toDestroy.Dispose();
    }

    private static RenderMeshArray BuildRenderMeshArray(Shader shader)
    {
        float halfHeight = BarHeight * 0.5f;

        // The quad spans X from 0 to BarWidth, so the pivot is at its left end. Scaling X
        // therefore shrinks the fill toward that end, and the bar's left edge sits at the unit's
        // position.
        var vertices = new System.Collections.Generic.List<Vector3>
        {
            new(0f, -halfHeight, 0f),
            new(0f,  halfHeight, 0f),
            new(BarWidth,  halfHeight, 0f),
            new(BarWidth, -halfHeight, 0f)
        };
        var triangles = new System.Collections.Generic.List<int> { 0, 1, 2, 0, 2, 3 };

        var mesh = new Mesh { name = "HealthBarQuad" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        var fillMaterial = MakeMaterial(shader, new Color(0.8f, 0.15f, 0.15f));
        var shieldFillMaterial = MakeMaterial(shader, new Color(0.2f, 0.55f, 0.95f));
        var trackMaterial = MakeMaterial(shader, new Color(0.1f, 0.1f, 0.1f, 0.85f));
        // Neither material writes depth and both are drawn with ZTest Always, so render order
        // alone puts the fills on top of the track.
        trackMaterial.renderQueue = 3000;
        fillMaterial.renderQueue = 3001;
        shieldFillMaterial.renderQueue = 3001;

        return new RenderMeshArray(
            new Material[] { fillMaterial, shieldFillMaterial, trackMaterial },
            new Mesh[] { mesh });
    }

    private static Material MakeMaterial(Shader shader, Color color)
    {
        var material = new Material(shader);
        material.SetColor("_BaseColor", color);
        // Turning off culling keeps the quad visible from either side whatever its winding.
        material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        material.SetFloat("_ZWrite", 0f);   // translucent, no depth-write -- never occludes anything behind it
        material.SetFloat("_ZTest", 8f);    // Always: bars draw over terrain and units.
        return material;
    }
}
