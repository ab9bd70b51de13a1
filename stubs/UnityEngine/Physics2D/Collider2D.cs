// Plain stand-in for the Unity engine: Collider2D and the box, circle and polygon shapes, placed
// under their transform's position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        /// <summary>
        /// In this stub, isTrigger and offset are plain fields, where Unity exposes them as
        /// properties.
        /// </summary>
        public bool isTrigger;
        public Vector2 offset;

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnDetached() => PhysicsWorld.Remove(this);

        /// <summary>The nearest body up the parents.</summary>
        public Rigidbody2D attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentValue)
                {
                    Rigidbody2D body = t.gameObject.GetComponent<Rigidbody2D>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        /// <summary>A circle shape gives its world centre and radius; others give world paths.</summary>
        internal virtual bool Circle(out Vector2 centre, out float radius) { centre = default; radius = 0f; return false; }
        internal virtual List<Vector2[]> WorldPaths() => new List<Vector2[]>();

        public Bounds bounds
        {
            get
            {
                Vector2 min, max;
                if (Circle(out Vector2 c, out float r)) { min = c - Vector2.one * r; max = c + Vector2.one * r; }
                else
                {
                    min = Vector2.one * float.PositiveInfinity; max = -min;
                    foreach (Vector2[] path in WorldPaths())
                        foreach (Vector2 p in path) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                    if (min.x > max.x) min = max = transform.position;
                }
                Bounds b = new Bounds();
                b.SetMinMax(min, max);
                return b;
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            if (Circle(out Vector2 c, out float r)) return (point - c).sqrMagnitude <= r * r;
            bool inside = false;
            foreach (Vector2[] path in WorldPaths())
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                    if (path[i].y > point.y != path[j].y > point.y
                        && point.x < (path[j].x - path[i].x) * (point.y - path[i].y) / (path[j].y - path[i].y) + path[i].x)
                        inside = !inside;
            return inside;
        }

        /// <summary>The point itself when inside, else the nearest point on the outline.</summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            if (OverlapPoint(position)) return position;
            if (Circle(out Vector2 c, out float r))
            {
                Vector2 d = position - c;
                return d.sqrMagnitude > 0f ? c + d.normalized * r : c;
            }
            Vector2 best = position;
            float bestSqr = float.PositiveInfinity;
            foreach (Vector2[] path in WorldPaths())
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    Vector2 a = path[j], e = path[i] - a;
                    float t = e.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(position - a, e) / e.sqrMagnitude) : 0f;
                    Vector2 p = a + e * t;
                    float sqr = (p - position).sqrMagnitude;
                    if (sqr < bestSqr) { bestSqr = sqr; best = p; }
                }
            return best;
        }

        /// <summary>A ray from origin along unit dir: the entry distance and normal (0 when it starts inside).</summary>
        internal bool Ray(Vector2 origin, Vector2 dir, float max, out float distance, out Vector2 normal)
        {
            distance = 0f; normal = -dir;
            if (OverlapPoint(origin)) return true;
            distance = float.PositiveInfinity;
            if (Circle(out Vector2 c, out float r))
            {
                Vector2 m = origin - c;
                float b = Vector2.Dot(m, dir), disc = b * b - (m.sqrMagnitude - r * r);
                if (disc < 0f) return false;
                float t = -b - Mathf.Sqrt(disc);
                if (t < 0f || t > max) return false;
                distance = t;
                normal = (origin + dir * t - c).normalized;
                return true;
            }
            foreach (Vector2[] path in WorldPaths())
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    Vector2 a = path[j], e = path[i] - a;
                    float den = dir.x * e.y - dir.y * e.x;
                    if (Mathf.Abs(den) < 1e-9f) continue;
                    Vector2 w = a - origin;
                    float t = (w.x * e.y - w.y * e.x) / den, u = (w.x * dir.y - w.y * dir.x) / den;
                    if (t < 0f || t > max || u < 0f || u > 1f || t >= distance) continue;
                    distance = t;
                    normal = new Vector2(e.y, -e.x).normalized;
                    if (Vector2.Dot(normal, dir) > 0f) normal = -normal;
                }
            return distance <= max;
        }

        /// <summary>World area, centroid and second moment of area about the centroid, summed about
        /// the collider's own position so they do not depend on where it is.</summary>
        internal void MassShape(out float area, out Vector2 centroid, out float moment)
        {
            if (Circle(out Vector2 c, out float r))
            {
                area = Mathf.PI * r * r; centroid = c; moment = area * r * r / 2f;
                return;
            }
            area = 0f; moment = 0f; centroid = Vector2.zero;
            Vector2 origin = transform.position, sum = Vector2.zero;
            float jo = 0f;
            foreach (Vector2[] path in WorldPaths())
            {
                float a = 0f, j = 0f;
                Vector2 s = Vector2.zero;
                for (int i = 0, k = path.Length - 1; i < path.Length; k = i++)
                {
                    Vector2 p = path[k] - origin, q = path[i] - origin;
                    float cross = p.x * q.y - p.y * q.x;
                    a += cross / 2f;
                    s += (p + q) * (cross / 6f);
                    j += cross * (Vector2.Dot(p, p) + Vector2.Dot(p, q) + Vector2.Dot(q, q)) / 12f;
                }
                if (a < 0f) { a = -a; s = -s; j = -j; }
                area += a; sum += s; jo += j;
            }
            if (area <= 0f) { centroid = origin; return; }
            Vector2 local = sum / area;
            centroid = origin + local;
            moment = Mathf.Max(0f, jo - area * local.sqrMagnitude);
        }

        protected Vector2[] ToWorld(Vector2[] local)
        {
            Vector2[] world = new Vector2[local.Length];
            for (int i = 0; i < local.Length; i++) world[i] = transform.TransformPoint(local[i] + offset);
            return world;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        /// <summary>
        /// In this stub, size is a plain field, where Unity uses a property, and the box has no
        /// edgeRadius or autoTiling.
        /// </summary>
        public Vector2 size = Vector2.one;

        internal override List<Vector2[]> WorldPaths()
        {
            Vector2 h = size * 0.5f;
            return new List<Vector2[]> { ToWorld(new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }) };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        /// <summary>
        /// In this stub, radius is a plain field, where Unity exposes it as a property.
        /// </summary>
        public float radius = 0.5f;

        /// <summary>The radius is scaled by the larger axis.</summary>
        internal override bool Circle(out Vector2 centre, out float r)
        {
            Vector3 s = transform.lossyScale;
            centre = transform.TransformPoint(offset);
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            return true;
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        [SerializeField] Vector2[][] m_Paths =
        {
            new[] { new Vector2(0f, 0.5f), new Vector2(-0.4755f, 0.1545f), new Vector2(-0.2939f, -0.4045f), new Vector2(0.2939f, -0.4045f), new Vector2(0.4755f, 0.1545f) }
        };

        public int pathCount
        {
            get => m_Paths.Length;
            set
            {
                Vector2[][] paths = new Vector2[Mathf.Max(0, value)][];
                for (int i = 0; i < paths.Length; i++) paths[i] = i < m_Paths.Length ? m_Paths[i] : new Vector2[0];
                m_Paths = paths;
            }
        }

        public Vector2[] GetPath(int index) => (Vector2[])m_Paths[index].Clone();

        public void SetPath(int index, Vector2[] points)
        {
            if (index >= pathCount) pathCount = index + 1;
            m_Paths[index] = (Vector2[])(points ?? new Vector2[0]).Clone();
        }

        public Vector2[] points
        {
            get => pathCount > 0 ? GetPath(0) : new Vector2[0];
            set { pathCount = 1; SetPath(0, value); }
        }

        internal override List<Vector2[]> WorldPaths()
        {
            List<Vector2[]> paths = new List<Vector2[]>();
            foreach (Vector2[] path in m_Paths) if (path.Length > 1) paths.Add(ToWorld(path));
            return paths;
        }
    }
}
