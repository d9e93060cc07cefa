using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;

// Semi-transparent preview of the unit that is about to be placed, drawn at the cursor.
public class PlacementGhost
{
    // Body and glow tints used when the placement is not blocked.
    static readonly Color BodyColor = new Color(0.55f, 0.62f, 0.78f);
    static readonly Color GlowColor = new Color(0.3f, 0.8f, 1f);
    const float BodyAlpha = 0.32f;
    const float GlowAlpha = 0.6f;
    // Source of the ghost materials.
    ZoneGridRenderer zones;
    bool noShaderWarned;
    // Opacity scale while the ghost is not snapped.
    const float FreeFloatAlphaScale = 0.7f;
    // Height of the ghost's lowest point above the ground.
    const float StandHeight = 0.12f;

    GameObject root;
    Material bodyMaterial;
    Material glowMaterial;
    float modelMinY;
    
    public void Hide()
    {
        if (root != null && root.activeSelf) root.SetActive(false);
    }

    // targetSize is the size the model's largest dimension is scaled to; typeKey identifies the model so the ghost is rebuilt only when it changes; modelName is the model's name.
    public void Show(int typeKey, string modelName, TeamID team, Vector3 position, float targetSize, bool blocked, bool snapped)
    {
        // Rebuilding only when the key changes keeps per-frame calls cheap; a failed build leaves
        // builtKey at -1, so the next call tries again.
        if (typeKey != builtKey && !Build(typeKey, modelName))
        {
            Hide();
            return;
        }
        if (root == null) return;

        // Uniform scale so the model's largest dimension becomes targetSize.
        float scale = targetSize / Mathf.Max(0.0001f, modelLongest);
        root.transform.localScale = Vector3.one * scale;
        root.transform.rotation = Quaternion.Euler(0f, (team == TeamID.A) ? 90f : -90f, 0f);
        // Subtracting the scaled lowest point puts the model's bottom exactly StandHeight above
        // the ground, whatever its pivot.
        root.transform.position = new Vector3(position.x, StandHeight - modelMinY * scale, position.z);

        float alphaScale = snapped ? 1f : FreeFloatAlphaScale;
        float4 teamGlow = TeamGlowColors.Get(team);
        // Team glow components are clamped into 0-1 because Color channels here are meant as plain
        // tints.
        Color glow = blocked ? new Color(1f, 0.25f, 0.2f) : new Color(math.clamp(teamGlow.x, 0f, 1f), math.clamp(teamGlow.y, 0f, 1f), math.clamp(teamGlow.z, 0f, 1f));
        Color body = blocked ? new Color(0.75f, 0.2f, 0.2f) : BodyColor;
        // Alpha is rewritten on every call, so the snapped and free-floating looks switch without
        // a rebuild.
        glowMaterial.SetColor("_BaseColor", new Color(glow.r, glow.g, glow.b, GlowAlpha * alphaScale));
        bodyMaterial.SetColor("_BaseColor", new Color(body.r, body.g, body.b, BodyAlpha * alphaScale));

        if (!root.activeSelf) root.SetActive(true);
    }

    bool Build(int typeKey, string modelName)
    {
        builtKey = -1;
        // The old ghost is destroyed before lookup, so a failed build leaves no ghost behind.
        if (root != null) { Object.Destroy(root); root = null; parts.Clear(); }

        // The model whose MeshFilters/MeshRenderers are copied.
        var src = UnitModelLookup.Find(modelName);
        if (src == null) return false;

        if (zones == null) zones = Object.FindAnyObjectByType<ZoneGridRenderer>();
        // The ghost materials are made once and shared by every rebuilt ghost.
        if (bodyMaterial == null && zones != null)
        {
            bodyMaterial = zones.MakeGhostMaterial(new Color(BodyColor.r, BodyColor.g, BodyColor.b, BodyAlpha));
            glowMaterial = zones.MakeGhostMaterial(new Color(GlowColor.r, GlowColor.g, GlowColor.b, GlowAlpha));
        }
        if (bodyMaterial == null || glowMaterial == null)
        {
            // The warning is logged once, not on every frame the ghost is asked to show.
            if (!noShaderWarned)
            {
                Debug.LogWarning("[PlacementGhost] No ZoneGridRenderer (or its Unlit shader) found -- the placement ghost is disabled.");
                noShaderWarned = true;
            }
            return false;
        }

        root = new GameObject("PlacementGhost");
        // Model-local bounds of all copied parts.
        Bounds? localBounds = null;

        // Where a prefab of the same name exists, its meshes are copied as well,
        // each mapped through its own root's inverse transform.
        var prefab = UnitPartLibrary.FindPrefab(modelName);

        var meshFilters = new List<MeshFilter>(src.GetComponentsInChildren<MeshFilter>(true));

        var fixes = new List<Matrix4x4>();          // maps each source part's world space into model-local space
        var helperWorldFromModelLocal = src.transform.worldToLocalMatrix;
        // Every part of the source model is mapped through the same inverse of the source root, so
        // parts keep their relative layout.
        foreach (MeshFilter _ in meshFilters) fixes.Add(helperWorldFromModelLocal);
        if (prefab != null)
        {
            var prefabWorldFromModelLocal = prefab.transform.worldToLocalMatrix;
            foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                meshFilters.Add(f);
                fixes.Add(prefabWorldFromModelLocal);
            }
        }

        for (int i = 0; i < meshFilters.Count; i++)
        {
            MeshFilter mf = meshFilters[i];
            Matrix4x4 fix = fixes[i];
            MeshRenderer mr = mf.GetComponent<MeshRenderer>();
            // Parts lacking a mesh or renderer are skipped, and they add nothing to the bounds.
            if (mf.sharedMesh == null || mr == null) continue;

            // The part's world transform combined with its root's inverse gives its pose relative
            // to the model root, independent of where the source sits in the scene.
            Matrix4x4 rendererWorldFromModelLocal = fix * mf.transform.localToWorldMatrix;

            var partGo = new GameObject("part");
            partGo.transform.SetParent(root.transform, false);
            partGo.transform.localPosition = rendererWorldFromModelLocal.MultiplyPoint3x4(Vector3.zero);
            partGo.transform.localRotation = rendererWorldFromModelLocal.rotation;
            // lossyScale cannot express shear, so a skewed hierarchy is only approximated.
            partGo.transform.localScale = rendererWorldFromModelLocal.lossyScale;
            var newMf = partGo.AddComponent<MeshFilter>();
            newMf.sharedMesh = mf.sharedMesh;
            var newMr = partGo.AddComponent<MeshRenderer>();
            newMr.shadowCastingMode = ShadowCastingMode.Off;
            newMr.receiveShadows = false;
            // Materials whose name contains "glow" get the glow material, all others the body material.
            var materials = mr.sharedMaterials;
            var ghostMaterials = new Material[materials.Length];
            for (int m = 0; m < ghostMaterials.Length; m++)
                ghostMaterials[m] = materials[m] != null && materials[m].name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? glowMaterial
                    : bodyMaterial;
            newMr.sharedMaterials = ghostMaterials;
            parts.Add(partGo);

            // Fold all eight corners of the mesh's bounding box into model-local space.
            var b = mf.sharedMesh.bounds;
            // Bits 0, 1 and 2 of c choose the minus or plus side on x, y and z, giving all eight
            // corners once.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                Vector3 p = rendererWorldFromModelLocal.MultiplyPoint3x4(corner);
                if (localBounds == null) localBounds = new Bounds(p, Vector3.zero);
                else
                {
                    Bounds grown = localBounds.Value;
                    grown.Encapsulate(p);
                    localBounds = grown;
                }
            }
        }

        // A model with no drawable parts yields no ghost rather than an empty one with zero-size
        // bounds.
        if (parts.Count == 0 || localBounds == null)
        {
            Object.Destroy(root); root = null;
            return false;
        }

        Vector3 size = localBounds.Value.size;
        modelLongest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        modelMinY = localBounds.Value.min.y;
        builtKey = typeKey;
        return true;
    }

    // The ghost is rebuilt only when the key changes.
    int builtKey = -1;
    float modelLongest = 1f;
    readonly List<GameObject> parts = new List<GameObject>();
}
