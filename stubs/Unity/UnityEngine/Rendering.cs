// Stands in for Unity (rendering assets: Mesh, Shader, Material, textures, Graphics).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Pixel layout of a texture.</summary>
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    /// <summary>Pixel layout of a render texture.</summary>
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    /// <summary>How a texture is sampled between texels.</summary>
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    /// <summary>How texture coordinates outside 0..1 are treated.</summary>
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    /// <summary>Which motion vectors a renderer writes.</summary>
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2,
    }

    /// <summary>How a material's emission takes part in global illumination.</summary>
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3,
    }

    /// <summary>A triangle mesh: holds its vertex streams, sub-mesh index lists and bounds.</summary>
    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds meshBounds;

        /// <summary>Index size; UInt16 limits a mesh to 65535 vertices in Unity.</summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>Vertex positions (a copy, as in Unity).</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        /// <summary>First texture coordinate channel (a copy).</summary>
        public Vector2[] uv
        {
            get => (Vector2[])uvArray.Clone();
            set => uvArray = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        /// <summary>All sub-meshes' triangle indices joined (setting makes one sub-mesh).</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] list in subMeshes)
                {
                    all.AddRange(list);
                }
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(value != null ? (int[])value.Clone() : new int[0]);
                CheckIndices(subMeshes[0]);
                RecalculateBounds();
            }
        }

        /// <summary>Number of sub-meshes; growing adds empty ones, shrinking drops the last.</summary>
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                while (subMeshes.Count > value)
                {
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                }
            }
        }

        /// <summary>Local-space bounds; set by RecalculateBounds or by hand.</summary>
        public Bounds bounds
        {
            get => meshBounds;
            set => meshBounds = value;
        }

        /// <summary>Sets the vertex positions.</summary>
        public void SetVertices(List<Vector3> inVertices) => vertexArray = inVertices != null ? inVertices.ToArray() : new Vector3[0];

        /// <summary>Sets the vertex positions.</summary>
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        /// <summary>Sets the triangle indices of one sub-mesh and recalculates the bounds.</summary>
        public void SetTriangles(int[] inTriangles, int submesh)
        {
            SetTriangles(inTriangles, submesh, true);
        }

        /// <summary>Sets the triangle indices of one sub-mesh.</summary>
        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                throw new ArgumentException($"Mesh.SetTriangles: sub-mesh {submesh} is out of range ({subMeshes.Count} sub-meshes).");
            }
            if (inTriangles != null && inTriangles.Length % 3 != 0)
            {
                throw new ArgumentException("Mesh.SetTriangles: the index count must be a multiple of 3.");
            }
            int[] copy = inTriangles != null ? (int[])inTriangles.Clone() : new int[0];
            CheckIndices(copy);
            subMeshes[submesh] = copy;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        /// <summary>Sets the triangle indices of one sub-mesh.</summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles?.ToArray(), submesh, true);

        /// <summary>Sets a texture coordinate channel (only channel 0 is kept).</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uvArray = uvs != null ? uvs.ToArray() : new Vector2[0];
            }
        }

        /// <summary>Sets a texture coordinate channel (only channel 0 is kept).</summary>
        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel == 0)
            {
                uv = uvs;
            }
        }

        /// <summary>Hints that the mesh changes often; does nothing here.</summary>
        public void MarkDynamic()
        {
        }

        /// <summary>Drops all vertex data and indices (sub-mesh count becomes 1).</summary>
        public void Clear()
        {
            vertexArray = new Vector3[0];
            uvArray = new Vector2[0];
            subMeshes.Clear();
            subMeshes.Add(new int[0]);
            meshBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>Bounds from the vertices that the triangles use (all vertices when no triangles).</summary>
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                meshBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertexArray[0];
            Vector3 max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            meshBounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Vertex normals in Unity; nothing is drawn here, so none are kept.</summary>
        public void RecalculateNormals()
        {
        }

        private void CheckIndices(int[] indices)
        {
            foreach (int index in indices)
            {
                if (index < 0 || index >= vertexArray.Length)
                {
                    throw new ArgumentException($"Mesh '{name}': index {index} is out of range ({vertexArray.Length} vertices).");
                }
            }
        }
    }

    /// <summary>A shader, known by name only; draws nothing.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        /// <summary>Makes a named shader.</summary>
        public Shader(string shaderName)
        {
            name = shaderName;
        }

        /// <summary>A shader with that name (the stand-in never returns null).</summary>
        public static Shader Find(string shaderName) => new Shader(shaderName);

        /// <summary>A stable id per property name, the same for the whole process.</summary>
        public static int PropertyToID(string propertyName)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(propertyName, out int id))
                {
                    id = propertyIds.Count + 1;
                    propertyIds[propertyName] = id;
                }
                return id;
            }
        }

        /// <summary>The name an id was made from, or null.</summary>
        internal static string IdToName(int id)
        {
            lock (propertyIds)
            {
                foreach (KeyValuePair<string, int> pair in propertyIds)
                {
                    if (pair.Value == id)
                    {
                        return pair.Key;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>Named property values (colours, floats, vectors, textures), kept by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyStore
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public T Get<T>(string key, T fallback) => Values.TryGetValue(key, out object v) && v is T t ? t : fallback;

        /// <summary>The property name behind an id from Shader.PropertyToID.</summary>
        public static string Key(int id) => Shader.IdToName(id) ?? ("#" + id);
    }

    /// <summary>A material: a shader and the property values set on it.</summary>
    public class Material : Object
    {
        private readonly PropertyStore bag = new PropertyStore();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        /// <summary>A blank material on a "Standard" shader (what Resources gives for a material file).</summary>
        internal Material() : this(new Shader("Standard"))
        {
        }

        /// <summary>A material using a shader (null is refused, as by Unity).</summary>
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        /// <summary>A copy of another material's shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> pair in source.bag.Values)
            {
                bag.Values[pair.Key] = pair.Value;
            }
            keywords.UnionWith(source.keywords);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>The shader.</summary>
        public Shader shader { get; set; }

        /// <summary>The render queue; -1 (the shader's own) reads as Geometry (2000).</summary>
        public int renderQueue
        {
            get => queue >= 0 ? queue : (int)RenderQueue.Geometry;
            set => queue = value;
        }

        /// <summary>"_Color" (white when unset).</summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>"_MainTex".</summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>GPU instancing flag (recorded).</summary>
        public bool enableInstancing { get; set; }

        /// <summary>Emission GI flags (recorded).</summary>
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>Whether a value was ever set under that name.</summary>
        public bool HasProperty(string propertyName) => bag.Values.ContainsKey(propertyName);

        /// <summary>Whether a value was ever set under that id.</summary>
        public bool HasProperty(int nameID) => HasProperty(PropertyStore.Key(nameID));

        public void SetColor(string propertyName, Color value) => bag.Values[propertyName] = value;
        public void SetColor(int nameID, Color value) => SetColor(PropertyStore.Key(nameID), value);
        public Color GetColor(string propertyName) => bag.Get(propertyName, Color.white);
        public Color GetColor(int nameID) => GetColor(PropertyStore.Key(nameID));
        public void SetFloat(string propertyName, float value) => bag.Values[propertyName] = value;
        public void SetFloat(int nameID, float value) => SetFloat(PropertyStore.Key(nameID), value);
        public float GetFloat(string propertyName) => bag.Get(propertyName, 0f);
        public float GetFloat(int nameID) => GetFloat(PropertyStore.Key(nameID));

        /// <summary>Stored as a float, as Unity does.</summary>
        public void SetInt(string propertyName, int value) => SetFloat(propertyName, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string propertyName) => (int)GetFloat(propertyName);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetVector(string propertyName, Vector4 value) => bag.Values[propertyName] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(PropertyStore.Key(nameID), value);
        public Vector4 GetVector(string propertyName) => bag.Get(propertyName, Vector4.zero);
        public void SetTexture(string propertyName, Texture value) => bag.Values[propertyName] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(PropertyStore.Key(nameID), value);
        public Texture GetTexture(string propertyName) => bag.Get<Texture>(propertyName, null);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        /// <summary>Sets a shader tag override, e.g. RenderType (nothing renders here, so it is not kept).</summary>
        public void SetOverrideTag(string tag, string val)
        {
        }

        /// <summary>Enables or disables a shader pass by its light mode name (not kept here).</summary>
        public void SetShaderPassEnabled(string passName, bool enabled)
        {
        }
    }

    /// <summary>Per-draw property overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Store = new PropertyStore();

        public void SetColor(string propertyName, Color value) => Store.Values[propertyName] = value;
        public void SetColor(int nameID, Color value) => SetColor(PropertyStore.Key(nameID), value);
        public Color GetColor(string propertyName) => Store.Get(propertyName, Color.clear);
        public void SetFloat(string propertyName, float value) => Store.Values[propertyName] = value;
        public void SetFloat(int nameID, float value) => SetFloat(PropertyStore.Key(nameID), value);
        public float GetFloat(string propertyName) => Store.Get(propertyName, 0f);
        public void SetVector(string propertyName, Vector4 value) => Store.Values[propertyName] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(PropertyStore.Key(nameID), value);
        public Vector4 GetVector(string propertyName) => Store.Get(propertyName, Vector4.zero);

        /// <summary>Removes every value.</summary>
        public void Clear() => Store.Values.Clear();
    }

    /// <summary>Base of textures: size and sampling state.</summary>
    public class Texture : Object
    {
        /// <summary>Width in pixels.</summary>
        public int width { get; protected set; }

        /// <summary>Height in pixels.</summary>
        public int height { get; protected set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A CPU-side texture: a pixel array (row 0 at the bottom, as in Unity).</summary>
    public class Texture2D : Texture
    {
        private Color[] pixels;

        /// <summary>A blank 1x1 texture (what Resources gives for an image file: its pixels are not read).</summary>
        internal Texture2D() : this(1, 1, TextureFormat.RGBA32, false)
        {
        }

        /// <summary>A width x height RGBA32 texture with mip maps, all pixels clear.</summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>A width x height texture of that format.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException($"Texture2D: bad size {width}x{height}.");
            }
            base.width = width;
            base.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        /// <summary>The pixel format.</summary>
        public TextureFormat format { get; }

        /// <summary>Sets one pixel; x,y outside the texture wrap or clamp by wrapMode.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            pixels[Index(x, y)] = color;
        }

        /// <summary>Replaces all pixels (row by row, bottom first).</summary>
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            CheckLength(colors.Length);
            pixels = (Color[])colors.Clone();
        }

        /// <summary>Replaces all pixels from 32-bit colours.</summary>
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            CheckLength(colors.Length);
            for (int i = 0; i < colors.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        /// <summary>Changes the size; every pixel becomes clear.</summary>
        public bool Reinitialize(int newWidth, int newHeight)
        {
            if (newWidth <= 0 || newHeight <= 0)
            {
                throw new ArgumentException($"Texture2D.Reinitialize: bad size {newWidth}x{newHeight}.");
            }
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
            return true;
        }

        /// <summary>Uploads to the GPU in Unity; does nothing here. After makeNoLongerReadable the pixels can no longer be read or written, as in Unity.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        /// <summary>Whether the pixels can be read and written from the CPU.</summary>
        public bool isReadable { get; private set; } = true;

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException($"Texture2D '{name}' is not readable: Apply(..., makeNoLongerReadable: true) was called.");
            }
        }

        private void CheckLength(int length)
        {
            if (length != width * height)
            {
                throw new ArgumentException($"Texture2D '{name}': {length} pixels given, {width * height} needed.");
            }
        }

        private int Index(int x, int y)
        {
            x = Wrap(x, width);
            y = Wrap(y, height);
            return y * width + x;
        }

        private int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                v %= size;
                return v < 0 ? v + size : v;
            }
            return Math.Clamp(v, 0, size - 1);
        }
    }

    /// <summary>A render target; holds its description, renders nothing.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>A render texture of that size, depth bits and format.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        private bool created;

        /// <summary>Whether Create was called and Release not since.</summary>
        public bool IsCreated() => created;

        /// <summary>Marks the texture created; returns true.</summary>
        public bool Create()
        {
            created = true;
            return true;
        }

        /// <summary>Marks the texture released.</summary>
        public void Release() => created = false;
    }

    /// <summary>Immediate drawing; the stand-in draws nothing.</summary>
    public static class Graphics
    {
        /// <summary>Queues a mesh draw in Unity; does nothing here.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
        }

        /// <summary>Queues a mesh draw in Unity; does nothing here.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
        }
    }
}
