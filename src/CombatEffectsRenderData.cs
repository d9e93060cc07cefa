/*
 * A managed class component whose only content is one RenderMeshArray.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Scripting;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Rendering;

public class CombatEffectsRenderData : IComponentData
{
    public RenderMeshArray RenderMeshArray;
}
