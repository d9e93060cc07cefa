/*
 * A managed component holding an unlit shader, one shared BeamMesh, and materials cached per
 * TeamID.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Scripting;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Rendering;

public class LaserTracerRenderData : IComponentData
{
    public Shader UnlitShader;
    public Mesh BeamMesh;
    public Dictionary<TeamID, Material> MaterialCache;
}
