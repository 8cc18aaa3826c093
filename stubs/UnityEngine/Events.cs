// Stand-in for the Unity engine (assembly UnityEngine): UnityEvent with runtime listeners and the
// persistent calls that a scene stores on a button. Not the real engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        readonly List<(Object target, string method)> _persistent = new List<(Object, string)>();

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].target;
        public string GetPersistentMethodName(int index) => _persistent[index].method;
        public abstract void RemoveAllListeners();

        /// What the scene stores: the target object and the name of the method to call on it.
        public void AddPersistentListener(Object target, string methodName) => _persistent.Add((target, methodName));

        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method) in _persistent)
            {
                if (target == null) continue;
                var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try { m?.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException.ToString()); }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        UnityAction _calls;
        public void AddListener(UnityAction call) => _calls += call;
        public override void RemoveAllListeners() => _calls = null;
        public void Invoke() { InvokePersistent(null); _calls?.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) => _calls += call;
        public override void RemoveAllListeners() => _calls = null;
        public void Invoke(T0 arg0) { InvokePersistent(new object[] { arg0 }); _calls?.Invoke(arg0); }
    }
}
