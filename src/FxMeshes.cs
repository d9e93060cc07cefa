/*
 * Builds small procedural meshes on first request and holds them in static fields, and hands out
 * team-tinted materials cached by every parameter that changes them. Sphere and rock share one
 * latitude-longitude builder that differs only in resolution and radial noise, and all meshes pass
 * through one step that uploads geometry and recomputes normals and bounds.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

/// <summary>Shared runtime meshes and cached materials for team-tinted unit effects.</summary>
public static class FxMeshes
{
    static Mesh sphere, rock, cube;
    static readonly Dictionary<ulong, Material> materials = new Dictionary<ulong, Material>();

    public static Mesh Sphere()
    {
        // The null test also rebuilds a mesh whose Unity object was destroyed.
        if (sphere == null) sphere = BuildSphere("FxSphere", 10, 6, 0.5f, 0f, 0);
        return sphere;
    }

    /// <summary>Noisy low-poly sphere for boulder sprays.</summary>
    public static Mesh Rock()
    {
        if (rock == null) rock = BuildSphere("FxRock", 6, 4, 0.5f, 0.32f, 11);
        return rock;
    }

    /// <summary>Small cube with a half-extent of 0.08.</summary>
    public static Mesh Cube()
    {
        if (cube == null) cube = BuildCube("FxCube", 0.08f);
        return cube;
    }

    /// <summary>Cached team material. overlay disables depth writes, always passes the
    /// depth test and moves it into the transparent queue.</summary>
    public static Material GetMaterial(Shader shader, uint packed, float boost, bool overlay, int queueBump = 0)
    {
        // Key layout: color in bits 0-31, boost in tenths from bit 32, overlay at bit 48 and
        // queueBump from bit 49. A boost of 1.5 adds 15 << 32, and boosts that round to the same
        // tenth share a material.
        ulong key = (ulong)packed
            | ((ulong)Mathf.RoundToInt(boost * 10f) << 32)
            | (overlay ? (1ul << 48) : 0ul)
            | ((ulong)queueBump << 49);
        if (!materials.TryGetValue(key, out var mat) || mat == null)
        {
            var c = TracerPalette.Glow(packed, boost);
            mat = new Material(shader);
            mat.SetColor("_BaseColor", new Color(c.x, c.y, c.z, 1f));
            // Zero matches CullMode.Off, so both faces are drawn.
            mat.SetFloat("_Cull", 0f);
            if (overlay)
            {
                mat.SetFloat("_ZWrite", 0f);
                // Eight matches CompareFunction.Always; 3000 is the Transparent queue, offset by
                // queueBump to order overlays.
                mat.SetFloat("_ZTest", 8f);
                mat.renderQueue = 3000 + queueBump;
            }
            materials[key] = mat;
        }
        return mat;
    }

    static Mesh BuildSphere(string name, int lon, int lat, float radius, float jitter, int seed)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (int y = 0; y <= lat; y++)
        {
            float v = Mathf.PI * y / lat;
            for (int x = 0; x < lon; x++)
            {
                float u = 2f * Mathf.PI * x / lon;
                float scale = 1f;
                // Hash01 lies in [0, 1), so scale lies in [1 - jitter, 1 + jitter); the rock's
                // radii span about 0.34 to 0.66.
                if (jitter > 0f) scale += jitter * (Hash01(seed + y * 31 + x * 7) * 2f - 1f);
                // Pole rings collapse to one point because sin(v) is 0 there, so their noise
                // ignores x to keep every pole vertex together.
                if (y == 0 || y == lat) scale = 1f + (jitter > 0f ? jitter * (Hash01(seed + y * 31) * 2f - 1f) : 0f);
                vertices.Add(new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u)) * (radius * scale));
            }
        }

        for (int y = 0; y < lat; y++)
        {
            for (int x = 0; x < lon; x++)
            {
                int a = y * lon + x;
                // The modulo wraps the last column back to column 0 and closes the seam; the
                // default sphere ends with 70 vertices and 120 triangles.
                int b = y * lon + (x + 1) % lon;
                int c = (y + 1) * lon + x;
                int d = (y + 1) * lon + (x + 1) % lon;
                triangles.Add(a); triangles.Add(c); triangles.Add(b);
                triangles.Add(b); triangles.Add(c); triangles.Add(d);
            }
        }

        return Finish(name, vertices, triangles);
    }

    static Mesh BuildCube(string name, float h)
    {
        var v = new List<Vector3>
        {
            new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(-h, h, -h),
            new Vector3(-h, -h,  h), new Vector3(h, -h,  h), new Vector3(h, h,  h), new Vector3(-h, h,  h),
        };
        var t = new List<int>
        {
            0, 2, 1, 0, 3, 2,
            4, 5, 6, 4, 6, 7,
            0, 1, 5, 0, 5, 4,
            3, 6, 2, 3, 7, 6,
            0, 4, 7, 0, 7, 3,
            1, 2, 6, 1, 6, 5,
        };
        return Finish(name, v, t);
    }

    static Mesh Finish(string name, List<Vector3> vertices, List<int> triangles)
    {
        var m = new Mesh { name = name };
        m.SetVertices(vertices);
        m.SetTriangles(triangles, 0);
        // Normals are averaged across shared vertices, so even the eight-vertex cube shades
        // smoothly rather than faceted.
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    static float Hash01(int n)
    {
        float s = Mathf.Sin(n * 127.1f) * 43758.5453f;
        return s - Mathf.Floor(s);
    }
}
