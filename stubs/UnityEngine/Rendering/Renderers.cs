// Plain stand-in for the Unity engine: renderers. They keep what is set on them and report
// their world bounds; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public abstract class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [NonSerialized] bool ownMaterial;
        public int sortingOrder;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
                ownMaterial = false;
            }
        }

        /// <summary>The renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!ownMaterial)
                {
                    Material shared = sharedMaterial;
                    sharedMaterial = shared != null ? new Material(shared) { name = shared.name + " (Instance)" } : new Material(Shader.Find("Standard"));
                    ownMaterial = true;
                }
                return m_Materials[0];
            }
            set { sharedMaterial = value; ownMaterial = true; }
        }

        public Bounds bounds => WorldBounds();

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Bounds WorldBounds() => Transformed(transform, LocalBounds());

        /// <summary>The box around a local box's corners under a transform.</summary>
        internal static Bounds Transformed(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds world = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return world;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;

        internal override void OnAttached()
        {
            if (sharedMaterial == null) sharedMaterial = Material.SpriteDefault;
        }

        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;

        public Mesh mesh
        {
            get { if (sharedMesh == null) sharedMesh = new Mesh(); return sharedMesh; }
            set => sharedMesh = value;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public LineTextureMode textureMode;

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < m_Positions.Length) m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;

        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds b = new Bounds(Point(0), Vector3.zero);
            for (int i = 1; i < m_Positions.Length; i++) b.Encapsulate(Point(i));
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }

        Vector3 Point(int i) => useWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
    }
}
