// Plain stand-in for the Unity engine: GameObject, holding components under one Transform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool isPrefab;
        internal bool dontDestroyOnLoad;
        internal Scene sceneValue;
        Transform transformValue;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = Engine.BuildingScene ?? SceneManager.GetActiveScene();
            transformValue = new Transform();
            AttachComponent(transformValue);
            Engine.AddGameObject(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer here, unlike Unity, which accepts only 0 to 31 and logs an
        /// error for other values.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => transform.root.gameObject.sceneValue;
        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelfValue) return false;
                return true;
            }
        }

        /// <summary>A prefab's objects are assets: no messages, no Find.</summary>
        internal bool IsAsset => transform.root.gameObject.isPrefab;

        public bool CompareTag(string other) => tag == other;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            Engine.Refresh(this);
        }

        internal void AttachComponent(Component component)
        {
            component.gameObjectValue = this;
            components.Add(component);
            if (component is Transform t) transformValue = t;
        }

        /// <summary>Swaps the Transform for a RectTransform in place, keeping hierarchy and pose.</summary>
        internal void UseRectTransform()
        {
            if (transformValue is RectTransform) return;
            Transform old = transformValue;
            RectTransform rect = new RectTransform();
            rect.gameObjectValue = this;
            rect.CopyFrom(old);
            components[components.IndexOf(old)] = rect;
            transformValue = rect;
            old.destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) { UseRectTransform(); return transform; }
            // If the type carries DisallowMultipleComponent and one is already attached, the
            // existing component is returned, unlike Unity, which adds nothing and returns null.
            if (componentType.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(componentType) != null)
                return GetComponent(componentType);
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed == null || GetComponent(needed) != null) continue;
                    if (typeof(Transform).IsAssignableFrom(needed)) { if (needed == typeof(RectTransform)) UseRectTransform(); continue; }
                    if (needed.IsAbstract) continue;
                    AddComponent(needed);
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            component.OnAttached();
            Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in transform.Walk())
                if (includeInactive || go.activeInHierarchy)
                {
                    T found = go.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => transform.Walk().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => transform.Walk().Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>
        /// The options argument is ignored, so a message with no receiver is never reported, unlike
        /// Unity, which logs an error under RequireReceiver.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (IsAsset) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && !c.destroyed) Engine.Call(mb, methodName, value);
        }

        /// <summary>
        /// Only the object's own name is matched, so a path with slashes finds nothing, unlike
        /// Unity, which also accepts a hierarchy path.
        /// </summary>
        public static GameObject Find(string name)
            => Engine.Find<GameObject>(false).FirstOrDefault(g => g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Engine.DestroyGameObject(this);
        }
    }
}
