// Stands in for Unity (renderer components: Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Base of renderers: materials and render flags, kept as set; draws nothing.</summary>
    public class Renderer : Component
    {
        private Material[] materialSlots = new Material[0];

        /// <summary>Whether the renderer is on (a renderer is not a Behaviour, it has its own flag).</summary>
        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        /// <summary>The first material slot.</summary>
        public Material sharedMaterial
        {
            get => materialSlots.Length > 0 ? materialSlots[0] : null;
            set
            {
                // A new array each time: a clone made by Instantiate shares the old one.
                Material[] slots = materialSlots.Length > 0 ? (Material[])materialSlots.Clone() : new Material[1];
                slots[0] = value;
                materialSlots = slots;
            }
        }

        /// <summary>All material slots (a copy of the array, the same materials).</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materialSlots.Clone();
            set => materialSlots = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>World-space bounds: the local bounds' eight corners through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Vector3 min = local.min;
                Vector3 max = local.max;
                Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        /// <summary>Sets the property overrides of the whole renderer (null clears them); nothing draws here, so they are not kept.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
        }

        /// <summary>Sets the property overrides of one material slot (null clears them); only the slot is checked here.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex < 0 || materialIndex >= materialSlots.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(materialIndex));
            }
        }

        /// <summary>Local bounds of what this renderer draws.</summary>
        protected virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>Holds the mesh a MeshRenderer on the same object draws.</summary>
    public class MeshFilter : Component
    {
        /// <summary>The mesh asset.</summary>
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws the mesh of the MeshFilter on the same object (in Unity; nothing here).</summary>
    public class MeshRenderer : Renderer
    {
        /// <inheritdoc/>
        protected override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalBounds();
        }
    }

    /// <summary>A renderer for skinned meshes; here it holds its mesh like a MeshRenderer.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>The skinned mesh.</summary>
        public Mesh sharedMesh { get; set; }

        /// <inheritdoc/>
        protected override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }
}
