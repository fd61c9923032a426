// A stand-in for the game engine's drawing (not the engine itself): nothing is drawn, but shaders,
// materials, renderers, meshes, lights and cameras hold what the plug-in sets, for a reader to see.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> globals = new Dictionary<int, Vector4>();

        // The shaders this stand-in holds, each with its colour properties: the engine's, the game's and
        // a Waterfall mod's.
        private static readonly Shader[] held =
        {
            new Shader("KSP/Emissive/Diffuse", "_Color", "_EmissiveColor"),
            new Shader("KSP/Particles/Additive", "_TintColor"),
            new Shader("Legacy Shaders/Particles/Additive", "_TintColor"),
            new Shader("Waterfall/Additive", "_StartTint", "_EndTint"),
        };

        private readonly HashSet<int> properties = new HashSet<int>();

        private Shader(string name, params string[] colours)
        {
            this.name = name;
            foreach (string c in colours) properties.Add(PropertyToID(c));
        }

        /// <summary>
        /// Only the four held names are found here, and any other gives null, where Unity finds any
        /// shader the build includes.
        /// </summary>
        public static Shader Find(string name)
        {
            foreach (Shader s in held) if (s.name == name) return s;
            return null;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        // What the shaders share; zero for one nothing has set.
        public static Vector4 GetGlobalVector(int id)
        {
            // Nothing here fills the shared values, so every id gives zero, where Unity returns
            // what Shader.SetGlobalVector last set.
            Vector4 v;
            return globals.TryGetValue(id, out v) ? v : new Vector4(0f, 0f, 0f, 0f);
        }

        internal bool Has(int id) { return properties.Contains(id); }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> colours = new Dictionary<int, Color>();

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name + " (Instance)";
            foreach (KeyValuePair<int, Color> c in source.colours) colours[c.Key] = c.Value;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        /// <summary>
        /// Only the colour properties listed for each held shader count here, so a texture or float
        /// property gives false, unlike Unity, which checks every property the shader declares.
        /// </summary>
        public bool HasProperty(int id) { return shader != null && shader.Has(id); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int id, Color value) { colours[id] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public Color GetColor(int id)
        {
            Color c;
            return colours.TryGetValue(id, out c) ? c : new Color(0f, 0f, 0f, 0f);
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        /// <summary>
        /// The format and mip chain are ignored here, where Unity makes the texture in that format
        /// and with mipmaps when asked; only a pixel copy of width times height is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colours)
        {
            if (pixels == null) throw new InvalidOperationException("texture " + name + " is not readable");
            Array.Copy(colours, pixels, pixels.Length);
        }

        // Nothing is uploaded here; a texture made unreadable drops its copy.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] spots = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])spots.Clone(); }
            set { spots = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Color32[] colors32 { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }

        public void MarkDynamic() { }

        private void RecalculateBounds() { bounds = Around(spots); }

        // The smallest box along the axes round the points; an empty one round none.
        internal static Bounds Around(Vector3[] points)
        {
            if (points.Length == 0) return new Bounds();
            Vector3 lo = points[0], hi = points[0];
            foreach (Vector3 v in points)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material own;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get; set; }

        // Read, it gives this renderer a copy of its own, so changing it changes no other renderer.
        public Material material
        {
            get
            {
                if (own == null && sharedMaterial != null) sharedMaterial = own = new Material(sharedMaterial);
                return own;
            }
        }

        // In the world: the mesh's box turned and moved with the transform; a point where there is none.
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return base.bounds;
                Bounds local = f.sharedMesh.bounds;
                Vector3[] corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -local.extents.x : local.extents.x,
                        (i & 2) == 0 ? -local.extents.y : local.extents.y, (i & 4) == 0 ? -local.extents.z : local.extents.z);
                    corners[i] = transform.position + transform.rotation * corner;
                }
                return Mesh.Around(corners);
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    // Nothing is simulated here, so there are no particles to clear.
    public sealed class ParticleSystem : Component
    {
        public void Clear(bool withChildren) { }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // Raised for each enabled camera as it is about to draw.
        public static CameraCallback onPreCull;
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
    }

    /// <summary>
    /// The style is ignored in this stub, where Unity lays the label out with it, font size
    /// included.
    /// </summary>
    public static class GUILayout
    {
        // A label in a window: here, a line on standard output.
        public static void Label(string text, GUIStyle style) { Console.WriteLine(text); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
