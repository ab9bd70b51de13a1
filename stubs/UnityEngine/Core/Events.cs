// Plain stand-in for the Unity engine: UnityEvent and UnityAction (listeners added in code or
// serialized as a list of target and method name).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>A listener set in a scene: a method by name on a target object.</summary>
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        public List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        /// <summary>Adds a persistent listener, as a scene holds one.</summary>
        public void AddPersistentListener(Object target, string methodName)
            => m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        protected void InvokePersistent(object[] args)
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                if (call.target == null || string.IsNullOrEmpty(call.methodName)) continue;
                MethodInfo method = call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public,
                    null, Array.ConvertAll(args, a => a.GetType()), null)
                    ?? call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                method?.Invoke(call.target, method.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] UnityAction calls;

        public void AddListener(UnityAction call) => calls += call;

        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            calls?.Invoke();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] UnityAction<T0> calls;

        public void AddListener(UnityAction<T0> call) => calls += call;

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            calls?.Invoke(arg0);
        }
    }
}
