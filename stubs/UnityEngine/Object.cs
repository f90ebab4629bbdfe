// The engine's stand-in (UnityEngine): Object, GameObject, Component, Behaviour and MonoBehaviour.
// Objects live in one scene; Destroy marks them dead so that == null holds afterwards, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        /// <summary>
        /// IDs here are positive and count up from 1 in creation order, unlike Unity, where objects
        /// made at run time get negative IDs.
        /// </summary>
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";
        public HideFlags hideFlags { get; set; }
        // Every object made, so that Resources.FindObjectsOfTypeAll can list the live ones.
        private static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();
        private static int s_prune = 1024;
        public Object()
        {
            lock (s_all)
            {
                s_all.Add(new WeakReference<Object>(this));
                if (s_all.Count >= s_prune) { s_all.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_destroyed); s_prune = Math.Max(1024, s_all.Count * 2); }
            }
        }
        internal static List<Object> AllLive(Type t)
        {
            var l = new List<Object>();
            lock (s_all) foreach (var w in s_all) if (w.TryGetTarget(out var o) && !o.m_destroyed && t.IsInstanceOfType(o)) l.Add(o);
            return l;
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        // An asset that copies itself deeper than field by field (Instantiate of a mesh or material).
        internal virtual Object CopyAsset() => null;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), bb = Alive(b);
            if (!aa || !bb) return aa == bb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => EngineScene.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => EngineScene.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => EngineScene.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored and the object is always destroyed; Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineScene.DestroyNow(obj);
        /// <summary>
        /// Does nothing here because this stub has a single scene; Unity moves the object into a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineScene.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineScene.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var t = (original as GameObject)?.transform ?? (original as Component)?.transform;
            return worldPositionStays && t != null ? (T)EngineScene.Clone(original, parent, true, t.position, t.rotation) : (T)EngineScene.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineScene.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineScene.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => EngineScene.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => EngineScene.Clone(original, null, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object { foreach (T t in EngineScene.FindAll<T>(false)) return t; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object => EngineScene.FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineScene.FindAll<T>(includeInactive).ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineScene.FindAll(type, false).ToArray();
        public static Object FindObjectOfType(Type type) { var l = EngineScene.FindAll(type, false); return l.Count > 0 ? l[0] : null; }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object { var l = EngineScene.FindAll<T>(inactive == FindObjectsInactive.Include); if (sortMode == FindObjectsSortMode.InstanceID) l.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID())); return l.ToArray(); }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode) { var l = EngineScene.FindAll(type, inactive == FindObjectsInactive.Include); if (sortMode == FindObjectsSortMode.InstanceID) l.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID())); return l.ToArray(); }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; else base.name = value; } }
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public bool CompareTag(string t) => m_go.CompareTag(t);

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type t) => m_go.GetComponent(t);
        public Component GetComponent(string type) => m_go.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => m_go.TryGetComponent(out c);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_go.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_go.GetComponentInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_go.GetComponentInParent(t);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public Component[] GetComponents(Type t) => m_go.GetComponents(t);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_go.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_go.GetComponentsInChildren(includeInactive, results);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; EngineScene.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy && !m_destroyed;
    }

    public class Coroutine : YieldInstruction { internal IEnumerator m_routine; internal MonoBehaviour m_owner; internal bool m_done; }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineScene.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) => EngineScene.StopCoroutine(this, routine, null);
        public void StopAllCoroutines() => EngineScene.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => EngineScene.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineScene.Invoke(this, methodName, time, repeatRate);
    }
}
