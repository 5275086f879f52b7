// Stand-in for the Unity engine's rendering objects: meshes keep what is uploaded, materials, shaders and
// textures keep their properties, and LoadImage reads an image's size from its header. Nothing is drawn:
// there is no renderer, so rendering a camera fails with a clear message.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private int[][] _triangles = { Array.Empty<int>() };

        /// <summary>
        /// An empty body in this stub; in Unity this marks the mesh for frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _triangles = new int[_triangles.Length][];
            Array.Fill(_triangles, Array.Empty<int>());
        }

        // The engine copies what is uploaded.
        public Il2CppStructArray<Vector3> vertices { get => new(_vertices.ToArray()); set => _vertices = value.ToArray(); }
        public Il2CppStructArray<Vector3> normals { get => new(_normals.ToArray()); set => _normals = value.ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => new(_uv.ToArray()); set => _uv = value.ToArray(); }
        public Il2CppStructArray<int> triangles { get => new(_triangles.SelectMany(t => t).ToArray()); set => _triangles = new[] { value.ToArray() }; }
        public int vertexCount => _vertices.Length;

        public int subMeshCount
        {
            get => _triangles.Length;
            set
            {
                var t = new int[value][];
                for (int i = 0; i < value; i++) t[i] = i < _triangles.Length ? _triangles[i] : Array.Empty<int>();
                _triangles = t;
            }
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => _triangles[submesh] = triangles.ToArray();
        public Il2CppStructArray<int> GetTriangles(int submesh) => new(_triangles[submesh].ToArray());

        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices[0], hi = lo;
            foreach (var v in _vertices)
                for (int i = 0; i < 3; i++) { lo[i] = MathF.Min(lo[i], v[i]); hi[i] = MathF.Max(hi[i], v[i]); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class Shader : Object
    {
        // The shaders this engine has, with their properties.
        private static readonly Dictionary<string, string[]> Known = new()
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_BaseMap", "_Smoothness", "_Metallic" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseColor", "_BaseMap" },
        };
        private static readonly Dictionary<string, Shader> Loaded = new();

        internal string[] Properties = Array.Empty<string>();
        /// <summary>
        /// Fixed at true in this stub, unlike Unity, where it reports whether the shader can run on
        /// the current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Only the two names listed in Known are found here, while Unity can find any shader in
        /// the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out var props)) return null;
            if (!Loaded.TryGetValue(name, out var s) || s == null)
                Loaded[name] = s = new Shader { name = name, Properties = props };
            return s;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => shader != null && shader.Properties.Contains(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;

        /// <summary>The shader's main texture: _MainTex, or URP's _BaseMap.</summary>
        public Texture mainTexture => GetTexture("_MainTex") ?? GetTexture("_BaseMap");
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain arguments are ignored in this stub. Only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// An empty body in this stub: the colors are dropped. Unity stores them in the texture.
        /// </summary>
        public void SetPixels(Il2CppStructArray<Color> colors) { }
        /// <summary>
        /// An empty body in this stub, where Unity uploads the pixels set so far to the graphics
        /// card.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        public void ReadPixels(Rect source, int destX, int destY)
            => throw new InvalidOperationException("The stand-in engine has no renderer, so there are no pixels to read.");
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// An empty body in this stub; Unity frees the texture's hardware resources here.
        /// </summary>
        public void Release() { }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        public void Render()
            => throw new InvalidOperationException("The stand-in engine has no renderer: nothing can be drawn or captured.");
    }

    public static class ImageConversion
    {
        /// <summary>Takes a JPEG's or a PNG's size from its header; anything else fails.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            // Only the width and height are taken here. Unity decodes the pixels into the texture,
            // which also gets that size.
            byte[] b = data;
            if (!Size(b, out int w, out int h)) return false;
            tex.width = w;
            tex.height = h;
            return true;
        }

        private static bool Size(byte[] b, out int w, out int h)
        {
            w = h = 0;
            if (b.Length > 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            {
                w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
                h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
                return w > 0 && h > 0;
            }
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            // JPEG: walk the marker segments to the frame header (SOF0..SOF15 but DHT, JPG and DAC).
            for (int i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) return false;
                byte m = b[i + 1];
                if (m == 0xFF) { i++; continue; }
                int len = b[i + 2] << 8 | b[i + 3];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    h = b[i + 5] << 8 | b[i + 6];
                    w = b[i + 7] << 8 | b[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
            => throw new InvalidOperationException("The stand-in engine draws no pixels to encode.");
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new(0);

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new(new[] { value });
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
