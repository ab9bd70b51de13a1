// Plain stand-in for the Unity engine: Joint2D, AnchoredJoint2D, FixedJoint2D and DistanceJoint2D.
// PhysicsWorld solves them each fixed step and breaks them past breakForce/breakTorque.
using System;

namespace UnityEngine
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class Joint2D : Behaviour
    {
        [SerializeField] Rigidbody2D m_ConnectedBody;
        public bool enableCollision;
        public float breakForce = float.PositiveInfinity;
        public float breakTorque = float.PositiveInfinity;

        /// <summary>Set once the joint has taken its automatic settings from the bodies' poses.</summary>
        [NonSerialized] internal bool configured;
        [NonSerialized] internal Vector2 impulse;
        [NonSerialized] internal float angularImpulse, lastDt = 0.02f;

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnDetached() => PhysicsWorld.Remove(this);

        public Rigidbody2D attachedRigidbody => gameObject.GetComponent<Rigidbody2D>();

        public Rigidbody2D connectedBody
        {
            get => m_ConnectedBody;
            set { m_ConnectedBody = value; configured = false; }
        }

    }

    public class AnchoredJoint2D : Joint2D
    {
        [SerializeField] Vector2 m_Anchor, m_ConnectedAnchor;
        public bool autoConfigureConnectedAnchor = true;

        /// <summary>Local to this object's transform.</summary>
        public Vector2 anchor
        {
            get => m_Anchor;
            set { m_Anchor = value; configured = false; }
        }

        /// <summary>Local to the connected body's transform, or a world point with no connected body.</summary>
        public Vector2 connectedAnchor
        {
            get => m_ConnectedAnchor;
            set => m_ConnectedAnchor = value;
        }

        internal Vector2 WorldAnchor => transform.TransformPoint(m_Anchor);

        internal Vector2 WorldConnectedAnchor
        {
            get
            {
                Rigidbody2D other = connectedBody;
                return other != null ? (Vector2)other.transform.TransformPoint(m_ConnectedAnchor) : m_ConnectedAnchor;
            }
        }

        /// <summary>Unity's automatic settings, taken at the joint's first step.</summary>
        internal virtual void Configure()
        {
            if (autoConfigureConnectedAnchor)
            {
                Rigidbody2D other = connectedBody;
                Vector2 world = WorldAnchor;
                m_ConnectedAnchor = other != null ? (Vector2)other.transform.InverseTransformPoint(world) : world;
            }
            configured = true;
        }
    }

    public class FixedJoint2D : AnchoredJoint2D
    {
        [NonSerialized] float m_ReferenceAngle;

        /// <summary>The connected body's angle less this body's, held by the joint.</summary>
        public float referenceAngle => m_ReferenceAngle;

        internal override void Configure()
        {
            base.Configure();
            Rigidbody2D self = attachedRigidbody, other = connectedBody;
            m_ReferenceAngle = (other != null ? other.rotation : 0f) - (self != null ? self.rotation : 0f);
        }
    }

    public class DistanceJoint2D : AnchoredJoint2D
    {
        public bool autoConfigureDistance = true;

        // Unlike the other anchored joints, a distance joint does not place its connected anchor itself.
        public DistanceJoint2D() { autoConfigureConnectedAnchor = false; }
        public bool maxDistanceOnly;
        [SerializeField] float m_Distance = 1f;

        public float distance
        {
            get => m_Distance;
            set => m_Distance = Mathf.Max(value, 0.005f);
        }

        internal override void Configure()
        {
            base.Configure();
            if (autoConfigureDistance) distance = Vector2.Distance(WorldAnchor, WorldConnectedAnchor);
        }
    }
}
