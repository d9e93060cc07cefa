using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Animates a pumpjack model built from its named parts: the static "Base", the "Rotor" that
/// spins, and an optional walking "Beam" that rocks in step with the rotor. Each moving part turns
/// about the centre of its own mesh. Disabling the component freezes the pump.
/// </summary>
public class PumpjackAnimator : MonoBehaviour
{
    /// <summary>Part names looked for in a prefab; a mesh is matched when its object or mesh name contains one.</summary>
    public const string BasePart = "Base";
    public const string RotorPart = "Rotor";
    public const string BeamPart = "Beam";

    /// <summary>Rotor turn rate in degrees per second.</summary>
    public float rotorDegreesPerSecond = 180f;

    /// <summary>How far the beam tips each way, in degrees.</summary>
    public float beamDegrees = 12f;

    private Transform rotor;
    private Vector3 rotorAxis = Vector3.right;
    private Transform beam;
    private Vector3 beamAxis = Vector3.right;
    private float angle;

    /// <summary>
    /// The pumpjack's part meshes by part name, or null when the prefab is missing or lacks the
    /// base or the rotor (callers then show the model as one static mesh).
    /// </summary>
    public static Dictionary<string, Mesh> CollectParts(GameObject prefab)
    {
        if (prefab == null) return null;
        var parts = new Dictionary<string, Mesh>();
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            string name = PartName(filter.gameObject.name) ?? PartName(filter.sharedMesh.name);
            // The first mesh found for a part wins.
            if (name != null && !parts.ContainsKey(name)) parts[name] = filter.sharedMesh;
        }
        return parts.ContainsKey(BasePart) && parts.ContainsKey(RotorPart) ? parts : null;
    }

    /// <summary>
    /// Builds the parts under <paramref name="root"/> (each sharing <paramref name="materials"/>)
    /// and adds the animator that moves them.
    /// </summary>
    public static void Build(GameObject root, Dictionary<string, Mesh> parts, Material[] materials)
    {
        var animator = root.AddComponent<PumpjackAnimator>();
        if (parts == null) return;
        if (parts.TryGetValue(BasePart, out Mesh baseMesh))
        {
            MakePart(root.transform, BasePart, baseMesh, materials);
        }
        if (parts.TryGetValue(RotorPart, out Mesh rotorMesh))
        {
            animator.rotor = MakePart(root.transform, RotorPart, rotorMesh, materials);
            // A rotor is a disc: it spins about its thinnest extent.
            animator.rotorAxis = ThinnestAxis(rotorMesh.bounds.size);
        }
        if (parts.TryGetValue(BeamPart, out Mesh beamMesh))
        {
            animator.beam = MakePart(root.transform, BeamPart, beamMesh, materials);
            // The beam rocks about the level axis square to its length.
            Vector3 size = beamMesh.bounds.size;
            animator.beamAxis = size.z >= size.x ? Vector3.right : Vector3.forward;
        }
    }

    private void Update()
    {
        angle = Mathf.Repeat(angle + rotorDegreesPerSecond * Time.deltaTime, 360f);
        if (rotor != null) rotor.localRotation = Quaternion.AngleAxis(angle, rotorAxis);
        if (beam != null)
        {
            // One rock per rotor turn.
            beam.localRotation = Quaternion.AngleAxis(Mathf.Sin(angle * Mathf.Deg2Rad) * beamDegrees, beamAxis);
        }
    }

    /// <summary>The canonical part name a child or mesh name stands for, or null.</summary>
    private static string PartName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (string part in new[] { BasePart, RotorPart, BeamPart })
        {
            if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return part;
        }
        return null;
    }

    /// <summary>
    /// A pivot object at the mesh's centre with the mesh drawn beneath it, offset back so the
    /// part sits where it was modelled; the pivot is what turns.
    /// </summary>
    private static Transform MakePart(Transform parent, string name, Mesh mesh, Material[] materials)
    {
        var pivot = new GameObject(name);
        pivot.transform.SetParent(parent, false);
        pivot.transform.localPosition = mesh.bounds.center;
        var body = new GameObject(name + "Mesh");
        body.transform.SetParent(pivot.transform, false);
        body.transform.localPosition = -mesh.bounds.center;
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = body.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return pivot.transform;
    }

    private static Vector3 ThinnestAxis(Vector3 size)
    {
        if (size.x <= size.y && size.x <= size.z) return Vector3.right;
        return size.y <= size.z ? Vector3.up : Vector3.forward;
    }
}
