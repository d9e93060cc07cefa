/*
 * A managed component holding an unlit shader, mesh caches keyed by shape tuples, a material cache
 * per TeamID, and two material arrays.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Scripting;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Rendering;

public class ConeLineRenderData : IComponentData
{
    public Shader UnlitShader;
    /// <summary>
    /// Keys pair a beam flag with exact width and alpha, so each distinct float pair gets its own
    /// mesh.
    /// </summary>
    public Dictionary<(bool beam, float width, float alpha), Mesh> MeshCache;
    public Dictionary<TeamID, Material> MaterialCache;
    public Dictionary<(float len, float width, float alpha, int oct), Mesh> FlameMeshCache;
    public Dictionary<(bool beam, float width, float alpha), Mesh> RimMeshCache;
    public Material[] FlameMaterials;
    public Material[] TintMaterials;
}
