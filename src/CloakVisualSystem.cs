using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Draws cloaked units that have not been detected as translucent ghosts.
///
/// Every render part of such a unit is switched to a transparent copy of its material. The body
/// tint breathes and the body sways and shears, so the camouflage still reads as artificial.
/// Once the unit is detected, its original materials, tint and transform are put back.
/// </summary>
[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial class CloakVisualSystem : SystemBase
{
    private const float BodyAlpha = 0.92f;
    private const float GlowAlpha = 0.03f;

    // How far the tint alpha swings, and how far the body sways and shears.
    private const float BreathDepth = 0.35f;
    private const float SwaySize = 0.07f;
    private const float ShearSize = 0.14f;

    private static readonly float4 PurpleBody = new float4(1.25f, 1f, 1.2f, 0.92f);
    private static readonly float4 GreenBody = new float4(1f, 1.25f, 1.1f, 0.92f);

    /// <summary>
    /// Writes a line to the log and to a debug file in the persistent data folder.
    /// </summary>
    private static void Diagnose(string line)
    {
        Debug.Log("[Cloak] " + line);

        // A failed file write is ignored, so logging can never interrupt the render update.
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(Application.persistentDataPath, "cloak_debug.txt"),
                DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
        }
        catch { }
    }

    // Only the first few cloaked units are described in detail.
    private int diagnosticLines;

    private EntityQuery query;
    private LockstepClient client;
    private float nextFindClient;

    /// <summary>Which visuals we changed for each unit, so they can be put back exactly.</summary>
    private readonly Dictionary<Entity, Applied> applied = new();

    /// <summary>One cloaked material per source material, shared by every unit.</summary>
    private readonly Dictionary<Material, Material> cloakMaterials = new();

    /// <summary>One shared RenderMeshArray per original, with the cloakMaterials materials appended.</summary>
    private readonly Dictionary<RenderMeshArray, RenderMeshArray> cloakArrays = new();

    private readonly HashSet<Entity> seen = new();
    private readonly List<Entity> forgotten = new();

    // The entities whose render parts this unit's model is made of, gathered once at cloak time.
    private readonly List<Entity> pending = new();
    private readonly HashSet<Entity> visited = new();

    private sealed class Applied
    {
        public TeamID Team;
        public bool AddedWobble;
        public float4x4 OriginalMatrix;
        public readonly List<(Entity Entity, RenderMeshArray Array, MaterialMeshInfo Info)> Parts = new();
        public readonly List<Entity> Tinted = new();
    }

    protected override void OnCreate()
    {
        query = GetEntityQuery(
            ComponentType.ReadOnly<UnitDefense>(),
            ComponentType.ReadOnly<UnitTeam>(),
            ComponentType.ReadOnly<UnitHealth>(),
            ComponentType.ReadOnly<LocalTransform>());
    }

    protected override void OnUpdate()
    {
        // With no graphics device, as in a headless run, nothing is drawn, so no materials are
        // changed.
        if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;

        // Searched at most once a second while no client is found, to avoid a full scene search
        // every frame.
        if (client == null && UnityEngine.Time.unscaledTime >= nextFindClient)
        {
            nextFindClient = UnityEngine.Time.unscaledTime + 1f;
            client = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        }

        bool haveClient = client != null;
        seen.Clear();

        using var entities = query.ToEntityArray(Allocator.Temp);
        using var defenses = query.ToComponentDataArray<UnitDefense>(Allocator.Temp);
        using var teams = query.ToComponentDataArray<UnitTeam>(Allocator.Temp);
        using var healths = query.ToComponentDataArray<UnitHealth>(Allocator.Temp);

        float time = (float)World.Time.ElapsedTime;

        for (int i = 0; i < entities.Length; i++)
        {
            var defense = defenses[i];
            // Dead and uncloaked units are neither applied nor restored here; their records wait
            // until the entity is gone.
            if (!defense.IsCloaked || healths[i].IsDead)
                continue;

            // A detected unit is drawn normally.
            bool detected = haveClient && defense.DetectedByMask != 0;

            var entity = entities[i];

            if (detected)
            {
                if (applied.ContainsKey(entity))
                    Restore(entity);
            }
            else
            {
                seen.Add(entity);
                if (!applied.ContainsKey(entity))
                    Apply(entity, teams[i].Id);

                Wobble(entity, time);
                Breathe(entity, time);
            }
        }

        forgotten.Clear();
        foreach (var kvp in applied)
        {
            // A unit that no longer exists can not be restored; only its record is dropped.
            if (!seen.Contains(kvp.Key) && !EntityManager.Exists(kvp.Key))
                forgotten.Add(kvp.Key);
        }
        foreach (var entity in forgotten)
            applied.Remove(entity);
    }

    private void Apply(Entity unit, TeamID team)
    {
        // The record is stored before any part is changed, so a unit with no switchable parts is
        // still tracked and not re-applied every frame.
        var applied = new Applied { Team = team };
        this.applied[unit] = applied;

        // Collection happens only at cloak time; parts attached after this are not switched or
        // restored.
        CollectRenderEntities(unit);

        int skipped = 0;
        foreach (var entity in pending)
        {
            if (!EntityManager.HasComponent<MaterialMeshInfo>(entity) ||
                !EntityManager.HasComponent<RenderMeshArray>(entity))
                continue;

            var renderArray = EntityManager.GetSharedComponentManaged<RenderMeshArray>(entity);
            var meshInfo = EntityManager.GetComponentData<MaterialMeshInfo>(entity);

            // A part with no materials has nothing to cloak and is left untouched, so it is never
            // recorded for restore.
            int originalCount = renderArray.MaterialReferences != null ? renderArray.MaterialReferences.Length : 0;
            if (originalCount == 0)
                continue;

            // A range takes its material indices from the array itself, so swapping in the
            // cloak array is enough.
            if (meshInfo.HasMaterialMeshIndexRange)
            {
                EntityManager.SetSharedComponentManaged(entity, GetCloakArray(renderArray, originalCount));
                applied.Parts.Add((entity, renderArray, meshInfo));
                continue;
            }

            // Only indices into the RenderMeshArray (stored as negative static indices) can be remapped.
            if (meshInfo.Material >= 0 || meshInfo.Mesh >= 0)
            {
                skipped++;
                continue;
            }

            // Negative static indices are converted back to plain array positions before the
            // offset by originalCount is added.
            int materialIndex = MaterialMeshInfo.StaticIndexToArrayIndex(meshInfo.Material);
            int meshIndex = MaterialMeshInfo.StaticIndexToArrayIndex(meshInfo.Mesh);

            // An index outside the original materials would land past the appended cloak copies,
            // so the part is skipped and keeps its look.
            if (materialIndex < 0 || materialIndex >= originalCount)
            {
                skipped++;
                continue;
            }

            EntityManager.SetSharedComponentManaged(entity, GetCloakArray(renderArray, originalCount));
            // Their Mesh index is untouched: there is no separate cloaked model
            EntityManager.SetComponentData(entity, MaterialMeshInfo.FromRenderMeshArrayIndices(
                materialIndex + originalCount, meshIndex, meshInfo.SubMesh));
            applied.Parts.Add((entity, renderArray, meshInfo));

            // Body parts get a per-entity tint in the team's colour; glow parts keep their own.
            var material = renderArray.MaterialReferences[materialIndex].Value;
            // A null material gets no tint, and glow parts keep the colour of their cloak
            // material.
            if (material != null && !CloakMaterialNames.IsGlow(material.name))
            {
                if (!EntityManager.HasComponent<URPMaterialPropertyBaseColor>(entity))
                    EntityManager.AddComponent<URPMaterialPropertyBaseColor>(entity);
                EntityManager.SetComponentData(entity, new URPMaterialPropertyBaseColor
                {
                    Value = team == TeamID.A ? PurpleBody : GreenBody
                });
                applied.Tinted.Add(entity);
            }
        }

        // Detailed summary of the first few cloaked units only.
        if (diagnosticLines < 12)
        {
            diagnosticLines++;
            var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            Diagnose($"unit {unit.Index}: {applied.Parts.Count} render part(s) switched, {skipped} skipped, of {pending.Count} entities in its model; editor={Application.isEditor} api={SystemInfo.graphicsDeviceType} pipeline={(pipeline != null ? pipeline.name : "built-in")}");

            foreach (var part in applied.Parts)
            {
                var currentArray = EntityManager.GetSharedComponentManaged<RenderMeshArray>(part.Entity);
                var currentInfo = EntityManager.GetComponentData<MaterialMeshInfo>(part.Entity);
                Diagnose($"   part {part.Entity.Index}: range={currentInfo.HasMaterialMeshIndexRange} materialIndex={currentInfo.Material} materials in array={currentArray.MaterialReferences.Length} (was {part.Array.MaterialReferences.Length})");

                foreach (var reference in currentArray.MaterialReferences)
                {
                    var partMaterial = reference.Value;
                    if (partMaterial == null)
                    {
                        Diagnose("      (null material)");
                    }
                    else
                    {
                        float surface = partMaterial.HasProperty("_Surface") ? partMaterial.GetFloat("_Surface") : -1f;
                        float alpha = partMaterial.HasProperty("_BaseColor") ? partMaterial.GetColor("_BaseColor").a : -1f;
                        Diagnose($"      {partMaterial.name}: shader={partMaterial.shader.name} queue={partMaterial.renderQueue} _Surface={surface} alpha={alpha} transparentKeyword={partMaterial.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")}");
                    }
                }
            }
        }

        // The wobble is applied through PostTransformMatrix, so the unit's own transform stays untouched.
        if (!EntityManager.HasComponent<PostTransformMatrix>(unit))
        {
            EntityManager.AddComponentData(unit, new PostTransformMatrix { Value = float4x4.identity });
            applied.AddedWobble = true;
        }
        else
        {
            applied.OriginalMatrix = EntityManager.GetComponentData<PostTransformMatrix>(unit).Value;
        }
    }

    /// <summary>Puts back the materials, tint and transform that <see cref="Apply"/> changed.</summary>
    private void Restore(Entity unit)
    {
        if (!applied.TryGetValue(unit, out var a))
            return;

        // Removed first, so a unit detected again later starts from a fresh Apply.
        applied.Remove(unit);

        foreach (var part in a.Parts)
        {
            // Parts destroyed since Apply are skipped; the rest get their original array and
            // indices back.
            if (!EntityManager.Exists(part.Entity))
                continue;

            EntityManager.SetSharedComponentManaged(part.Entity, part.Array);
            EntityManager.SetComponentData(part.Entity, part.Info);
        }

        foreach (var entity in a.Tinted)
        {
            if (EntityManager.Exists(entity) &&
                EntityManager.HasComponent<URPMaterialPropertyBaseColor>(entity))
                EntityManager.RemoveComponent<URPMaterialPropertyBaseColor>(entity);
        }

        if (a.AddedWobble && EntityManager.Exists(unit))
        {
            EntityManager.RemoveComponent<PostTransformMatrix>(unit);
            // Writing the unchanged transform back appears meant to make the transform systems
            // recompute the world matrix without the wobble.
            EntityManager.SetComponentData(unit, EntityManager.GetComponentData<LocalTransform>(unit));
        }
        else if (EntityManager.Exists(unit) && EntityManager.HasComponent<PostTransformMatrix>(unit))
        {
            EntityManager.SetComponentData(unit, new PostTransformMatrix { Value = a.OriginalMatrix });
        }
    }

    /// <summary>
    /// Gathers the unit and every entity reachable through its linked entity group and its
    /// children into <see cref="pending"/>, each one once.
    /// </summary>
    private void CollectRenderEntities(Entity unit)
    {
        pending.Clear();
        visited.Clear();

        var stack = new List<Entity> { unit };
        while (stack.Count > 0)
        {
            var entity = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);

            // visited stops cycles, since linked groups and children can name the same entity
            // twice.
            if (!EntityManager.Exists(entity) || !visited.Add(entity))
                continue;

            pending.Add(entity);

            if (EntityManager.HasBuffer<LinkedEntityGroup>(entity))
            {
                var links = EntityManager.GetBuffer<LinkedEntityGroup>(entity, false);
                for (int i = 0; i < links.Length; i++)
                    stack.Add(links[i].Value);
            }

            if (EntityManager.HasBuffer<Child>(entity))
            {
                var children = EntityManager.GetBuffer<Child>(entity, false);
                for (int i = 0; i < children.Length; i++)
                    stack.Add(children[i].Value);
            }
        }
    }

    private RenderMeshArray GetCloakArray(RenderMeshArray original, int count)
    {
        // Keyed by the original array, so every unit sharing a model also shares one cloak array
        // instead of splitting into new batches.
        if (cloakArrays.TryGetValue(original, out var cached))
            return cached;

        // The cloaked materials are appended after the originals, so material i has its cloaked
        // version at i + count.
        var references = original.MaterialReferences;
        // Example: three source materials give six entries, originals at 0 to 2 and their cloaked
        // copies at 3 to 5.
        var extended = new UnityObjectRef<Material>[count * 2];
        for (int i = 0; i < count; i++)
        {
            extended[i] = references[i];
            extended[i + count] = references[i].Value != null ? GetCloakMaterial(references[i].Value) : references[i];
        }

        var indices = original.MaterialMeshIndices;
        RenderMeshArray array;
        if (indices != null && indices.Length > 0)
        {
            var remapped = new MaterialMeshIndex[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                remapped[i] = new MaterialMeshIndex
                {
                    MaterialIndex = indices[i].MaterialIndex + count,
                    MeshIndex = indices[i].MeshIndex,
                    SubMeshIndex = indices[i].SubMeshIndex
                };
            }
            array = new RenderMeshArray(extended, original.MeshReferences, remapped);
        }
        else
        {
            array = new RenderMeshArray(extended, original.MeshReferences);
        }

        cloakArrays[original] = array;
        return array;
    }

    private Material GetCloakMaterial(Material source)
    {
        // Cloned materials are created once per source and kept for the life of the system; they
        // are never destroyed here.
        if (cloakMaterials.TryGetValue(source, out var cached))
            return cached;

        // A hand-made cloak material in Resources wins over a generated one.
        var hand = Resources.Load<Material>("CloakMaterials/" + source.name + "_Cloak");
        if (hand != null)
        {
            cloakMaterials[source] = hand;
            return hand;
        }

        bool glow = CloakMaterialNames.IsGlow(source.name);

        var clone = new Material(source)
        {
            name = source.name + " (cloak)",
        };
        // _Surface 1 is transparent. _Blend 0 is Alpha for bodies, _Blend 2 is Additive for glows.
        clone.SetFloat("_Surface", 1f);
        clone.SetFloat("_Blend", glow ? 2f : 0f);
        clone.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        clone.SetFloat("_DstBlend", glow ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        clone.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
        clone.SetFloat("_DstBlendAlpha", glow ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // No depth writes, so the translucent surface does not hide what is behind it.
        clone.SetFloat("_ZWrite", 0f);
        clone.SetOverrideTag("RenderType", "Transparent");
        clone.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        clone.DisableKeyword("_ALPHATEST_ON");
        clone.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // A translucent cloak still casts a solid shadow without this.
        clone.SetShaderPassEnabled("ShadowCaster", false);
        // No sheen: smoothness, metal, highlights and reflections off.
        clone.SetFloat("_Smoothness", 0f);
        clone.SetFloat("_Metallic", 0f);
        clone.SetFloat("_SpecularHighlights", 0f);
        clone.SetFloat("_EnvironmentReflections", 0f);
        clone.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        clone.SetFloat("_ReceiveShadows", 0f);
        clone.EnableKeyword("_RECEIVE_SHADOWS_OFF");
        clone.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        clone.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

        // Bodies keep only their alpha and draw black, which darkens the backdrop; glows keep
        // their colour at a faint alpha.
        var colour = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.white;
        if (!glow)
            colour = new Color(0f, 0f, 0f, colour.a);
        // Bodies draw at BodyAlpha and glows at GlowAlpha, 0.03, whatever alpha the source had.
        colour.a = glow ? GlowAlpha : BodyAlpha;
        clone.SetColor("_BaseColor", colour);

        cloakMaterials[source] = clone;
        return clone;
    }

    private void Breathe(Entity unit, float time)
    {
        if (!applied.TryGetValue(unit, out var a))
            return;

        // The phase per entity index keeps neighbouring units from breathing and swaying in step.
        float phase = unit.Index * 0.73f;
        float4 col = a.Team == TeamID.A ? PurpleBody : GreenBody;
        // Alpha swings between BodyAlpha and BodyAlpha minus BreathDepth, that is 0.92 down to
        // 0.57, at 1.6 radians per second.
        col.w = BodyAlpha - BreathDepth * (0.5f + 0.5f * math.sin(time * 1.6f + phase));

        foreach (var entity in a.Tinted)
        {
            if (!EntityManager.Exists(entity) ||
                !EntityManager.HasComponent<URPMaterialPropertyBaseColor>(entity))
                continue;

            EntityManager.SetComponentData(entity, new URPMaterialPropertyBaseColor { Value = col });
        }
    }

    private void Wobble(Entity unit, float time)
    {
        float phase = unit.Index * 0.73f;
        // Each axis scales by up to plus or minus SwaySize, so 0.93 to 1.07, at its own frequency
        // so the motion never lines up.
        float sx = 1f + SwaySize * math.sin(time * 4.1f + phase);
        float sy = 1f + 0.063f * math.sin(time * 3.3f + phase * 1.3f + 1.7f);
        float sz = 1f + SwaySize * math.sin(time * 3.7f + phase * 0.9f + 0.6f);
        // Shear terms sit in the second row and run between minus and plus ShearSize, 0.14.
        float shearX = ShearSize * math.sin(time * 2.9f + phase * 0.7f);
        float shearZ = ShearSize * math.sin(time * 2.3f + phase * 1.1f + 2.1f);

        // The columns are sway scales on the diagonal with the shear row blending Y into X and Z.
        float4x4 matrix = new float4x4(
            new float4(sx,  0, 0, 0),
            new float4(shearX, sy, shearZ, 0),
            new float4(0,  0,  sz, 0),
            new float4(0,  0,  0,  1));

        // The matrix is only written when Apply added or found a PostTransformMatrix; the
        // component is never added here.
        if (!EntityManager.HasComponent<PostTransformMatrix>(unit))
            return;

        EntityManager.SetComponentData(unit, new PostTransformMatrix { Value = matrix });
        // Rewriting the same LocalTransform appears meant to refresh the world matrix so the new
        // wobble shows this frame.
        EntityManager.SetComponentData(unit, EntityManager.GetComponentData<LocalTransform>(unit));
    }
}
