// Plain stand-in for the Unity engine: the player loop. Keeps every live object, sends the
// lifecycle messages in DefaultExecutionOrder order, runs frames, destroys and clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object target, float due)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int suspended;

        /// <summary>The scene whose builder is running; its objects wait for Awake until it returns.</summary>
        internal static Scene? BuildingScene;

        internal static void AddGameObject(GameObject go) => objects.Add(go);

        internal static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parentValue == null) go.DestroyNow();
            objects.Clear();
            pendingDestroys.Clear();
            suspended = 0;
            BuildingScene = null;
        }

        // ---- messages ----

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod)
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
                if (found != null) break;
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static bool Has(MonoBehaviour mb, string name) => Method(mb.GetType(), name) != null;

        /// <summary>Sends a message the way Unity does: exceptions are logged, not thrown.</summary>
        internal static void Call(Object target, string name, object arg = null)
        {
            MethodInfo method = Method(target.GetType(), name);
            if (method == null) return;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 1 && arg != null && !parameters[0].ParameterType.IsInstanceOfType(arg)) return;
            object result;
            try { result = method.Invoke(target, parameters.Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return;
            }
            // Any message whose method returns an IEnumerator starts a coroutine here. Unity does
            // this only for certain messages, such as Start.
            if (result is IEnumerator routine && target is MonoBehaviour mb && !mb.destroyed) mb.StartCoroutine(routine);
        }

        /// <summary>What Unity sends a ScriptableObject when it is made or loaded.</summary>
        internal static void WakeAsset(ScriptableObject so)
        {
            Call(so, "Awake");
            Call(so, "OnEnable");
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        internal static bool IsLive(Behaviour b)
            => !b.destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy && !b.gameObject.IsAsset;

        /// <summary>Sends Awake, OnEnable or OnDisable as the behaviour's state now asks.</summary>
        internal static void Sync(MonoBehaviour mb)
        {
            if (mb.destroyed || suspended > 0 || BuildingScene != null || mb.gameObject.IsAsset) return;
            if (!mb.awoken && mb.gameObject.activeInHierarchy)
            {
                mb.awoken = true;
                Call(mb, "Awake");
                if (mb.destroyed) return;
            }
            bool live = IsLive(mb);
            if (live && !mb.live)
            {
                mb.live = true;
                Call(mb, "OnEnable");
            }
            else if (!live && mb.live)
            {
                mb.live = false;
                Call(mb, "OnDisable");
                if (!mb.gameObject.activeInHierarchy) mb.StopAllCoroutines();
            }
        }

        internal static void Awaken(Component component)
        {
            if (component is MonoBehaviour mb) Sync(mb);
        }

        /// <summary>Brings every behaviour under the object up to date, after an activation change.</summary>
        internal static void Refresh(GameObject root)
        {
            if (root.destroyed) return;
            foreach (GameObject go in root.transform.Walk().ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb) Sync(mb);
        }

        static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
                if (!go.destroyed && go.activeInHierarchy && !go.IsAsset)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour mb && mb.live && !mb.destroyed) live.Add(mb);
            // Behaviours with equal DefaultExecutionOrder run in id order here, while Unity leaves
            // their order unspecified.
            return live.OrderBy(mb => Order(mb.GetType())).ThenBy(mb => mb.id).ToList();
        }

        static void StartPending()
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (!mb.started && mb.live && !mb.destroyed)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
        }

        static void Phase(string message)
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (mb.started && mb.live && !mb.destroyed && Has(mb, message)) Call(mb, message);
        }

        static void TickCoroutines()
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                foreach (Coroutine c in mb.coroutines.ToArray())
                    if (mb.live || !mb.destroyed && mb.gameObject.activeInHierarchy) c.Tick();
        }

        /// <summary>OnGUI to every live behaviour that has one, once per event.</summary>
        internal static void SendGui(Event e)
        {
            Event.current = e;
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (mb.live && !mb.destroyed && Has(mb, "OnGUI")) Call(mb, "OnGUI");
            Event.current = null;
        }

        // ---- the frame ----

        internal static void Frame(float seconds)
        {
            Time.BeginFrame(seconds);
            StartPending();
            Input.BeginFrame();
            StartPending();

            while (Time.timeScale > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                Time.BeginFixedStep();
                StartPending();
                Phase("FixedUpdate");
                PhysicsWorld.Step(Time.fixedDeltaTime);
                Time.EndFixedStep();
            }

            StartPending();
            Phase("Update");
            TickCoroutines();
            StartPending();
            Phase("LateUpdate");
            GUI.BeginFrame();
            // OnGUI gets a single Repaint event per frame here. Unity also sends Layout and input
            // events, so OnGUI runs several times a frame there.
            SendGui(new Event { type = EventType.Repaint, mousePosition = Input.GuiPointer });
            RunDestroys();
            SceneManager.LoadPending();
            Time.EndFrame();
        }

        // ---- destroying ----

        internal static void QueueDestroy(Object target, float delay)
            => pendingDestroys.Add((target, delay > 0f ? Time.time + delay : float.NegativeInfinity));

        static void RunDestroys()
        {
            List<(Object target, float due)> due = pendingDestroys.Where(p => p.due <= Time.time).ToList();
            pendingDestroys.RemoveAll(p => p.due <= Time.time);
            foreach ((Object target, float _) in due)
                if (target != null) target.DestroyNow();
        }

        internal static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = root.transform.Walk().ToList();
            foreach (GameObject go in all)
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.live)
                    {
                        mb.live = false;
                        Call(mb, "OnDisable");
                    }
            foreach (GameObject go in all)
                foreach (Component c in go.components.ToArray())
                    Finish(c);
            foreach (GameObject go in all) go.destroyed = true;
            root.transform.parentValue?.children.Remove(root.transform);
            root.transform.parentValue = null;
            objects.RemoveAll(go => go.destroyed);
        }

        static void Finish(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.awoken) Call(mb, "OnDestroy");
            }
            c.OnDetached();
            c.destroyed = true;
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.live)
            {
                mb.live = false;
                Call(mb, "OnDisable");
            }
            Finish(c);
            c.gameObject.components.Remove(c);
        }

        // ---- finding ----

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || go.IsAsset || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T asT) yield return asT;
                foreach (Component c in go.components.ToArray())
                    if (c is T found && !c.destroyed) yield return found;
            }
        }

        // ---- cloning ----

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                Dictionary<Object, Object> map = new Dictionary<Object, Object>();
                suspended++;
                GameObject copy;
                try
                {
                    copy = CloneObject(source, map);
                    copy.name = source.name + "(Clone)";
                    foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                        if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
                    if (parent != null) copy.transform.SetParent(parent, position.HasValue);
                    if (position.HasValue) copy.transform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
                    foreach (Object made in map.Values)
                        if (made is Component c) c.OnAttached();
                }
                finally { suspended--; }
                Refresh(copy);
                return map[original];
            }
            Object clone = original.Copy();
            clone.name = original.name + "(Clone)";
            if (clone is ScriptableObject so)
            {
                CopyFields(original, clone, new Dictionary<Object, Object>());
                WakeAsset(so);
            }
            return clone;
        }

        static GameObject CloneObject(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.activeSelfValue = source.activeSelfValue;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            if (source.transform is RectTransform) copy.UseRectTransform();
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AttachComponent(made);
                map[c] = made;
            }
            foreach (Transform child in source.transform.children)
                CloneObject(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static bool IsEngine(Type type) => type.Assembly == typeof(Object).Assembly;

        static IEnumerable<FieldInfo> Fields(Type type, Type stop)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        /// <summary>What Unity's serializer keeps: every engine field not marked NonSerialized; in game
        /// types the public or [SerializeField] fields of a serializable type.</summary>
        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsNotSerialized) return false;
            if (IsEngine(f.DeclaringType)) return true;
            if (f.IsInitOnly) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) return false;
            return IsSerializable(f.FieldType);
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            return t.IsSerializable || IsEngine(t) && t.IsValueType;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            Type stop = from is MonoBehaviour ? typeof(MonoBehaviour) : from is Object ? typeof(Object) : typeof(object);
            foreach (FieldInfo f in Fields(from.GetType(), stop))
                if (IsSerialized(f)) f.SetValue(to, CopyValue(f.GetValue(from), f.FieldType, map));
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        static object CopyValue(object value, Type type, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value == null)
            {
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                if (typeof(Object).IsAssignableFrom(type) || IsEngine(type) || !IsSerializable(type) || type == typeof(string)) return null;
                return Activator.CreateInstance(type, true);
            }
            Type actual = value.GetType();
            if (actual.IsPrimitive || actual.IsEnum || value is string) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(actual.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), actual.GetElementType(), map), i);
                return copy;
            }
            if (value is IList list && actual.IsGenericType && actual.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = actual.GetGenericArguments()[0];
                IList copy = (IList)Activator.CreateInstance(actual);
                foreach (object item in list) copy.Add(CopyValue(item, element, map));
                return copy;
            }
            if (IsEngine(actual) && actual.IsValueType) return value;
            if (!actual.IsSerializable && !IsEngine(actual)) return value;
            if (IsEngine(actual) && !actual.IsSerializable) return value;
            object made = Activator.CreateInstance(actual, true);
            CopyFields(value, made, map);
            return made;
        }
    }
}
