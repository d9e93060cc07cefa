using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

// FlyingBeaconSystem - gives every flying unit a red or blue team marker:
// a vertical beam dropping from the unit towards the ground, ending in a
// flat ring. The mesh and the two team materials are built a single time
// and shared by every beacon. Only units that have UnitFlight and no
// beacon yet are processed.
public partial struct FlyingBeaconSystem : ISystem
{
    // Semi-transparent marker colors, one per team.
    static readonly Color MarkerColorA = new(1.0f, 0.3f, 0.3f, 0.3f);
    static readonly Color MarkerColorB = new(0.3f, 0.55f, 1.0f, 0.3f);

    // Thin axis-aligned cross-beams (a plus) for the beacon column -
    // see BuildRenderMeshArray for the mesh.
    const float BeamHalfWidth = 0.04f;

    // Ring: a flat annulus at the bottom of the column.
    const float RingOuterRadius = 0.6f;
    const float RingInnerRadius = 0.48f;
    const int   RingSegments = 8;

    const float RingGroundLift = 0.03f;

    Entity renderDataEntity;
    bool builtMeshAndMaterials;

    public void OnUpdate(ref SystemState state)
    {
        // Without a FlyingBeaconConfig singleton the system does nothing.
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>()) return;

        var em = state.EntityManager;

        // The mesh and materials are built lazily once the config singleton exists. While the
        // shader is missing, this returns and logs again on every update, and no beacons are
        // spawned.
        if (!builtMeshAndMaterials)
        {
            var config = SystemAPI.GetSingleton<FlyingBeaconConfig>();
            Shader shader = config.UnlitShader.Value;
            if (shader == null)
            {
                Debug.LogError("[FlyingBeaconSystem] unlitShader is not assigned on FlyingBeaconConfigAuthoring -- flying units will render with no ground marker until that's fixed.");
                return;
            }

            var builtRenderMeshArray = BuildRenderMeshArray(shader);
            renderDataEntity = em.CreateEntity();
            em.AddComponentData(renderDataEntity, new FlyingBeaconRenderData
            {
                RenderMeshArray = builtRenderMeshArray
            });
            // This flag is set only after the render-data entity exists, so line 69 always has an
            // entity to read.
            builtMeshAndMaterials = true;
        }

        var query = SystemAPI.QueryBuilder()
            .WithAll<UnitFlight>()
            .WithNone<HasFlyingBeacon>()
            .Build();

        // Entities are copied into an array before the loop because adding components moves them
        // between chunks, which would invalidate direct iteration over the query.
        var entities = query.ToEntityArray(Allocator.Temp);
        var renderMeshArray = em.GetComponentData<FlyingBeaconRenderData>(renderDataEntity).RenderMeshArray;
        foreach (var entity in entities)
        {
            bool isFlying = em.GetComponentData<UnitFlight>(entity).IsFlying;

            // The tag is added whether or not the unit is flying, so each unit is examined only
            // once. A unit that is not flying on that pass gets no beacon from this system later.
            em.AddComponent<HasFlyingBeacon>(entity);

            if (isFlying)
            {
                // A unit without UnitTeam gets the team A colour.
                var team = em.HasComponent<UnitTeam>(entity)
                    ? em.GetComponentData<UnitTeam>(entity).Id : TeamID.A;
                SpawnBeacon(em, entity, team, renderMeshArray);
            }
        }
        entities.Dispose();
    }

    void SpawnBeacon(EntityManager em, Entity parentUnit, TeamID team, RenderMeshArray renderMeshArray)
    {
        var beacon = em.CreateEntity();

        var rmd = new RenderMeshDescription(
            shadowCastingMode: ShadowCastingMode.Off,
            receiveShadows: false);

        // Material index 0 is used for TeamID.A and index 1 for every other team, matching the
        // order of the materials array in BuildRenderMeshArray.
        int materialIndex = team == TeamID.A ? 0 : 1;
        RenderMeshUtility.AddComponents(
            beacon, em, in rmd,
            renderMeshArray,
            MaterialMeshInfo.FromRenderMeshArrayIndices(materialIndex, 0));

        // An identity local transform places the mesh at the parent unit's origin, since all
        // vertices are already expressed relative to it.
        em.AddComponentData(beacon, LocalTransform.Identity);
        em.AddComponentData(beacon, new LocalToWorld());
        em.AddComponentData(beacon, new Parent { Value = parentUnit });

        // The first element of LinkedEntityGroup must be the root entity itself. Adding the beacon
        // after it means destroying or instantiating the unit also destroys or copies the beacon.
        if (!em.HasBuffer<LinkedEntityGroup>(parentUnit))
        {
            var buf = em.AddBuffer<LinkedEntityGroup>(parentUnit);
            buf.Add(new LinkedEntityGroup { Value = parentUnit });
        }
        em.GetBuffer<LinkedEntityGroup>(parentUnit).Add(new LinkedEntityGroup { Value = beacon });
    }

    // One shared mesh and one material per team.
    RenderMeshArray BuildRenderMeshArray(Shader shader)
    {
        // The height is negative, so both the beams and the ring sit 2.97 units below the unit's
        // origin.
        float beaconFullHeight = -2.97f;

        // Mesh layout:
        //  - vertical cross-beams (two thin quads) running down
        //    from the unit's origin to a point directly
        //    underneath it.
        //  - a flat ring at the bottom of the beams.
        //
        // Positioned in local space, relative to the flying
        // unit parent.
        var vertices = new System.Collections.Generic.List<Vector3>();
        var triangles = new System.Collections.Generic.List<int>();

        AddQuad(vertices, triangles,
            new Vector3(-BeamHalfWidth, 0f, 0),
            new Vector3(-BeamHalfWidth, beaconFullHeight, 0),
            new Vector3(BeamHalfWidth, beaconFullHeight, 0),
            new Vector3(BeamHalfWidth, 0f, 0));
        AddQuad(vertices, triangles,
            new Vector3(0, 0f, -BeamHalfWidth),
            new Vector3(0, beaconFullHeight, -BeamHalfWidth),
            new Vector3(0, beaconFullHeight, BeamHalfWidth),
            new Vector3(0, 0f, BeamHalfWidth));

        // With 8 segments each quad spans 45 degrees: for i = 0, a0 = 0 and a1 = π/4.
        for (int i = 0; i < RingSegments; i++)
        {
            float a0 = (i / (float)RingSegments) * math.PI * 2f;
            float a1 = ((i + 1) / (float)RingSegments) * math.PI * 2f;

            var o0 = new Vector3(math.cos(a0) * RingOuterRadius, beaconFullHeight, math.sin(a0) * RingOuterRadius);
            var o1 = new Vector3(math.cos(a1) * RingOuterRadius, beaconFullHeight, math.sin(a1) * RingOuterRadius);
            var i0 = new Vector3(math.cos(a0) * RingInnerRadius, beaconFullHeight, math.sin(a0) * RingInnerRadius);
            var i1 = new Vector3(math.cos(a1) * RingInnerRadius, beaconFullHeight, math.sin(a1) * RingInnerRadius);

            // Winding direction does not matter here because the material disables culling.
            AddQuad(vertices, triangles, i0, o0, o1, i1);
        }

        var mesh = new Mesh { name = "FlyingBeacon" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        var matA = MakeMarkerMaterial(shader, MarkerColorA);
        var matB = MakeMarkerMaterial(shader, MarkerColorB);

        return new RenderMeshArray(new Material[] { matA, matB }, new Mesh[] { mesh });
    }

    // MarkerColor.a is a fixed constant, so one shared alpha-blended
    // Transparent material per team suffices for all beacons of that team.
    static Material MakeMarkerMaterial(Shader shader, Color color)
    {
        var mat = new Material(shader);
        mat.SetFloat("_Surface", 1f); // transparent
        mat.SetFloat("_Blend", 0f); // alpha
        mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        mat.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
        mat.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
        // Depth writes are off so overlapping translucent beacons do not hide each other.
        mat.SetFloat("_ZWrite", 0f);
        mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        // Transparent queue makes these draw after opaque geometry so blending sees the scene
        // behind.
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        mat.SetColor("_BaseColor", color);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        return mat;
    }

    static void AddQuad(System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<int> triangles,
        Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        // Indices are offset by the current vertex count, so every quad adds 4 vertices and the
        // two triangles (a, b, c) and (a, c, d).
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
}
