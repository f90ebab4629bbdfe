// The engine's stand-in (UnityEngine): GameObject, a named holder of components with an active flag.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private Transform m_transform;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; m_transform = (Transform)AddComponentRaw(typeof(Transform)); EngineScene.Register(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        internal GameObject(bool raw) { }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        // A prefab that stands for an asset (the game's stand-in marks its prefabs) lies in no scene.
        internal bool m_isAsset;
        public UnityEngine.SceneManagement.Scene scene => new UnityEngine.SceneManagement.Scene(!(transform.root.gameObject.m_isAsset || m_isAsset));

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            EngineScene.ActiveChanged(this, before);
        }
        public bool CompareTag(string t) => tag == t;

        internal Component AddComponentRaw(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_go = this;
            if (c is Transform tr) { if (m_transform != null) Replace(m_transform, tr); m_transform = tr; }
            m_components.Add(c);
            return c;
        }
        // A RectTransform added to an object takes the place of its Transform (placement, parent, children).
        private void Replace(Transform old, Transform now)
        {
            now.localPosition = old.localPosition; now.localRotation = old.localRotation; now.localScale = old.localScale;
            now.m_parent = old.m_parent;
            if (old.m_parent != null) { var l = old.m_parent.m_children; l[l.IndexOf(old)] = now; }
            foreach (var ch in old.m_children) { ch.m_parent = now; now.m_children.Add(ch); }
            old.m_children.Clear(); old.m_parent = null;
            m_components.Remove(old);
            old.m_destroyed = true;
        }
        public Component AddComponent(Type t)
        {
            foreach (var req in t.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = AddComponentRaw(t);
            EngineScene.Added(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private static bool Live(Component c) => !c.m_destroyed;
        public Component GetComponent(Type t) { foreach (var c in m_components) if (Live(c) && t.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { foreach (var c in m_components) if (Live(c) && c is T t) return t; return default; }
        public Component GetComponent(string type) { foreach (var c in m_components) if (Live(c) && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_components) if (Live(c) && c is T t) results.Add(t); }
        public Component[] GetComponents(Type t) { var l = new List<Component>(); foreach (var c in m_components) if (Live(c) && t.IsInstanceOfType(c)) l.Add(c); return l.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.Count > 0 ? l[0] : default; }
        public Component GetComponentInChildren(Type t) => GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) { foreach (var c in GetComponentsInChildren<Component>(includeInactive)) if (t.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results); }
        private static void Collect<T>(GameObject go, bool inactive, List<T> results)
        {
            if (go.m_destroyed || (!inactive && !go.activeInHierarchy)) return;
            foreach (var c in go.m_components) if (Live(c) && c is T t) results.Add(t);
            foreach (var ch in go.m_transform.m_children) Collect(ch.gameObject, inactive, results);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var tr = m_transform; tr != null; tr = tr.parent)
                if (includeInactive || tr.gameObject.activeInHierarchy) { var c = tr.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        /// <summary>
        /// Unlike Unity, whose GetComponentInParent(Type) only returns components from active
        /// objects, this overload walks every parent whatever its active state, so it can return a
        /// component sitting on an inactive object.
        /// </summary>
        public Component GetComponentInParent(Type t) { for (var tr = m_transform; tr != null; tr = tr.parent) { var c = tr.gameObject.GetComponent(t); if (c != null) return c; } return null; }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (var tr = m_transform; tr != null; tr = tr.parent)
                if (includeInactive || tr.gameObject.activeInHierarchy) foreach (var c in tr.gameObject.m_components) if (Live(c) && c is T t) l.Add(t);
            return l.ToArray();
        }

        /// <summary>
        /// Unlike Unity, which by default requires a receiver and logs an error when none has the
        /// method, a name that no MonoBehaviour here defines is silently skipped. This stub also
        /// delivers the call while the object is inactive, where Unity sends no messages to
        /// inactive objects.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in m_components.ToArray())
            {
                if (!(c is MonoBehaviour)) continue;
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split('/');
                foreach (var go in EngineScene.Roots()) if (go.name == parts[0] && go.activeInHierarchy)
                {
                    var t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                    if (t != null) return t.gameObject;
                }
                return null;
            }
            foreach (var go in EngineScene.AllObjects()) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        /// <summary>
        /// Unity also has a three-type constructor; this stub lacks it, so no constructor here ever
        /// sets m_Type2 and AddComponent finds it null unless the field is assigned directly.
        /// </summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
}
