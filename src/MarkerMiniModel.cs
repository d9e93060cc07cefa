using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Graphics;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Swaps a placed marker's ring for a client-local preview built from the unit
/// prefab's meshes, standing where the ring was and tinted in the team colour.
/// Built models are cached per unit prefab.
/// </summary>
public class MarkerMiniModelCache : IComponentData
{
    /// <summary>
    /// Keyed by unit prefab. Failed builds are cached too, so a prefab that can't be previewed is
    /// not rebuilt on every call.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<Entity, MarkerMiniModel.Model> Models = new();
}

public static class MarkerMiniModel
{
    const float PreviewLongestSide = 1f; // world units

    public static void Apply(EntityManager em, Entity marker, Entity unitPrefab,
                             TeamID team, int markerLayer, MarkerMiniModelCache cache, string partsModel = null)
    {
        // Without a linked group there is nowhere to register the clones, so nothing is changed.
        if (!em.HasBuffer<LinkedEntityGroup>(marker)) return;

        // Find the ring among the marker's linked entities: a rendered child
        // that is not parented directly to the marker.
        var lg = em.GetBuffer<LinkedEntityGroup>(marker, false);
        var members = lg.ToNativeArray(Allocator.Temp);
        var ring = default(Entity);
        for (int i = 0; i < members.Length; i++)
        {
            Entity e = members[i].Value;
            if (e == marker) continue;
            if (!em.HasComponent<MaterialMeshInfo>(e) || !em.HasComponent<Parent>(e)) continue;
            // Entities parented straight to the marker are skipped. The ring is a deeper rendered
            // descendant.
            if (em.GetComponentData<Parent>(e).Value == marker) continue;
            ring = e;
            break;
        }
        members.Dispose();
        // If no ring is found, the marker is left untouched.
        if (ring == Entity.Null) return;

        // Build (or reuse) the per-unit-type model.
        if (!cache.Models.TryGetValue(unitPrefab, out var model))
        {
            model = Build(em, unitPrefab, partsModel);
            cache.Models[unitPrefab] = model;
        }
        // An invalid model leaves the ring visible and unchanged.
        if (!model.Valid) return;

        // Keep the ring entity's parent/transform intact, but stop drawing it...
        em.AddComponent<DisableRendering>(ring);

        // ...and stand the model on the ground plane (y = -1) in place of the
        // ring, seating its lowest point on the plane.
        var yaw = quaternion.RotateY(math.radians(team == TeamID.A ? 90f : -90f));
        // Scaling MinY keeps the lowest point on y = -1. For example, MinY -0.5 at Scale 0.5 gives
        // y = -0.75.
        em.SetComponentData(ring, new LocalTransform
        {
            Position = new float3(0f, -1f - model.MinY * model.Scale, 0f),
            Rotation = yaw,
            Scale = model.Scale,
        });

        var glow = TeamGlowColors.Get(team);
        foreach (var part in model.Parts)
        {
            var clone = em.CreateEntity();
            var desc = new RenderMeshDescription(
                UnityEngine.Rendering.ShadowCastingMode.On, receiveShadows: true);
            // Each clone shares the prefab's RenderMeshArray and mesh/material indices, so no
            // meshes are copied.
            RenderMeshUtility.AddComponents(clone, em, desc, part.Array, part.Info);
            // A negative layer keeps the default filter layer.
            if (markerLayer >= 0)
            {
                // Put each clone on the marker camera's layer.
                var filter = em.GetSharedComponent<RenderFilterSettings>(clone);
                filter.Layer = markerLayer;
                em.SetSharedComponent(clone, filter);
            }
            em.AddComponentData(clone, new LocalTransform
            {
                Position = part.Position,
                Rotation = part.Rotation,
                Scale = part.Scale,
            }); // part's own transform beneath the root
            em.AddComponentData(clone, new LocalToWorld());
            // Clones are parented to the ring, so they inherit its seating, yaw and scale.
            em.AddComponentData(clone, new Parent { Value = ring });
            // Stamp the model meshes with the placer's team color.
            em.AddComponentData(clone, new UnitTeamGlowColor { Value = glow });
            // The buffer is fetched again on every pass because creating and adding components to
            // the clone are structural changes that invalidate the earlier handle.
            lg = em.GetBuffer<LinkedEntityGroup>(marker);
            // Adding the clone to the marker's linked group means it is destroyed or instantiated
            // together with the marker.
            lg.Add(new LinkedEntityGroup { Value = clone });
        }
    }

    static Model Build(EntityManager em, Entity unitPrefab, string partsModel)
    {
        var model = new Model();

        // Collect the prefab's rendered root and its rendered linked children.
        var items = new System.Collections.Generic.List<Entity>();
        if (em.HasComponent<MaterialMeshInfo>(unitPrefab) && em.HasComponent<RenderMeshArray>(unitPrefab))
            items.Add(unitPrefab);
        if (em.HasBuffer<LinkedEntityGroup>(unitPrefab))
        {
            var group = em.GetBuffer<LinkedEntityGroup>(unitPrefab, false);
            var arr = group.ToNativeArray(Allocator.Temp);
            for (int i = 0; i < arr.Length; i++)
            {
                var child = arr[i].Value;
                if (child == unitPrefab) continue;
                if (em.HasComponent<MaterialMeshInfo>(child) && em.HasComponent<RenderMeshArray>(child))
                    items.Add(child);
            }
            arr.Dispose();
        }
        // With no rendered entities the model stays invalid.
        if (items.Count == 0) return model;

        Bounds? combined = null;
        float minY = float.MaxValue;
        foreach (var itemEntity in items)
        {
            var rma = em.GetSharedComponentManaged<RenderMeshArray>(itemEntity);
            var mmi = em.GetComponentData<MaterialMeshInfo>(itemEntity);
            var mesh = rma.GetMesh(mmi);
            // Parts whose mesh can't be resolved are left out, both from rendering and from the
            // bounds.
            if (mesh == null) continue;

            var part = new Part
            {
                Array = rma,
                Info = mmi,
                Position = float3.zero,
                Rotation = quaternion.identity,
                Scale = 1f,
            };
            // Child parts carry their own local transform; the root stays at identity.
            if (itemEntity != unitPrefab && em.HasComponent<LocalTransform>(itemEntity))
            {
                var lt = em.GetComponentData<LocalTransform>(itemEntity);
                part.Position = lt.Position;
                part.Rotation = lt.Rotation;
                part.Scale = lt.Scale;
            }
            model.Parts.Add(part);

            // Bounds are taken from the mesh with the part's local transform applied.
            var b = TransformBounds(mesh.bounds, part);
            if (combined == null) combined = b;
            else { var c = combined.Value; c.Encapsulate(b); combined = c; }
            minY = Mathf.Min(minY, b.min.y);
        }
        if (model.Parts.Count == 0 || combined == null) return model;

        // Include the named part set's meshes in the bounds.
        var partSet = partsModel != null ? UnitPartLibrary.Get(partsModel) : null;
        if (partSet != null)
        {
            var bounds = combined.Value;
            foreach (var libPart in partSet.Parts)
            {
                // The part's first material index is used when it has any, otherwise 0. Only the
                // mesh is needed here.
                var partMesh = partSet.Array.GetMesh(MaterialMeshInfo.FromRenderMeshArrayIndices(
                    libPart.MaterialIndices.Length != 0 ? libPart.MaterialIndices[0] : 0, libPart.MeshIndex, 0));
                if (partMesh == null) continue;
                // Part-set meshes are placed by pivot and base scale. For example, pivot y 1, mesh
                // centre y 0.5 and base scale 2 give centre y 2.
                Vector3 center = (Vector3)libPart.Pivot + Vector3.Scale(partMesh.bounds.center, (Vector3)libPart.BaseScale);
                Vector3 extents = Vector3.Scale(partMesh.bounds.extents, (Vector3)libPart.BaseScale);
                bounds.Encapsulate(new Bounds(center, extents * 2f));
                minY = Mathf.Min(minY, center.y - extents.y);
            }
            combined = bounds;
        }

        // Scale so the longest side of the combined bounds ≈ PreviewLongestSide.
        var s = combined.Value.size;
        float longest = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        // Degenerate or empty bounds would divide by near zero, so the model stays invalid.
        if (longest <= 0.0001f) return model;

        // For example, a longest side of 2.5 gives a scale of 0.4.
        model.Scale = PreviewLongestSide / longest;
        model.MinY = minY; // lowest mesh point (local), for seating on the ground plane
        model.Valid = true;
        return model;
    }

    static Bounds TransformBounds(Bounds b, Part p)
    {
        float3 center = p.Position + math.mul(p.Rotation, (float3)b.center * p.Scale);
        float3x3 r = new float3x3(p.Rotation);
        float3x3 absR = new float3x3(math.abs(r.c0), math.abs(r.c1), math.abs(r.c2));
        float3 extents = math.mul(absR, (float3)b.extents) * math.abs(p.Scale);
        return new Bounds(center, extents * 2f);
    }

    public class Model
    {
        public bool Valid;
        public float Scale;
        public float MinY;
        public System.Collections.Generic.List<Part> Parts = new();
    }

    public struct Part
    {
        public RenderMeshArray Array;
        public MaterialMeshInfo Info;
        public float3 Position;
        public quaternion Rotation;
        public float Scale;
    }
}
