using System;
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;

/// <summary>
/// The unit models' separately drawn parts. A model's parts are the meshes of its equipment
/// prefab (Resources/UnitParts/&lt;model&gt;, a sibling of the model prefab in
/// Resources/UnitModels), each placed at its pivot in model space; its body motion comes from a
/// <see cref="BodyMotionAuthoring"/> on either prefab. A part moves by the
/// <see cref="PartMotionKind"/> its object name starts with ("Spin_Rotor", "Aim_Turret"...).
/// Sets are built on first use and cached by model name.
/// </summary>
public static class UnitPartLibrary
{
    /// <summary>Folder of the equipment prefabs under Resources.</summary>
    public const string PartsFolder = "UnitParts/";

    private static readonly Dictionary<string, PartSet> setCache = new Dictionary<string, PartSet>();
    private static readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();
    private static Mesh placeholderBody;
    private static Material placeholderMaterial;

    /// <summary>One separately drawn part of a model, in model space.</summary>
    public class Part
    {
        /// <summary>Material of each submesh, as indices into the set's <see cref="PartSet.Array"/>.</summary>
        public int[] MaterialIndices;
        /// <summary>Mesh index in the set's array.</summary>
        public int MeshIndex;
        /// <summary>Index of the part this one is mounted on, or -1.</summary>
        public int ParentIndex = -1;
        public PartMotionKind Kind;
        /// <summary>Where the part sits (and turns about) in model space.</summary>
        public float3 Pivot;
        public quaternion BaseRotation = quaternion.identity;
        public float3 BaseScale = new float3(1f, 1f, 1f);
        /// <summary>Deploy parts: folded rotation and offset when packed, and the swing-out arc between.</summary>
        public quaternion PackRotation = quaternion.identity;
        public float3 PackOffset;
        public float3 PackArc;
        /// <summary>Span of the deploy progress (0-1) over which this part unfolds.</summary>
        public float DeployStart;
        public float DeployEnd = 1f;
        /// <summary>Idle rate of the part's motion (radians per second for spinning parts).</summary>
        public float RestSpeed;
        /// <summary>Aim parts: turn limits (radians) and slew rate (radians per second).</summary>
        public float AimYawLimit = math.PI;
        public float AimPitchLimit;
        public float AimSpeed = 4f;
    }

    /// <summary>All parts of one model, their meshes and materials, and its body motion.</summary>
    public class PartSet
    {
        public string ModelName;
        public Part[] Parts;
        public RenderMeshArray Array;

        /// <summary>True when the model's body itself moves (bob, lean, tip-back, squish).</summary>
        public bool HasBody;
        /// <summary>Walks (steps, bounce) rather than hovers.</summary>
        public bool Walk;
        public float LeanRadians;
        public float LeanReferenceSpeed = 1f;
        public float PivotHeight;
        public float StepLength = 1f;
        public float WalkBounce;
        public float WalkSwayRadians;
        public float IdleBreath;
        public float HoverAmplitude;
        public float HoverHz;
        public float WeaveAmplitude;
        public float RollRadians;
        public float TipBackRadians;
        public float TipHold;
        public float TipPivotZ;
        public float Squish;
        public float SquishHz = 1f;
        public float SquishSlug;
    }

    /// <summary>
    /// The equipment prefab drawn with a model (merged under its instance by the icon, ghost and
    /// menu stand-ins), or null when the model has none.
    /// </summary>
    public static GameObject FindPrefab(string modelName)
    {
        if (string.IsNullOrEmpty(modelName)) return null;
        if (!prefabCache.TryGetValue(modelName, out GameObject prefab))
        {
            prefab = Resources.Load<GameObject>(PartsFolder + modelName);
            prefabCache[modelName] = prefab;
        }
        return prefab;
    }

    /// <summary>
    /// The model's part set, or null when no model prefab of that name exists. A model whose art
    /// carries no mesh at all (a blank placeholder) gets one plain body block as its part, so the
    /// part proxies still stand for it.
    /// </summary>
    public static PartSet Get(string modelName)
    {
        if (string.IsNullOrEmpty(modelName)) return null;
        if (setCache.TryGetValue(modelName, out PartSet cached)) return cached;

        GameObject model = UnitModelLookup.Find(modelName);
        GameObject equipment = FindPrefab(modelName);
        PartSet set = null;
        if (model != null || equipment != null)
        {
            set = Build(modelName, model, equipment);
        }
        setCache[modelName] = set;
        return set;
    }

    private static PartSet Build(string modelName, GameObject model, GameObject equipment)
    {
        var set = new PartSet { ModelName = modelName };
        var parts = new List<Part>();
        var materials = new List<Material>();
        var meshes = new List<Mesh>();

        if (equipment != null)
        {
            var filters = equipment.GetComponentsInChildren<MeshFilter>(true);
            var partOf = new Dictionary<Transform, int>();
            Matrix4x4 rootFromWorld = equipment.transform.worldToLocalMatrix;
            foreach (MeshFilter filter in filters)
            {
                if (filter.sharedMesh == null) continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                Material[] slots = renderer != null ? renderer.sharedMaterials : new Material[0];
                var part = new Part { MeshIndex = IndexOf(meshes, filter.sharedMesh) };
                // One material per submesh; a missing slot falls back to the last one given.
                int submeshes = Math.Max(1, filter.sharedMesh.subMeshCount);
                part.MaterialIndices = new int[submeshes];
                for (int s = 0; s < submeshes; s++)
                {
                    Material material = slots.Length > 0 ? slots[Math.Min(s, slots.Length - 1)] : PlaceholderMaterial();
                    part.MaterialIndices[s] = IndexOf(materials, material ?? PlaceholderMaterial());
                }
                Matrix4x4 inModel = rootFromWorld * filter.transform.localToWorldMatrix;
                part.Pivot = inModel.MultiplyPoint3x4(Vector3.zero);
                part.BaseRotation = inModel.rotation;
                part.BaseScale = inModel.lossyScale;
                ApplyMotion(part, filter.gameObject.name);
                // Each part is mounted on its nearest ancestor that is a part too (parents come
                // first in GetComponentsInChildren).
                for (Transform up = filter.transform.parent; up != null; up = up.parent)
                {
                    if (partOf.TryGetValue(up, out int parent))
                    {
                        part.ParentIndex = parent;
                        break;
                    }
                }
                partOf[filter.transform] = parts.Count;
                parts.Add(part);
            }
        }

        if (parts.Count == 0 && !HasAnyMesh(model))
        {
            parts.Add(new Part
            {
                MeshIndex = IndexOf(meshes, PlaceholderBody()),
                MaterialIndices = new[] { IndexOf(materials, PlaceholderMaterial()) },
            });
        }

        set.Parts = parts.ToArray();
        set.Array = new RenderMeshArray(materials.ToArray(), meshes.ToArray());
        ApplyBody(set, model, equipment);
        return set;
    }

    /// <summary>Reads the body motion from a BodyMotionAuthoring on the model or its equipment.</summary>
    private static void ApplyBody(PartSet set, GameObject model, GameObject equipment)
    {
        BodyMotionAuthoring body = FirstBody(model) ?? FirstBody(equipment);
        if (body == null) return;
        set.HasBody = true;
        set.Walk = body.style == BodyMotionStyle.Walk;
        set.LeanRadians = math.radians(body.leanDegrees);
        set.LeanReferenceSpeed = body.leanReferenceSpeed > 0f ? body.leanReferenceSpeed : 1f;
        set.PivotHeight = body.pivotHeight;
        set.StepLength = body.stepLength > 0f ? body.stepLength : 1f;
        set.WalkBounce = body.walkBounce;
        set.WalkSwayRadians = math.radians(body.walkSwayDegrees);
        set.IdleBreath = body.idleBreath;
        set.HoverAmplitude = body.hoverAmplitude;
        set.HoverHz = body.hoverHz;
        set.WeaveAmplitude = body.weaveAmplitude;
        set.RollRadians = math.radians(body.rollDegrees);
        set.TipBackRadians = math.radians(body.tipBackDegrees);
        set.TipHold = body.tipHold;
        set.TipPivotZ = body.tipPivotZ;
        set.Squish = body.squish;
        set.SquishHz = body.squishHz;
        set.SquishSlug = body.squishSlug;
    }

    private static BodyMotionAuthoring FirstBody(GameObject prefab)
    {
        if (prefab == null) return null;
        var found = prefab.GetComponentsInChildren<BodyMotionAuthoring>(true);
        return found.Length > 0 ? found[0] : null;
    }

    /// <summary>
    /// The motion named by the first word of the part's object name ("Spin_Rotor" spins), with
    /// plain defaults: spinners turn at 6 rad/s, aimers slew at 4 rad/s and pitch up to 0.5 rad,
    /// deploy parts fold a quarter turn about X when packed.
    /// </summary>
    private static void ApplyMotion(Part part, string objectName)
    {
        string word = (objectName ?? "").Split('_', ' ', '.', '-')[0];
        if (!Enum.TryParse(word, true, out PartMotionKind kind) || int.TryParse(word, out _)) return;
        part.Kind = kind;
        switch (kind)
        {
            case PartMotionKind.Spin:
                part.RestSpeed = 6f;
                break;
            case PartMotionKind.Aim:
                part.AimPitchLimit = 0.5f;
                break;
            case PartMotionKind.Deploy:
                part.PackRotation = quaternion.AxisAngle(new float3(1f, 0f, 0f), -math.PI * 0.5f);
                break;
            default:
                part.RestSpeed = 1f;
                break;
        }
    }

    private static bool HasAnyMesh(GameObject model)
    {
        if (model == null) return false;
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh != null) return true;
        }
        return false;
    }

    private static int IndexOf<T>(List<T> list, T item) where T : class
    {
        int index = list.IndexOf(item);
        if (index >= 0) return index;
        list.Add(item);
        return list.Count - 1;
    }

    /// <summary>A plain block 0.6 wide and 1 high standing on the origin.</summary>
    private static Mesh PlaceholderBody()
    {
        if (placeholderBody != null) return placeholderBody;
        var min = new Vector3(-0.3f, 0f, -0.3f);
        var max = new Vector3(0.3f, 1f, 0.3f);
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        }
        // Faces as corner quads, wound outward.
        int[][] faces =
        {
            new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
            new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 },
        };
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (int[] face in faces)
        {
            int start = vertices.Count;
            foreach (int corner in face) vertices.Add(corners[corner]);
            triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }
        placeholderBody = new Mesh { name = "UnitPartPlaceholderBody" };
        placeholderBody.SetVertices(vertices);
        placeholderBody.SetTriangles(triangles, 0);
        placeholderBody.RecalculateNormals();
        placeholderBody.RecalculateBounds();
        return placeholderBody;
    }

    private static Material PlaceholderMaterial()
    {
        if (placeholderMaterial == null)
        {
            placeholderMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "UnitPartPlaceholder" };
        }
        return placeholderMaterial;
    }
}
