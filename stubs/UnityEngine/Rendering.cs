// Stand-in for the Unity engine (UnityEngine): meshes, materials, textures, sprites, cameras and lights.
// No renderer is rebuilt: a camera draws nothing.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    public enum LightType
    {
        Directional = 1
    }

    public sealed class Mesh : Object
    {
        private Vector3[] meshVertices = new Vector3[0];
        private Vector3[] meshNormals = new Vector3[0];
        private Vector2[] meshUv = new Vector2[0];
        private Color[] meshColors = new Color[0];
        private int[][] submeshes = { new int[0] };
        private Bounds meshBounds;

        public Vector3[] vertices
        {
            get { return (Vector3[])meshVertices.Clone(); }
            set { meshVertices = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])meshNormals.Clone(); }
            set { meshNormals = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])meshUv.Clone(); }
            set { meshUv = (Vector2[])value.Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])meshColors.Clone(); }
            set { meshColors = (Color[])value.Clone(); }
        }

        // Every submesh's triangles, one after the other.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] submesh in submeshes)
                {
                    all.AddRange(submesh);
                }
                return all.ToArray();
            }
            set { submeshes = new[] { (int[])value.Clone() }; }
        }

        public int subMeshCount
        {
            get { return submeshes.Length; }
            set
            {
                int old = submeshes.Length;
                Array.Resize(ref submeshes, value);
                for (int i = old; i < value; i++)
                {
                    submeshes[i] = new int[0];
                }
            }
        }

        public Bounds bounds => meshBounds;

        public void SetVertices(List<Vector3> inVertices)
        {
            meshVertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            meshNormals = inNormals.ToArray();
        }

        /// <summary>
        /// The channel argument is ignored, so any channel replaces the one uv array, while Unity
        /// writes the given channel and leaves uv (channel 0) alone for other channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            meshUv = uvs.ToArray();
        }

        /// <summary>
        /// Bounds stay as they were until RecalculateBounds runs, whereas Unity's SetTriangles
        /// recalculates them by default.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            submeshes[submesh] = inTriangles.ToArray();
        }

        public void RecalculateBounds()
        {
            meshBounds = meshVertices.Length > 0 ? new Bounds(meshVertices[0], Vector3.zero) : new Bounds();
            foreach (Vector3 vertex in meshVertices)
            {
                meshBounds.Encapsulate(vertex);
            }
        }

        internal override Object Clone()
        {
            Mesh copy = (Mesh)MemberwiseClone();
            copy.submeshes = (int[][])submeshes.Clone();
            copy.name = name + "(Clone)";
            return copy;
        }

        // A box from `min` to `max`: eight corners, twelve triangles.
        internal static Mesh Box(Vector3 min, Vector3 max)
        {
            Mesh mesh = new Mesh();
            Vector3 center = (min + max) * 0.5f;
            Vector3[] corners = new Vector3[8];
            Vector3[] normals = new Vector3[8];
            Vector2[] uv = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = Corner(min, max, i);
                normals[i] = (corners[i] - center).normalized;
                uv[i] = new Vector2(i & 1, (i >> 1) & 1);
            }
            mesh.meshVertices = corners;
            mesh.meshNormals = normals;
            mesh.meshUv = uv;
            mesh.submeshes[0] = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }

        // Corner `i` (0 to 7) of the box from `min` to `max`.
        internal static Vector3 Corner(Vector3 min, Vector3 max, int i)
        {
            return new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh mesh;

        public Mesh sharedMesh
        {
            get { return mesh; }
            set { mesh = value; }
        }
    }

    public class Collider : Component
    {
    }

    public class Renderer : Component
    {
        private Material[] rendererMaterials = new Material[0];

        public Material sharedMaterial
        {
            get { return rendererMaterials.Length > 0 ? rendererMaterials[0] : null; }
            set { rendererMaterials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])rendererMaterials.Clone(); }
            set { rendererMaterials = (Material[])value.Clone(); }
        }

        // World-space bounds of the mesh beside it.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Bounds world = new Bounds(toWorld.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    world.Encapsulate(toWorld.MultiplyPoint3x4(Mesh.Corner(local.min, local.max, i)));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        /// <summary>
        /// Any name gives a shader, made and cached on first request, so Find never returns null in
        /// this stub; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader;
            if (!shaders.TryGetValue(name, out shader))
            {
                shader = new Shader();
                shader.name = name;
                shaders[name] = shader;
            }
            return shader;
        }

        public static Color GetGlobalColor(string name) => Global<Color>(name);
        public static float GetGlobalFloat(string name) => Global<float>(name);
        public static Texture GetGlobalTexture(string name) => Global<Texture>(name);
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;

        private static T Global<T>(string name)
        {
            object value;
            return globals.TryGetValue(name, out value) ? (T)value : default(T);
        }
    }

    public class Material : Object
    {
        private Shader materialShader;
        private readonly Dictionary<string, object> properties;
        private readonly List<string> keywords;
        private int queue = 2000;

        public Material(Shader shader)
        {
            materialShader = shader;
            properties = new Dictionary<string, object>();
            keywords = new List<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            materialShader = source.materialShader;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new List<string>(source.keywords);
            queue = source.queue;
        }

        public Shader shader
        {
            get { return materialShader; }
            set { materialShader = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public int renderQueue
        {
            get { return queue; }
            set { queue = value; }
        }

        public string[] shaderKeywords
        {
            get { return keywords.ToArray(); }
            set { keywords.Clear(); keywords.AddRange(value); }
        }

        /// <summary>
        /// True only for properties already set on this material, whereas Unity answers from the
        /// properties its shader declares.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => Get<Color>(name);
        public float GetFloat(string name) => Get<float>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
            {
                keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        private T Get<T>(string name)
        {
            object value;
            return properties.TryGetValue(name, out value) ? (T)value : default(T);
        }
    }

    public class Texture : Object
    {
        private int textureWidth;
        private int textureHeight;
        private TextureWrapMode textureWrapMode;
        private FilterMode textureFilterMode;
        private Color32[] texturePixels = new Color32[0];

        public int width => textureWidth;
        public int height => textureHeight;

        public TextureWrapMode wrapMode
        {
            get { return textureWrapMode; }
            set { textureWrapMode = value; }
        }

        public FilterMode filterMode
        {
            get { return textureFilterMode; }
            set { textureFilterMode = value; }
        }

        // Row after row from the bottom, as Unity lays pixels out.
        internal Color32[] Pixels
        {
            get { return texturePixels; }
            set { texturePixels = value; }
        }

        internal void Resize(int newWidth, int newHeight)
        {
            textureWidth = newWidth;
            textureHeight = newHeight;
            texturePixels = new Color32[newWidth * newHeight];
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are always kept as Color32, with
        /// no mip levels, unlike Unity, which honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                Pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            Pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])Pixels.Clone();
        }

        // The stand-in keeps pixels in memory: there is nothing to upload.
        public void Apply()
        {
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth and format arguments are ignored and each call makes a new texture; Unity
        /// hands out pooled textures, and its ReleaseTemporary returns them to the pool instead of
        /// destroying them as this stub does.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            RenderTexture texture = new RenderTexture();
            texture.Resize(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            DestroyImmediate(temp);
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D spriteTexture;

        public Texture2D texture => spriteTexture;

        /// <summary>
        /// Only the texture is kept: rect, pivot and pixelsPerUnit are ignored, unlike Unity, where
        /// they set the sprite's area, pivot and size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite sprite = new Sprite();
            sprite.spriteTexture = texture;
            return sprite;
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG through StbImageSharp into the texture, bottom row first.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.Pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            // The result is always true, while Unity returns false for data it cannot load.
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public RenderTexture targetTexture { get; set; }

        // Draws nothing: no renderer is rebuilt, so the target keeps its pixels.
        public void Render()
        {
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
    }
}
