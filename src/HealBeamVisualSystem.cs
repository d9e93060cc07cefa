/*
 * Each frame, finds every entity with a LocalTransform and a HealBeamTarget buffer and turns each
 * target that still has a transform into a beam from a barrel tip to a point above the target. It
 * then poses a pool of rendered segment entities along a wiggling curve between the two points.
 * The pool entity, its crossed-quad mesh and its material are created once, on the first update
 * where the config singleton and its unlit shader exist. The pool only grows; segments this frame
 * does not need are parked below the world at zero scale.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

// Renders every active healing beam as a thick, glowing, wiggling ribbon of
// segments.
//
// Not Burst compiled: the pool is a managed component and the material/mesh
// creation is managed code.
public partial struct HealBeamVisualSystem : ISystem
{
    private const int SegmentsPerBeam = 10;
    private const float BeamWidth = 0.07f;
    private const float WiggleAmplitude = 0.22f;
    private const float WiggleSpeed = 7f;
    private const float WiggleWavelength = 14f;
    private const float OrificeHeight = 0.9f;
    private const float OrificeSideOffset = 0.28f;    // left/right barrels
    private const float TargetHeight = 0.5f;

    private static readonly Color BeamColor = new Color(0.35f, 1.7f, 0.45f, 1f); // unlit shader isn't clamped

    private Entity poolEntity;
    /// <summary>
    /// Set only after the pool exists; a missing shader leaves it false so creation is retried next
    /// frame.
    /// </summary>
    private bool built;

    public void OnUpdate(ref SystemState state)
    {
        if (!SystemAPI.HasSingleton<FlyingBeaconConfig>()) return;

        EntityManager em = state.EntityManager;

        if (!built)
        {
            Shader shader = SystemAPI.GetSingleton<FlyingBeaconConfig>().UnlitShader.Value;
            if (shader == null) return;
            poolEntity = em.CreateEntity();
            em.AddComponentData(poolEntity, new HealBeamPool { Mesh = BuildBeamMesh(), Material = MakeMaterial(shader) });
            built = true;
        }

        ComponentLookup<LocalTransform> transformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true);

        // Collect beams: (orifice tip, target chest).
        var beams = new NativeList<BeamInfo>(Allocator.Temp);
        foreach ((RefRO<LocalTransform> lt, DynamicBuffer<HealBeamTarget> beamTargets, Entity e)
            in SystemAPI.Query<RefRO<LocalTransform>, DynamicBuffer<HealBeamTarget>>()
                .WithEntityAccess())
        {
            LocalTransform flyingTransform = lt.ValueRO;

            for (int j = 0; j < beamTargets.Length; j++)
            {
                Entity target = beamTargets[j].Target;
                if (!transformLookup.HasComponent(target)) continue;

                // Targets alternate barrels by index: j=0 uses +0.28, j=1 uses -0.28, j=2 uses
                // +0.28 again.
                float sideX = j % 2 == 0 ? OrificeSideOffset : -OrificeSideOffset;
                float3 defaultOrifice = flyingTransform.Position
                    + math.mul(flyingTransform.Rotation, new float3(sideX, OrificeHeight, 0.05f));
                // The tip is keyed by the shooting entity, so when it exists every beam from that
                // entity starts there and the side offset is ignored.
                float3 from = UnitPartVisualSystem.BeamTips.TryGetValue(e, out float3 tip) ? tip : defaultOrifice;

                float3 to = transformLookup[target].Position + new float3(0f, TargetHeight, 0f);
                // The phase keeps beams from wiggling in step, e.g. j=0 on the right barrel gives
                // 0 + 0.84 = 0.84, and j=2 gives 3.4 + 0.84 = 4.24.
                beams.Add(new BeamInfo { From = from, To = to, Phase = j * 1.7f + sideX * 3f });
            }
        }

        HealBeamPool pool = em.GetComponentData<HealBeamPool>(poolEntity);
        int needed = beams.Length * SegmentsPerBeam;
        // GrowPool appends to pool.Segments, which the loop below indexes up to needed.
        if (pool.Segments.Count < needed) GrowPool(em, pool, needed);

        float time = (float)state.WorldUnmanaged.Time.ElapsedTime;
        int used = 0;
        for (int b = 0; b < beams.Length; b++)
        {
            BeamInfo beam = beams[b];
            // The fallbacks cover a zero-length beam (+Z) and a vertical beam, where the cross
            // product with up is zero (+X).
            float3 dir = math.normalizesafe(beam.To - beam.From, new float3(0, 0, 1));
            float3 sideways = math.normalizesafe(math.cross(math.up(), dir), new float3(1, 0, 0));

            for (int s = 0; s < SegmentsPerBeam; s++)
            {
                // Segment s spans t = s/10 to (s+1)/10, so neighbours share endpoints, e.g.
                // segment 3 runs from 0.3 to 0.4.
                float3 a = BeamPoint(beam, dir, sideways, s / (float)SegmentsPerBeam, time);
                float3 c = BeamPoint(beam, dir, sideways, (s + 1) / (float)SegmentsPerBeam, time);

                Entity seg = pool.Segments[used++];
                em.SetComponentData(seg, LocalTransform.FromPositionRotationScale(
                    a, quaternion.LookRotationSafe(c - a, math.up()), 1f));
                em.SetComponentData(seg, new PostTransformMatrix
                {
                    Value = float4x4.Scale(BeamWidth, BeamWidth, math.length(c - a) * 1.08f)
                });
            }
        }

        // Leftover segments are hidden rather than destroyed so they can be reused when more beams
        // appear.
        for (int k = used; k < pool.Segments.Count; k++)
        {        // hide unused
            em.SetComponentData(pool.Segments[k], LocalTransform.FromPosition(0f, -1000f, 0f));
            em.SetComponentData(pool.Segments[k], new PostTransformMatrix { Value = float4x4.Scale(0f) });
        }

        beams.Dispose();
    }

    // Straight path from 'from' to 'to' with a sine bump riding on it: the whole
    // thing wiggles laterally (and a bit vertically).
    private static float3 BeamPoint(BeamInfo beam, float3 dir, float3 sideways, float t, float time)
    {
        float3 linear = math.lerp(beam.From, beam.To, t);
        // At t=0 and t=1 the bump is 0, so the beam ends sit exactly on From and To.
        float bump = math.sin(math.PI * t); // 0 at both ends, max mid-beam
        float along = math.sin(time * WiggleSpeed + t * WiggleWavelength + beam.Phase);
        // A slower, longer cosine keeps the vertical sway out of step with the sideways one, and
        // its amplitude is halved: at most 0.11 up versus 0.22 sideways.
        float up = math.cos(time * WiggleSpeed * 0.7f + t * WiggleWavelength * 0.8f + beam.Phase);
        return linear + sideways * (along * WiggleAmplitude * bump)
                    + new float3(0f, up * WiggleAmplitude * 0.5f * bump, 0f);
    }

    private void GrowPool(EntityManager em, HealBeamPool pool, int needed)
    {
        var desc = new RenderMeshDescription(ShadowCastingMode.Off);
        // Every segment uses index 0 of this one-entry material and mesh array.
        var array = new RenderMeshArray(new[] { pool.Material }, new[] { pool.Mesh });
        while (pool.Segments.Count < needed)
        {
            Entity seg = em.CreateEntity();
            RenderMeshUtility.AddComponents(seg, em, desc, array, MaterialMeshInfo.FromRenderMeshArrayIndices(0, 0));
            // New segments start hidden, like unused ones, until OnUpdate poses them.
            em.AddComponentData(seg, LocalTransform.FromPosition(0f, -1000f, 0f));
            em.AddComponentData(seg, new PostTransformMatrix { Value = float4x4.Scale(0f) });
            em.AddComponentData(seg, default(LocalToWorld));
            pool.Segments.Add(seg);
        }
    }

    // Two flat quads crossed (an X of planes) = a ribbon you can see from any angle.
    // Local along +Z from z=0 to z=1, scaled per segment by the PostTransformMatrix.
    private static Mesh BuildBeamMesh()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // The first quad lies flat in XZ and the second stands upright in YZ, so an end-on view
        // still shows a cross.
        AddQuad(vertices, triangles, new Vector3(-0.5f, 0, 0), new Vector3(-0.5f, 0, 1), new Vector3(0.5f, 0, 1), new Vector3(0.5f, 0, 0));
        AddQuad(vertices, triangles, new Vector3(0, -0.5f, 0), new Vector3(0, -0.5f, 1), new Vector3(0, 0.5f, 1), new Vector3(0, 0.5f, 0));
        var mesh = new Mesh { name = "HealBeamSegment" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material MakeMaterial(Shader shader)
    {
        Material mat = new Material(shader);
        mat.SetColor("_BaseColor", BeamColor);
        // Each quad is a single two-triangle face, so both sides must be drawn to stay visible
        // from behind.
        mat.SetFloat("_Cull", 0f);       // Cull: Off
        mat.SetFloat("_ZWrite", 0f);     // ZWrite: Off
        // With depth testing always passing and no depth writes, beams draw over other geometry
        // and don't hide one another.
        mat.SetFloat("_ZTest", 8f);      // ZTest: Always
        mat.renderQueue = 3000;
        return mat;
    }

    private static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int i = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
        // The quad is split along the a–c diagonal into triangles a-b-c and a-c-d.
        triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
        triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
    }

    private struct BeamInfo
    {
        public float3 From;
        public float3 To;
        public float Phase;
    }
}
