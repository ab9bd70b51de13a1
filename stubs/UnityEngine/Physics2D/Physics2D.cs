// Plain stand-in for the Unity engine: Physics2D queries and settings, ContactFilter2D, RaycastHit2D,
// Collision2D and ContactPoint2D.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics2D
    {
        // The project's physics settings: space has no global gravity; wells pull instead.
        public static readonly Vector2 DefaultGravity = Vector2.zero;
        public static Vector2 gravity { get; set; } = DefaultGravity;
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
            => PhysicsWorld.Ignore(collider1, collider2, ignore);

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2)
            => PhysicsWorld.Ignored(collider1, collider2);

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
            => Fill(contactFilter, results, c => (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius);

        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, Collider2D[] results)
            => Fill(contactFilter, results, c => c.OverlapPoint(point));

        static int Fill(ContactFilter2D filter, Collider2D[] results, System.Func<Collider2D, bool> hit)
        {
            int count = 0;
            foreach (Collider2D c in PhysicsWorld.Live())
            {
                if (results == null || count >= results.Length) break;
                if (filter.Passes(c) && hit(c)) results[count++] = c;
            }
            return count;
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results,
            float distance = float.PositiveInfinity)
        {
            if (results == null || direction.sqrMagnitude == 0f) return 0;
            Vector2 dir = direction.normalized;
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (Collider2D c in PhysicsWorld.Live())
                if (contactFilter.Passes(c) && c.Ray(origin, dir, distance, out float d, out Vector2 normal))
                    hits.Add(new RaycastHit2D
                    {
                        point = origin + dir * d, normal = normal, distance = d, collider = c, centroid = origin + dir * d,
                        fraction = float.IsInfinity(distance) || distance <= 0f ? 0f : d / distance
                    });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }
    }

    /// <summary>
    /// Only trigger and layer filtering are modelled here; Unity's ContactFilter2D can also filter
    /// by depth and by normal angle.
    /// </summary>
    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;

        public bool IsFilteringTrigger(Collider2D collider) => !useTriggers && collider.isTrigger;
        public bool IsFilteringLayerMask(GameObject obj) => useLayerMask && (layerMask.value & (1 << obj.layer)) == 0;

        internal bool Passes(Collider2D c) => !IsFilteringTrigger(c) && !IsFilteringLayerMask(c.gameObject);
    }

    public struct RaycastHit2D
    {
        public Vector2 point, normal, centroid;
        public float distance, fraction;
        public Collider2D collider;

        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point, normal, relativeVelocity;
        public float separation;
        public Collider2D collider, otherCollider;

        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>What one side of a contact is told: collider is the other side's, otherCollider its own.</summary>
    public class Collision2D
    {
        internal ContactPoint2D[] contactPoints = new ContactPoint2D[0];

        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }

        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider?.gameObject;
        public Transform transform => gameObject?.transform;
        public ContactPoint2D GetContact(int index) => contactPoints[index];
    }
}
