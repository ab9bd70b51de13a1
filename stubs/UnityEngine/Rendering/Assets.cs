// Plain stand-in for the Unity engine: rendering assets. Shader, Material (keeps its
// properties), Texture2D (keeps its pixels), Sprite (rect, pivot, pixels per unit, bounds) and
// Mesh (keeps its vertices, uvs, colours and triangles).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly string[] known = { "Universal Render Pipeline/2D/Sprite-Unlit-Default", "Sprites/Default", "Standard" };

        /// <summary>The built-in shaders by name; null for one the build does not hold.</summary>
        public static Shader Find(string name)
        {
            // Only these three names are found in this stub; Unity's Shader.Find returns any
            // shader the build includes under the given name.
            if (name == null || !known.Contains(name)) return null;
            if (!shaders.TryGetValue(name, out Shader shader))
                shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) return 0;
            lock (ids)
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return ids[name];
        }
    }

    public class Material : Object
    {
        static Material spriteDefault;
        internal static Material SpriteDefault => spriteDefault ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };

        Dictionary<int, object> values = new Dictionary<int, object>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
        }

        T Get<T>(int id, T fallback) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public Vector2 GetTextureScale(string name) => Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            // mipChain is ignored here and no mip levels exist, unlike Unity, which builds a mip
            // chain for the texture when mipChain is true.
            format = textureFormat;
            // A new texture in Unity reads as a mid grey until written.
            pixels = Enumerable.Repeat(new Color(0.804f, 0.804f, 0.804f, 0.804f), w * h).ToArray();
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(white.pixels, Color.white);
                return white;
            }
        }

        int Index(int x, int y)
        {
            if (w == 0 || h == 0) return -1;
            // Only Repeat wraps here; Mirror and MirrorOnce fall through to clamping, whereas
            // Unity mirrors the coordinates for those modes.
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) return;
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the pixels to the GPU, rebuilds the
        /// mip levels when updateMipmaps is true and frees the CPU copy when makeNoLongerReadable
        /// is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom left, as Unity gives it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public SpriteMeshType meshType { get; private set; }

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight);
        /// <summary>pivot is normalised (0..1 over the rect), as in Unity.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            // extrude is ignored here and meshType is only stored, whereas Unity uses both to
            // build the sprite's mesh.
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f, meshType = meshType,
                name = texture.name,
            };
        }

        /// <summary>Local bounds: the rect over pixels per unit, placed by the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        int[] tris = new int[0];

        public Bounds bounds { get; set; }
        public bool dynamic { get; private set; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = Copy(value); RecalculateBounds(); } }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = Copy(value); }

        static T[] Copy<T>(IEnumerable<T> items) => items != null ? items.ToArray() : new T[0];

        public void Clear()
        {
            verts = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0]; tris = new int[0];
            bounds = new Bounds();
        }

        public void MarkDynamic() => dynamic = true;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        /// <summary>
        /// Only UV channel 0 is kept and other channels are dropped, unlike Unity, which stores
        /// channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUVs) { if (channel == 0) uvs = Copy(inUVs); }
        public void SetColors(List<Color> inColors) => cols = Copy(inColors);
        // One submesh is kept.
        public void SetTriangles(List<int> inTriangles, int submesh) { if (submesh == 0) tris = Copy(inTriangles); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }
}
