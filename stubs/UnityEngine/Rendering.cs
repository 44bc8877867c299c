// Stand-in for Unity's rendering objects (UnityEngine, UnityEngine.Rendering): meshes, materials,
// shaders, textures, sprites, renderers and particle systems. The stand-in is no renderer: these
// hold what is set on them and compute what the mod reads back (bounds, normals, pixels).
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the one triangle list is replaced; Unity sets the
        /// triangles of that submesh only.
        /// </summary>
        public void SetTriangles(int[] indices, int submesh) => triangles = (int[])indices.Clone();

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]];
                var n = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (var k = 0; k < 3; k++)
                {
                    sums[triangles[i + k]] += n;
                }
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        /// <summary>Tangents only feed a renderer's normal maps, and the stand-in draws nothing.</summary>
        public void RecalculateTangents()
        {
        }

        /// <summary>The built-in sphere primitive, diameter 1, as an octahedron.</summary>
        internal static Mesh Sphere()
        {
            var mesh = new Mesh { name = "Sphere" };
            mesh.vertices = new[]
            {
                new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f),
                new Vector3(0f, -0.5f, 0f), new Vector3(0f, 0f, 0.5f), new Vector3(0f, 0f, -0.5f)
            };
            mesh.triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 };
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode;
        public int sortingLayerID;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// Every shader here is a blank placeholder: the engine's own and the game's declare no
    /// properties, so no material reports one.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, so this never returns null; Unity returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public int GetPropertyCount() => 0;
        public string GetPropertyName(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public ShaderPropertyType GetPropertyType(int index) => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values;
        private readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }

        /// <summary>Only what the shader declares counts, and the blank shaders declare nothing.</summary>
        public bool HasProperty(string property) => false;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        private T Get<T>(string key, T fallback) => _values.TryGetValue(key, out var v) ? (T)v : fallback;

        public Color GetColor(string property) => Get(property, Color.clear);
        public void SetColor(string property, Color value) => _values[property] = value;
        public float GetFloat(string property) => Get(property, 0f);
        public void SetFloat(string property, float value) => _values[property] = value;
        public Vector4 GetVector(string property) => Get(property, new Vector4());
        public void SetVector(string property, Vector4 value) => _values[property] = value;
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public Vector2 GetTextureScale(string property) => Get(property + "_ST", new Vector2(1f, 1f));
        public void SetTextureScale(string property, Vector2 value) => _values[property + "_ST"] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white;

        /// <summary>
        /// The format and mip-chain arguments are ignored here, and pixels are held as Color values
        /// with no mip levels, whereas Unity uses the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[w * h];
        }

        /// <summary>Row-major from the bottom row up.</summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

        /// <summary>
        /// Coordinates index the array directly with no wrapping; Unity clamps or repeats
        /// out-of-range coordinates by the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        /// <summary>Uploads to the graphics card, which the stand-in has none of; the pixels stay readable.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // PNG rows run top down; the texture's run bottom up.
                    var i = ((height - 1 - y) * width + x) * 4;
                    _pixels[y * width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => texture.Decode(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class ParticleSystem : Component
    {
        internal ParticleSystemScalingMode scalingMode;
        internal float startSpeed = 5f;
        internal float rateOverTimeMultiplier = 10f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>A view on its system: setting a value sets the system's own.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => _system.scalingMode;
                set => _system.scalingMode = value;
            }

            public float startSpeed
            {
                get => _system.startSpeed;
                set => _system.startSpeed = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public float rateOverTimeMultiplier
            {
                get => _system.rateOverTimeMultiplier;
                set => _system.rateOverTimeMultiplier = value;
            }
        }
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local,
        Shape
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Texture
    }
}
