// Plain stand-in for the Unity engine: Transform, the hierarchy and pose of a GameObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentValue;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        internal void CopyFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            parentValue = other.parentValue;
            children.AddRange(other.children);
            foreach (Transform child in children) child.parentValue = this;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(other)] = this;
        }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null) t = t.parentValue;
                return t;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>This object and every descendant, depth first.</summary>
        internal IEnumerable<GameObject> Walk()
        {
            yield return gameObject;
            foreach (Transform child in children.ToArray())
                foreach (GameObject go in child.Walk()) yield return go;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentValue)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            if (p != null && p.IsChildOf(this)) return;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasRoot = parentValue == null;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (wasRoot && p != null) gameObject.dontDestroyOnLoad = false;
            if (p == null) gameObject.sceneValue = gameObject.sceneValue.IsValid() ? gameObject.sceneValue : SceneManagement.SceneManager.GetActiveScene();
            if (worldPositionStays)
            {
                m_LocalPosition = p == null ? worldPos : p.InverseTransformPoint(worldPos);
                m_LocalRotation = p == null ? worldRot : Quaternion.Inverse(p.rotation) * worldRot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            Engine.Refresh(gameObject);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => parentValue == null ? m_LocalPosition : parentValue.TransformPoint(m_LocalPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? m_LocalRotation : parentValue.rotation * m_LocalRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Scales are multiplied per axis and every rotation on the way up is ignored, unlike
        /// Unity, which derives this from the world matrix. A rotated parent with uneven scale
        /// therefore gives a different value here than in Unity.
        /// </summary>
        public Vector3 lossyScale => parentValue == null ? m_LocalScale : Mul(parentValue.lossyScale, m_LocalScale);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            m_LocalPosition = parentValue == null ? position : parentValue.InverseTransformPoint(position);
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Mul(m_LocalScale, point);
            return parentValue == null ? local : parentValue.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentValue == null ? point : parentValue.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
            return new Vector3(Div(unrotated.x, m_LocalScale.x), Div(unrotated.y, m_LocalScale.y), Div(unrotated.z, m_LocalScale.z));
        }
    }

    /// <summary>A Transform for UI; its layout members are in the UI part of the stand-in.</summary>
    public partial class RectTransform : Transform
    {
        internal RectTransform() { }
    }
}
