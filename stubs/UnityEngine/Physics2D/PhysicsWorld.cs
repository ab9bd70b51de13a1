// Plain stand-in for the Unity engine: the 2D physics world (placeholder until the physics part lands).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        internal static void Step(float dt) { }
        internal static IEnumerable<Collider2D> CollidersAt(Vector2 point) { yield break; }
        internal static void Reset() { }
    }
}
