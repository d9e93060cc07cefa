// Stands in for Unity (GameObject.CreatePrimitive: built-in shapes with mesh, renderer and collider).
using System;

namespace UnityEngine
{
    /// <summary>Built-in shapes (Unity's numbering).</summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public sealed partial class GameObject
    {
        /// <summary>
        /// A new GameObject with a MeshFilter holding the shape's shared mesh, a MeshRenderer with
        /// a default material and a matching collider. Only the cube is built by the stand-in.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Cube)
            {
                throw new NotSupportedException($"The Unity stand-in builds only PrimitiveType.Cube, not {type}.");
            }
            var go = new GameObject("Cube");
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    /// <summary>The shared meshes and material of the built-in shapes.</summary>
    internal static class Primitives
    {
        private static Mesh cube;
        private static Material defaultMaterial;

        /// <summary>A unit cube centred on the origin: 24 vertices (4 per face, for flat normals), 12 triangles.</summary>
        public static Mesh Cube => cube ??= BuildCube();

        /// <summary>The material built-in shapes start with.</summary>
        public static Material DefaultMaterial => defaultMaterial ??= new Material(new Shader("Standard")) { name = "Default-Material" };

        private static Mesh BuildCube()
        {
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            var vertices = new Vector3[24];
            var uvs = new Vector2[24];
            var triangles = new int[36];
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f];
                // Two axes across the face, chosen so that (u x v) points along the normal.
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                Vector3 c = n * 0.5f;
                vertices[f * 4 + 0] = c - u * 0.5f - v * 0.5f;
                vertices[f * 4 + 1] = c + u * 0.5f - v * 0.5f;
                vertices[f * 4 + 2] = c + u * 0.5f + v * 0.5f;
                vertices[f * 4 + 3] = c - u * 0.5f + v * 0.5f;
                uvs[f * 4 + 0] = new Vector2(0f, 0f);
                uvs[f * 4 + 1] = new Vector2(1f, 0f);
                uvs[f * 4 + 2] = new Vector2(1f, 1f);
                uvs[f * 4 + 3] = new Vector2(0f, 1f);
                // Clockwise seen from outside, as Unity's front faces are.
                int[] quad = { 0, 2, 1, 0, 3, 2 };
                for (int i = 0; i < 6; i++)
                {
                    triangles[f * 6 + i] = f * 4 + quad[i];
                }
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
