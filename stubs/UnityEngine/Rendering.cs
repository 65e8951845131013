// Stand-in for UnityEngine's rendering types (not the real engine): plain holders of state, nothing is drawn.
// Textures keep pixels, materials keep their property values, renderers their materials and property blocks.
// AssetBundle reads the names the placeholder bundle lists from the stream it was loaded from, at each LoadAsset; each of those assets is a blank placeholder of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum LightType { Spot, Directional, Point, Area }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        private Color[] m_pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color[Math.Max(0, width * height)];
            name = "";
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>
        /// This copies only as many colours as both arrays hold and leaves the other pixels
        /// unchanged. Unity refuses an array shorter than width times height.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        /// <summary>
        /// Empty in this stub: the pixel array is already what GetPixels returns. In Unity, Apply
        /// uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from RenderTexture.active (whose pixels nothing ever draws into).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt != null ? rt.GetPixel((int)source.x + x, (int)source.y + y) : Color.clear);
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }
    }

    public partial class RenderTexture : Texture
    {
        private readonly Color[] m_pixels;
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[Math.Max(0, width * height)];
        }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (!IsNull(temp)) temp.m_destroyed = true; }
        internal Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? m_pixels[y * width + x] : Color.clear;
        /// <summary>Fills with a colour, which is all a camera "render" does here.</summary>
        internal void Fill(Color c) { for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c; }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    public sealed partial class Mesh : Object
    {
        public Mesh() { name = ""; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
    }

    /// <summary>
    /// A shader is a name and the properties it declares; Find hands out one shader per name.
    /// </summary>
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly List<string> s_ids = new List<string>();
        internal readonly List<KeyValuePair<string, ShaderPropertyType>> m_properties = new List<KeyValuePair<string, ShaderPropertyType>>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, made on the first ask and made again if the kept
            // one was destroyed. Unity returns null for a shader it does not have.
            if (!s_shaders.TryGetValue(name, out Shader s) || IsNull(s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        /// <summary>Declares a property (stand-in only: the game's prefabs describe their shaders this way).</summary>
        public Shader AddProperty(string propertyName, ShaderPropertyType type)
        {
            if (!HasProperty(propertyName)) m_properties.Add(new KeyValuePair<string, ShaderPropertyType>(propertyName, type));
            return this;
        }
        internal bool HasProperty(string propertyName) => m_properties.Any(p => p.Key == propertyName);

        public static int PropertyToID(string name)
        {
            int i = s_ids.IndexOf(name);
            if (i < 0) { s_ids.Add(name); i = s_ids.Count - 1; }
            return i + 1;
        }
        internal static string IdToName(int id) => id > 0 && id <= s_ids.Count ? s_ids[id - 1] : null;

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int index) => m_properties[index].Key;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].Value;
    }

    /// <summary>
    /// Keeps every value set on it. A property exists when its shader declares it.
    /// </summary>
    public partial class Material : Object
    {
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();
        internal HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public bool HasProperty(string name) => shader != null && shader.HasProperty(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        private T Get<T>(string key, T fallback) => key != null && m_values.TryGetValue(key, out object v) && v is T t ? t : fallback;

        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public Color GetColor(string name) => Get<Color>(name, Get(name, Vector4.zero));
        public void SetColor(string name, Color value) => m_values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => m_values[name] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => m_values[name + "_ST.scale"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => m_values[name + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => name != null && m_values.TryGetValue(name, out object v) && v is Color c ? c : default;
    }

    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.m_values = new Dictionary<string, object>(m_block.m_values);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block.m_values = new Dictionary<string, object>(properties?.m_values ?? new Dictionary<string, object>());
    }

    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public partial class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Nothing is drawn: the target is only cleared to the background colour.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }
    }

    public partial class AssetBundle : Object
    {
        private Stream m_stream;
        private readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        /// <summary>As the engine does, the bundle keeps the stream and reads its assets from it on demand, so the stream must stay open; null for an empty or missing stream.</summary>
        public static AssetBundle LoadFromStream(Stream stream)
            => stream == null || stream.Length == 0 ? null : new AssetBundle { m_stream = stream, name = "bundle" };

        /// <summary>Each asset the bundle holds (the placeholder lists their names, one a line) is a blank placeholder carrying its name (the same one for repeated asks); null for any other name.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            m_stream.Position = 0;   // a disposed stream throws here
            if (!new StreamReader(m_stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Contains(name)) return null;
            if (m_loaded.TryGetValue(typeof(T).Name + "/" + name, out Object o) && o is T hit) return hit;
            T asset = (T)Placeholder(typeof(T));
            if (asset != null) { asset.name = name; m_loaded[typeof(T).Name + "/" + name] = asset; }
            return asset;
        }

        private static Object Placeholder(Type t)
        {
            if (t == typeof(Texture2D) || t == typeof(Texture)) return new Texture2D(4, 4);
            if (t == typeof(Material)) return new Material(Shader.Find("Standard"));
            if (t == typeof(GameObject)) return new GameObject();
            return (Object)Activator.CreateInstance(t, true);
        }
    }

}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
