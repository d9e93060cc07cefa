// Stands in for Unity (Unity.Rendering, Entities Graphics: render components; they are stored and draw nothing).
using System;
using Unity.Entities;
using Unity.Entities.Graphics;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.Rendering
{
    /// <summary>One (material, mesh, sub-mesh) entry of a RenderMeshArray.</summary>
    public struct MaterialMeshIndex
    {
        public int MaterialIndex;
        public int MeshIndex;
        public int SubMeshIndex;
    }

    /// <summary>The materials and meshes that entities' MaterialMeshInfo indices point into.</summary>
    public struct RenderMeshArray : ISharedComponentData, IEquatable<RenderMeshArray>
    {
        public UnityObjectRef<Material>[] MaterialReferences;
        public UnityObjectRef<Mesh>[] MeshReferences;
        public MaterialMeshIndex[] MaterialMeshIndices;

        public RenderMeshArray(Material[] materials, Mesh[] meshes, MaterialMeshIndex[] materialMeshIndices = null)
        {
            MaterialReferences = materials == null ? null : Array.ConvertAll(materials, m => (UnityObjectRef<Material>)m);
            MeshReferences = meshes == null ? null : Array.ConvertAll(meshes, m => (UnityObjectRef<Mesh>)m);
            MaterialMeshIndices = materialMeshIndices;
        }

        public RenderMeshArray(UnityObjectRef<Material>[] materials, UnityObjectRef<Mesh>[] meshes, MaterialMeshIndex[] materialMeshIndices = null)
        {
            MaterialReferences = materials;
            MeshReferences = meshes;
            MaterialMeshIndices = materialMeshIndices;
        }

        /// <summary>The mesh a MaterialMeshInfo names by array index (null for other meshes).</summary>
        public Mesh GetMesh(MaterialMeshInfo info)
        {
            if (info.Mesh >= 0 || MeshReferences == null)
            {
                return null;
            }
            int index = MaterialMeshInfo.StaticIndexToArrayIndex(info.Mesh);
            return index < MeshReferences.Length ? MeshReferences[index].Value : null;
        }

        /// <summary>Two arrays are the same when they hold the same array objects.</summary>
        public bool Equals(RenderMeshArray other) => ReferenceEquals(MaterialReferences, other.MaterialReferences)
            && ReferenceEquals(MeshReferences, other.MeshReferences) && ReferenceEquals(MaterialMeshIndices, other.MaterialMeshIndices);

        public override bool Equals(object obj) => obj is RenderMeshArray other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(
            MaterialReferences == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(MaterialReferences),
            MeshReferences == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(MeshReferences));
    }

    /// <summary>
    /// Which material and mesh an entity draws. Indices into a RenderMeshArray are stored negative
    /// ("static" indices: array index i is stored as -i - 1).
    /// </summary>
    public struct MaterialMeshInfo : IComponentData
    {
        public int Material;
        public int Mesh;
        public ushort SubMesh;

        /// <summary>True when the info names a range of MaterialMeshIndices (never made here).</summary>
        public bool HasMaterialMeshIndexRange => false;

        public static int ArrayIndexToStaticIndex(int index) => index < 0 ? index : -index - 1;

        public static int StaticIndexToArrayIndex(int staticIndex) => math.abs(staticIndex) - 1;

        /// <summary>Material at the given array index with the array's first mesh (the game's one-argument call).</summary>
        public static MaterialMeshInfo FromRenderMeshArrayIndices(int materialIndexInRenderMeshArray) =>
            FromRenderMeshArrayIndices(materialIndexInRenderMeshArray, 0);

        public static MaterialMeshInfo FromRenderMeshArrayIndices(int materialIndexInRenderMeshArray, int meshIndexInRenderMeshArray, ushort submeshIndex = 0)
        {
            return new MaterialMeshInfo
            {
                Material = ArrayIndexToStaticIndex(materialIndexInRenderMeshArray),
                Mesh = ArrayIndexToStaticIndex(meshIndexInRenderMeshArray),
                SubMesh = submeshIndex
            };
        }
    }

    /// <summary>How RenderMeshUtility.AddComponents sets the entity's filter settings.</summary>
    public struct RenderMeshDescription
    {
        public RenderFilterSettings FilterSettings;

        /// <summary>Only the filter settings are kept; the other arguments describe drawing, which never happens here.</summary>
        public RenderMeshDescription(ShadowCastingMode shadowCastingMode, bool receiveShadows = false,
            MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Camera, int layer = 0,
            uint renderingLayerMask = uint.MaxValue, LightProbeUsage lightProbeUsage = LightProbeUsage.Off,
            bool staticShadowCaster = false, int lightmapIndex = -1, float lodBias = 0f)
        {
            FilterSettings = new RenderFilterSettings
            {
                Layer = layer,
                RenderingLayerMask = renderingLayerMask,
                ShadowCastingMode = shadowCastingMode,
                ReceiveShadows = receiveShadows
            };
        }
    }

    /// <summary>Adds the components that make an entity render.</summary>
    public static class RenderMeshUtility
    {
        /// <summary>Adds RenderMeshArray, MaterialMeshInfo and RenderFilterSettings with the given values.</summary>
        public static void AddComponents(Entity entity, EntityManager entityManager, in RenderMeshDescription renderMeshDescription,
            RenderMeshArray renderMeshArray, MaterialMeshInfo materialMeshInfo = default)
        {
            entityManager.AddSharedComponentManaged(entity, renderMeshArray);
            entityManager.AddComponentData(entity, materialMeshInfo);
            entityManager.AddSharedComponent(entity, renderMeshDescription.FilterSettings);
        }
    }

    /// <summary>Tag: the entity is not drawn.</summary>
    public struct DisableRendering : IComponentData { }

    /// <summary>Per-entity base colour of URP materials.</summary>
    public struct URPMaterialPropertyBaseColor : IComponentData
    {
        public float4 Value;
    }
}
