using Unity.Entities;
using UnityEngine;
using UnityEngine.Scripting;
using Unity.Collections;
using Unity.Rendering;

// A class singleton (like the other effect channels) holding the render mesh array.
public class ArcDetonationRenderData : IComponentData
{
    /// <summary>
    /// Class component so it can hold the managed RenderMeshArray, which a struct component cannot.
    /// </summary>
    public RenderMeshArray RenderMeshArray;
}
