// Stand-in for the Unity engine (assembly UnityEngine): objects, components and the scene tree,
// with only the members that the plugin and the other stand-ins call. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string _name = "";

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// Unlike Unity, which only marks the object and destroys it at the end of the current
        /// frame, this stub flags it, drops it from the live list and tears it down at once, so ==
        /// null is true straight after the call.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            o.destroyed = true;
            lock (Live) Live.Remove(o);
            o.OnDestroyed();
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.Root().gameObject.keepOnLoad = true;
        }

        internal static List<T> All<T>() where T : Object { lock (Live) return Live.OfType<T>().Where(o => !o.destroyed).ToList(); }

        static bool InActiveScene(Object o) => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy;

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

        public static Object[] FindObjectsOfType(Type type) =>
            All<Object>().Where(o => type.IsInstanceOfType(o) && (o is Component || o is GameObject) && InActiveScene(o)).ToArray();
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.All<Object>().Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity's SetActive also runs OnEnable or OnDisable on
        /// the object's scripts, which never happens here.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) PlayerLoop.Added(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        void Attach(Component c) { c.owner = this; components.Add(c); }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
                foreach (var child in g.transform.children.ToList()) Walk(child.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in components.ToList()) Destroy(c);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }

        public void SetParent(Transform p) => parent = p;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetSiblingIndex(int index)
        {
            var p = _parent?.children;
            if (p == null) return;
            p.Remove(this);
            p.Insert(Math.Max(0, Math.Min(index, p.Count)), this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        internal Transform Root() { var t = this; while (t._parent != null) t = t._parent; return t; }
    }

    public class Font : Object { public Font(string name) { this.name = name; } }
}
