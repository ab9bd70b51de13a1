// Plain stand-in for the Unity engine: Component, Behaviour, MonoBehaviour, ScriptableObject
// and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectValue;

        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue?.transform;

        public override string name
        {
            get => gameObjectValue != null ? gameObjectValue.name : base.name;
            // With no GameObject, a new name is silently dropped here.
            set { if (gameObjectValue != null) gameObjectValue.name = value; }
        }

        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string other) => gameObject.CompareTag(other);

        /// <summary>Called once the component is on its GameObject, before Awake.</summary>
        internal virtual void OnAttached() { }

        /// <summary>Called when the component is destroyed, after OnDestroy.</summary>
        internal virtual void OnDetached() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => gameObject.SendMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform is skipped silently here, where Unity logs an error that this
            // is not allowed.
            if (this is Transform) return;
            Engine.DestroyComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) Engine.Sync(mb);
            }
        }

        public bool isActiveAndEnabled => Engine.IsLive(this);
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, live;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            Coroutine coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            // A coroutine runs to its first yield at once, as in Unity.
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.Runs(routine)) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.WakeAsset(so);
            return so;
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        float resumeAt = float.NegativeInfinity;
        Coroutine waitFor;
        int stepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => stack.Contains(routine);

        /// <summary>Resumes the coroutine if what it waits for is over.</summary>
        internal void Tick()
        {
            if (done || stepFrame == Time.frameCount) return;
            if (Time.time < resumeAt) return;
            if (waitFor != null && !waitFor.done) return;
            Step();
        }

        internal void Step()
        {
            stepFrame = Time.frameCount;
            resumeAt = float.NegativeInfinity;
            waitFor = null;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                switch (yielded)
                {
                    case WaitForSeconds wait: resumeAt = Time.time + wait.seconds; return;
                    case Coroutine other: waitFor = other; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    // Any other yielded value, null included, just waits for the next frame's Tick
                    // here. Unity waits on some types, such as AsyncOperation, until they finish.
                    default: return;
                }
            }
            Finish();
        }

        void Finish()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }
}
