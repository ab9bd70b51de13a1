// Plain stand-in for the Unity engine: Rigidbody2D and its enums. The body's pose is its
// transform's; PhysicsWorld integrates velocities and forces each fixed step.
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7
    }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType = RigidbodyType2D.Dynamic;
        public RigidbodyConstraints2D constraints;
        public bool simulated = true;
        public float gravityScale = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public Vector2 velocity;
        /// <summary>Degrees per second, as Unity.</summary>
        public float angularVelocity;
        [SerializeField] float m_Mass = 1f;
        [SerializeField] float m_Inertia;
        [SerializeField] bool m_CustomInertia, m_CustomCenterOfMass;
        [SerializeField] Vector2 m_CenterOfMass;

        [NonSerialized] internal Vector2 force;
        [NonSerialized] internal float torque;
        [NonSerialized] internal Vector2? movePosition;
        [NonSerialized] internal float? moveRotation;
        [NonSerialized] float angle;

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnDetached() => PhysicsWorld.Remove(this);

        public float mass
        {
            get => m_Mass;
            set => m_Mass = Mathf.Max(value, 0.0001f);
        }

        /// <summary>Set explicitly, or from the colliders' shapes and the mass.</summary>
        public float inertia
        {
            get => m_CustomInertia ? m_Inertia : PhysicsWorld.ShapeInertia(this);
            set { m_Inertia = Mathf.Max(value, 0f); m_CustomInertia = true; }
        }

        /// <summary>Local to the body (unscaled); the colliders' area centroid unless set.</summary>
        public Vector2 centerOfMass
        {
            get => m_CustomCenterOfMass ? m_CenterOfMass : PhysicsWorld.ShapeCentroid(this);
            set { m_CenterOfMass = value; m_CustomCenterOfMass = true; }
        }

        public Vector2 worldCenterOfMass => position + Rotate(centerOfMass, rotation);

        /// <summary>
        /// Reads and writes go straight to the transform. In Unity the body's pose is held by the
        /// physics engine, and a new position reaches the transform only when transforms are
        /// synced.
        /// </summary>
        public Vector2 position
        {
            get => transform.position;
            set { Vector3 p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); }
        }

        /// <summary>Degrees, unwrapped while the transform agrees with it.</summary>
        public float rotation
        {
            get
            {
                float z = transform.eulerAngles.z;
                if (Mathf.Abs(Mathf.DeltaAngle(angle, z)) > 1e-3f) angle = z;
                return angle;
            }
            set { angle = value; transform.rotation = Quaternion.Euler(0f, 0f, value); }
        }

        internal static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        public void MovePosition(Vector2 position) => movePosition = position;
        public void MoveRotation(float angle) => moveRotation = angle;
        public void MoveRotation(Quaternion rotation) => moveRotation = rotation.eulerAngles.z;

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Force) this.force += force;
            else velocity += force / mass;
        }

        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            Vector2 r = position - worldCenterOfMass;
            float turn = r.x * force.y - r.y * force.x;
            AddForce(force, mode);
            AddTorque(turn, mode);
        }

        /// <summary>Torque about the centre of mass, in radian units as Unity.</summary>
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Force) this.torque += torque;
            else
            {
                float i = inertia;
                if (i > 0f) angularVelocity += torque / i * Mathf.Rad2Deg;
            }
        }
    }
}
